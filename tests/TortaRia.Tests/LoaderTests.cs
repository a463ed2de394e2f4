using System.IO;
using Xunit;

namespace TortaRia.Tests
{
    public class LoaderTests
    {
        private static string LoaderPath => Path.Combine(Host.PluginDirectory, "load_tortaria.lsp");

        [Fact]
        public void InitializeLoadsLoaderLispIntoTheDrawing()
        {
            string output = Host.Run("");

            // Backslashes become forward slashes in the load call. The value printed after it is
            // nil.
            Assert.Contains("(load \"" + LoaderPath.Replace('\\', '/') + "\")\nnil", output);
        }

        [Fact]
        public void MissingLoaderLispIsReported()
        {
            string aside = LoaderPath + ".aside";
            // The loader is moved aside and always put back in finally, so later tests still find
            // it.
            File.Move(LoaderPath, aside);
            try
            {
                string output = Host.Run("");

                Assert.Contains("RalviTo: load_tortaria.lsp not found.", output);
                Assert.DoesNotContain("(load", output);
            }
            finally
            {
                File.Move(aside, LoaderPath);
            }
        }
    }
}
