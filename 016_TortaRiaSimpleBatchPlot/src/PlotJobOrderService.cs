/*
 * Expands a frame count into an ordered job list. The whole frame sequence is repeated once per
 * copy, so copies come out collated.
 */
using System.Collections.Generic;

namespace TortaRia.SimpleBatchPlot
{
    public readonly struct PlotJobOrder
    {
        public PlotJobOrder(int frameIndex, int copyIndex)
        {
            FrameIndex = frameIndex;
            CopyIndex = copyIndex;
        }

        public int FrameIndex { get; }

        public int CopyIndex { get; }
    }

    public static class PlotJobOrderService
    {
        public static IReadOnlyList<PlotJobOrder> Build(int frameCount, PlotOptions options)
        {
            var jobs = new List<PlotJobOrder>();
            // Only paper output honours PrintCopies. For example, 3 frames with 2 paper copies
            // give (0,0),(1,0),(2,0),(0,1),(1,1),(2,1).
            int copies = options.Target == PlotTarget.Paper ? options.PrintCopies : 1;
            for (int copy = 0; copy < copies; copy++)
            {
                for (int frame = 0; frame < frameCount; frame++)
                {
                    jobs.Add(new PlotJobOrder(frame, copy));
                }
            }

            return jobs;
        }
    }
}
