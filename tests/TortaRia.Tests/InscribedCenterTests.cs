using Xunit;

namespace TortaRia.Tests
{
    public class InscribedCenterTests
    {
        private static double[] Center(params string[] drawing)
        {
            // The drawing commands run first, then the call on the last entity they made.
            string output = Host.Run(string.Join("\n", drawing), "(hs-GetInscribedCircleCenterNew (entlast))");
            return Host.Numbers(Host.LastValue(output));
        }

        [Fact]
        public void RectangleGivesItsMiddle()
        {
            double[] center = Center("PLINE", "0,0", "100,0", "100,40", "0,40", "C");

            Assert.Equal(50, center[0], 0);
            Assert.Equal(20, center[1], 0);
            // The centre comes back as a 3D point with Z 0.
            Assert.Equal(0, center[2], 6);
        }

        [Fact]
        public void AnnularSectorGivesTheMiddleOfItsArcMidpoints()
        {
            // Arcs of radius 100 and 10 over 30 degrees: the largest inscribed circle lies further
            // out, the shortcut gives the mean of (96.59,25.88) and (9.66,2.59).
            double[] center = Center("PLINE", "100,0", "A", "A", "30", "86.60254038,50", "L", "8.660254038,5", "A", "A", "-30", "10,0", "L", "C");

            Assert.Equal(53.126, center[0], 2);
            Assert.Equal(14.235, center[1], 2);
        }

        [Fact]
        public void CircleGivesItsCentre()
        {
            double[] center = Center("CIRCLE", "50,50", "25");

            Assert.Equal(50, center[0], 0);
            Assert.Equal(50, center[1], 0);
        }

        [Fact]
        public void ArgumentsThatAreNoClosedShapeGiveNil()
        {
            string output = Host.Run("LINE", "0,0", "10,10", "", "(hs-GetInscribedCircleCenterNew (entlast))", "(hs-GetInscribedCircleCenterNew \"abc\")");

            // An open line gives nil with no message. A value that is not an entity name prints a
            // message first.
            Assert.EndsWith("(hs-GetInscribedCircleCenterNew (entlast))\nnil\nCommand: (hs-GetInscribedCircleCenterNew \"abc\")\nArgument must be an entity name.\nnil\n", output);
        }
    }
}
