/*
 * Writes a RUN header when the diagnostics object is created, then one tab-separated timing line
 * per traced image. Begin gives each image an ImageTrace that collects fields in memory; Mark and
 * Value add to it and Dispose writes the line. If the log cannot be prepared, path is null and
 * traces still collect fields but write nothing.
 */
using System;
using System.ComponentModel.Design;
using System.Globalization;
using System.IO;
using System.Diagnostics;
using System.Collections.Generic;

namespace TortaRia.StoneOutline.Cad {
internal sealed class GarririaDiagnostics {
    private readonly string path;

    internal GarririaDiagnostics() {
        try {
            // The HS_STONE_EVIDENCE variable overrides the default folder under local application
            // data.
            string root = Environment.GetEnvironmentVariable("HS_STONE_EVIDENCE");
            if (string.IsNullOrWhiteSpace(root))
                root = Path.Combine(Environment.GetFolderPath(
                    Environment.SpecialFolder.LocalApplicationData), "tortaria", "StoneOutline");
            Directory.CreateDirectory(root);
            path = Path.Combine(root, "garriria-timing.log");
            // A log over 2097152 bytes is emptied before the new header, so the file stays
            // bounded.
            if (File.Exists(path) && new FileInfo(path).Length > 2097152L)
                File.WriteAllText(path, string.Empty);
            File.AppendAllText(path, "RUN " + DateTime.UtcNow.ToString("O") + Environment.NewLine);
        } catch {
            // Any setup failure turns off file output instead of breaking the command.
            path = null;
        }
    }

    internal ImageTrace Begin(string handle) { return new ImageTrace(path, handle); }

    internal sealed class ImageTrace : IDisposable {
        private readonly string path;
        private readonly List<string> fields;
        private readonly Stopwatch timer = Stopwatch.StartNew();
        private double previous;

        internal ImageTrace(string path, string handle) {
            this.path = path;
            fields = new List<string> { "image=" + handle };
        }

        /// <summary>
        /// Records time since the previous Mark, not since start: marks at 12.34 ms and 20.0 ms
        /// give 12.3 and 7.7.
        /// </summary>
        internal void Mark(string stage) {
            double now = timer.Elapsed.TotalMilliseconds;
            Value(stage + "Ms", (now - previous).ToString("F1", CultureInfo.InvariantCulture));
            previous = now;
        }
        internal void Value(string name, object value) {
            // Line breaks and tabs become spaces so each trace stays one tab-separated line.
            fields.Add(name + "=" + Convert.ToString(
                value, CultureInfo.InvariantCulture)?.Replace('\r', ' ').Replace('\n', ' ').Replace('\t', ' '));
        }
        public void Dispose() {
            Value("totalMs", timer.Elapsed.TotalMilliseconds.ToString(
                "F1", CultureInfo.InvariantCulture));
            if (path == null) return;
            try {
                File.AppendAllText(path, string.Join("\t", fields) + Environment.NewLine);
            } catch {
            }
        }
    }
}
}
