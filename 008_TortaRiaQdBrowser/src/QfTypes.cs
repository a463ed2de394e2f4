using System.Collections.Generic;

namespace TortaRia.QdBrowser
{
    /// <summary>The outline side a processing line lies on: (上长)(下长)(左高)(右高).</summary>
    public enum QfProcessingDirection
    {
        TopLength,
        BottomLength,
        LeftHeight,
        RightHeight,
    }

    /// <summary>
    /// What a block rule measures, in the order of the marker column pairs of the rule CSV: length,
    /// height, longest side, perimeter, area, count.
    /// </summary>
    public enum QfProcessingMeasure
    {
        Length,
        Height,
        Longest,
        Perimeter,
        Area,
        Count,
    }

    /// <summary>A label's length and height after the optional swap.</summary>
    public readonly struct QfQdSize
    {
        public QfQdSize(double length, double height)
        {
            Length = length;
            Height = height;
        }

        public double Length { get; }
        public double Height { get; }
    }

    /// <summary>The records built by a QF run and the number of labels it skipped.</summary>
    public sealed class QfBuildResult
    {
        public QfBuildResult(List<QdRecord> records, int skipped)
        {
            Records = records;
            Skipped = skipped;
        }

        public IReadOnlyList<QdRecord> Records { get; }
        public int Skipped { get; }
    }
}
