/*
 * Holds the browser's user options as an immutable object. The constructor normalises its inputs,
 * With copies it with chosen values replaced, and Load and Save move it to and from string values
 * under a current-user registry key. Flags are stored as "1" or "0" and the radius as
 * invariant-culture text. A value missing from the key falls back to the same default that Default
 * uses. ExportHeaderText and CadExportOptions derive the export heading and the CAD output
 * switches from the stored fields.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Microsoft.Win32;

namespace TortaRia.QdBrowser
{
    public sealed class QdBrowserSettings
    {
        private const string RegistryPath = @"Software\SelraVex\TALLALOR";
        private const double DefaultRadius = 2000d;

        public QdBrowserSettings(double jumpRadius, string location, string material, bool useDarkTheme, bool handwriteMode = false, bool showHandwriteProcessing = false, bool numberAfter = false, bool showCadTitle = true, bool showHandwriteSummary = true)
        {
            // Zero, negative and NaN radii become 2000, so JumpRadius is always positive; null
            // texts become empty.
            JumpRadius = jumpRadius > 0 ? jumpRadius : DefaultRadius;
            Location = location ?? string.Empty;
            Material = material ?? string.Empty;
            UseDarkTheme = useDarkTheme;
            HandwriteMode = handwriteMode;
            ShowHandwriteProcessing = showHandwriteProcessing;
            NumberAfter = numberAfter;
            ShowCadTitle = showCadTitle;
            ShowHandwriteSummary = showHandwriteSummary;
        }

        public double JumpRadius { get; }
        public string Location { get; }
        public string Material { get; }
        public bool UseDarkTheme { get; }
        public bool HandwriteMode { get; }
        public bool ShowHandwriteProcessing { get; }
        public bool NumberAfter { get; }
        public bool ShowCadTitle { get; }
        public bool ShowHandwriteSummary { get; }

        /// <summary>
        /// Joins the labelled location and material with a newline and skips blank ones. Both blank
        /// gives an empty string, and only one set gives a single line.
        /// </summary>
        public string ExportHeaderText
        {
            get
            {
                List<string> lines = new List<string>();
                string location = FormatLabeledText("部位", Location);
                string material = FormatLabeledText("材料", Material);
                if (!string.IsNullOrWhiteSpace(location)) lines.Add(location);
                if (!string.IsNullOrWhiteSpace(material)) lines.Add(material);
                return string.Join("\n", lines);
            }
        }

        public QdCadExportOptions CadExportOptions
        {
            // Builds a new options object on every read from the current flags.
            get { return new QdCadExportOptions(ShowCadTitle, HandwriteMode, ShowHandwriteProcessing, NumberAfter, ShowHandwriteSummary); }
        }

        /// <summary>
        /// A null argument keeps the current value. Since null cannot clear a text, pass
        /// string.Empty to blank Location or Material.
        /// </summary>
        public QdBrowserSettings With(
            double? jumpRadius = null,
            string location = null,
            string material = null,
            bool? useDarkTheme = null,
            bool? handwriteMode = null,
            bool? showHandwriteProcessing = null,
            bool? numberAfter = null,
            bool? showCadTitle = null,
            bool? showHandwriteSummary = null)
        {
            return new QdBrowserSettings(
                jumpRadius ?? JumpRadius,
                location ?? Location,
                material ?? Material,
                useDarkTheme ?? UseDarkTheme,
                handwriteMode ?? HandwriteMode,
                showHandwriteProcessing ?? ShowHandwriteProcessing,
                numberAfter ?? NumberAfter,
                showCadTitle ?? ShowCadTitle,
                showHandwriteSummary ?? ShowHandwriteSummary);
        }


        public static QdBrowserSettings Load()
        {
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(RegistryPath))
            {
                // With no key at all this returns Default. A key missing only some values falls
                // back per value to the same defaults.
                if (key == null) return Default;
                return new QdBrowserSettings(
                    ReadDouble(key, "JumpRadius", DefaultRadius),
                    ReadString(key, "Location"),
                    ReadString(key, "Material"),
                    ReadFlag(key, "UseDarkTheme", true),
                    ReadFlag(key, "HandwriteMode", false),
                    ReadFlag(key, "ShowHandwriteProcessing", false),
                    ReadFlag(key, "NumberAfter", false),
                    ReadFlag(key, "ShowCadTitle", true),
                    ReadFlag(key, "ShowHandwriteSummary", true));
            }
        }

        public void Save()
        {
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(RegistryPath))
            {
                if (key == null) return;
                // The format keeps at most two decimals, so 1234.567 is saved as "1234.57" and
                // loads back rounded.
                key.SetValue("JumpRadius", JumpRadius.ToString("0.##", CultureInfo.InvariantCulture));
                key.SetValue("Location", Location);
                key.SetValue("Material", Material);
                key.SetValue("UseDarkTheme", UseDarkTheme ? "1" : "0");
                key.SetValue("HandwriteMode", HandwriteMode ? "1" : "0");
                key.SetValue("ShowHandwriteProcessing", ShowHandwriteProcessing ? "1" : "0");
                key.SetValue("NumberAfter", NumberAfter ? "1" : "0");
                key.SetValue("ShowCadTitle", ShowCadTitle ? "1" : "0");
                key.SetValue("ShowHandwriteSummary", ShowHandwriteSummary ? "1" : "0");
            }
        }

        /// <summary>
        /// Trims the value and prefixes the label with a colon unless the text already starts with
        /// that label. For example, label L and " A " give "L:A", while "LA" stays "LA". Blank
        /// input gives an empty string.
        /// </summary>
        private static string FormatLabeledText(string label, string value)
        {
            string text = (value ?? string.Empty).Trim();
            if (text.Length == 0) return string.Empty;
            return text.StartsWith(label, StringComparison.Ordinal) ? text : label + ":" + text;
        }

        private static string ReadString(RegistryKey key, string name)
        {
            return key.GetValue(name) as string ?? string.Empty;
        }

        private static bool ReadFlag(RegistryKey key, string name, bool defaultValue)
        {
            string value = key.GetValue(name) as string;
            // Any stored string other than "1" means false; a missing or non-string value gives
            // the default.
            return value != null ? value == "1" : defaultValue;
        }

        private static double ReadDouble(RegistryKey key, string name, double defaultValue)
        {
            double value;
            // "1500.5" reads as 1500.5, while "0", "-3", unparsable or missing values all give the
            // default, keeping the radius positive.
            return double.TryParse(key.GetValue(name) as string, NumberStyles.Float, CultureInfo.InvariantCulture, out value) && value > 0
                ? value
                : defaultValue;
        }
        /// <summary>
        /// The remaining flags take the constructor defaults, which match the fallbacks used by
        /// Load.
        /// </summary>
        public static QdBrowserSettings Default { get; } = new QdBrowserSettings(DefaultRadius, string.Empty, string.Empty, true);
    }
}
