/*
 * Reads a part quantity from label texts in which a configured separator divides the quantity from
 * the name. StripQuantity returns the name side of one text. Parse finds the single quantity among
 * several texts and multiplies it by a caller factor. Parse reports failures through
 * PartQuantityResult rather than throwing, except for null arguments.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using App.Strings;

namespace TortaRia.RecNest.Packing
{
    public sealed class PartQuantityResult
    {
        private PartQuantityResult(int count, string reason)
        {
            Count = count;
            Reason = reason;
        }

        /// <summary>
        /// Success is derived from Reason, so a failed result always has a non-null reason and a
        /// Count of 0.
        /// </summary>
        public bool Success => Reason == null;
        public int Count { get; private set; }
        public string Reason { get; private set; }
        internal static PartQuantityResult Succeed(int count) => new PartQuantityResult(count, null);
        internal static PartQuantityResult Fail(string reason) => new PartQuantityResult(0, reason);
    }

    public static class PartQuantity
    {
        /// <summary>
        /// Returns the name only when the separator occurs exactly once, the quantity side parses
        /// as a whole number of at least 1, and the name side is non-empty; otherwise it returns
        /// null. With separator '*' and QuantityBefore set, "3*Bracket" gives "Bracket".
        /// </summary>
        public static string StripQuantity(string text,NestingSettings settings)
        {
            if (text == null || settings == null || !settings.RecognizeQuantity ||
                string.IsNullOrEmpty(settings.QuantitySeparator)) return null;
            int first = text.IndexOf(settings.QuantitySeparator, StringComparison.Ordinal);
            if (first < 0) return null;
            if (text.IndexOf(settings.QuantitySeparator, first+settings.QuantitySeparator.Length,
                StringComparison.Ordinal) >= 0) return null;
            string left=text.Substring(0,first).Trim();
            string right=text.Substring(first+settings.QuantitySeparator.Length).Trim();
            string quantity=settings.QuantityBefore?left:right;
            string name=settings.QuantityBefore?right:left;
            // NumberStyles.None admits digits only, so "+3" and "3.0" do not count; both sides
            // were trimmed beforehand, so surrounding spaces are accepted.
            if (!int.TryParse(quantity,NumberStyles.None,CultureInfo.InvariantCulture,out int count)||
                count<1||name.Length==0) return null;
            return name;
        }

        /// <summary>
        /// Texts without the separator are skipped, at most one text may carry a quantity, and with
        /// none the quantity stays 1. With the quantity after the name and a multiplier of 2,
        /// "Bracket*3" yields 6.
        /// </summary>
        public static PartQuantityResult Parse(IEnumerable<string> texts,NestingSettings settings,int multiplier)
        {
            if (texts==null) throw new ArgumentNullException(StringTable.GetString251());
            if (settings==null) throw new ArgumentNullException(StringTable.GetString252());
            if (multiplier<1) return PartQuantityResult.Fail(StringTable.GetString253());
            int quantity=1;int tokenCount=0;
            if (settings.RecognizeQuantity)
            {
                foreach (string value in texts)
                {
                    string text=value??string.Empty;
                    int separator=text.IndexOf(settings.QuantitySeparator,StringComparison.Ordinal);
                    if (separator<0) continue;
                    if (text.IndexOf(settings.QuantitySeparator,separator+settings.QuantitySeparator.Length,
                        StringComparison.Ordinal)>=0) return PartQuantityResult.Fail(StringTable.GetString254());
                    string part=settings.QuantityBefore
                        ? text.Substring(0,separator).Trim()
                        : text.Substring(separator+settings.QuantitySeparator.Length).Trim();
                    if (!int.TryParse(part,NumberStyles.None,CultureInfo.InvariantCulture,out int parsed)||parsed<1)
                        return PartQuantityResult.Fail(StringTable.GetString255());
                    tokenCount++;
                    if (tokenCount>1) return PartQuantityResult.Fail(StringTable.GetString256());
                    quantity=parsed;
                }
            }
            // checked turns overflow into a failure: a quantity of 2000000000 times 2 exceeds
            // int.MaxValue.
            try { return PartQuantityResult.Succeed(checked(quantity*multiplier)); }
            catch (OverflowException) { return PartQuantityResult.Fail(StringTable.GetString257()); }
        }
    }
}
