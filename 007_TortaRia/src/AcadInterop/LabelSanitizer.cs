/*
 * Makes a single-line label of at most 160 characters in which file paths are replaced by a short
 * fixed marker. Sanitize flattens line breaks and tabs to spaces, drops other control characters
 * and trims the text. It then walks the text, using FindPathStart to locate each path and
 * FindPathEnd to skip over it. The text between paths is copied through AppendBounded, which
 * enforces the length cap.
 */
using System;
using System.Text;
using App.Strings;

namespace AcadInterop
{
    internal static class LabelSanitizer
    {
        private const int DescriptorTextLimit = 160;

        internal static string Sanitize(string value)
        {
            // Blank input and a result that trims to nothing both return the same table string.
            if (string.IsNullOrWhiteSpace(value)) return StringTable.GetString301();
            var builder = new StringBuilder(value.Length);
            for (int i = 0; i < value.Length; i++)
            {
                char c = value[i];
                if (c == '\r' || c == '\n' || c == '\t') c = ' ';
                if (!char.IsControl(c)) builder.Append(c);
            }
            string text = builder.ToString().Trim();
            var result = new StringBuilder(Math.Min(text.Length, DescriptorTextLimit));

            int position = 0;
            while (position < text.Length && result.Length < DescriptorTextLimit)
            {
                int start = FindPathStart(text, position);
                if (start < 0)
                {
                    AppendBounded(result, text, position, text.Length - position);
                    break;
                }

                // A quote just before the path counts as its opening delimiter: it is left out of
                // the output, and the path then runs to the matching quote, which is skipped as
                // well.
                char quote = start > 0 && (text[start - 1] == '\'' || text[start - 1] == '"')
                    ? text[start - 1]
                    : '\0';
                int contextStart = quote == '\0' ? start : start - 1;
                AppendBounded(result, text, position, contextStart - position);
                // The path is replaced by the first four characters of a table string, so "(see
                // C:\a\b.dwg) ok" becomes "(see ", then those four characters, then ") ok".
                AppendBounded(result, StringTable.GetString302(), 0, 4);

                position = FindPathEnd(text, start, quote);
                if (quote != '\0' && position < text.Length && text[position] == quote) position++;
            }

            string sanitized = result.ToString().Trim();
            return sanitized.Length == 0 ? StringTable.GetString301() : sanitized;
        }

        private static int FindPathStart(string text, int start)
        {
            for (int i = start; i < text.Length; i++)
            {
                // A path starts at a letter followed by a colon and a slash or backslash, at a
                // double backslash, or at a slash that begins the text or follows whitespace, an
                // opening parenthesis or a colon.
                bool drivePath = i + 2 < text.Length && char.IsLetter(text[i]) &&
                    text[i+1] == ':' && IsPathSeparator(text[i+2]);
                bool uncPath = i + 1 < text.Length && text[i] == '\\' &&
                    text[i+1] == '\\';
                bool slashPath = text[i] == '/' && (i == 0 || char.IsWhiteSpace(text[i-1]) ||
                    text[i-1] == '(' || text[i-1] == ':');
                if (drivePath || uncPath || slashPath) return i;
            }
            return -1;
        }

        private static int FindPathEnd(string text, int start, char quote)
        {
            if (quote != '\0')
            {
                int quoted = text.IndexOf(quote, start);
                return quoted < 0 ? text.Length : quoted;
            }

            // An unquoted path ends at the earlier of two table-string markers, the first matched
            // ignoring case, or at a closing bracket found before them. With none of these it runs
            // to the end of the text, so any words after it are dropped.
            int protection = text.IndexOf(StringTable.GetString303(), start, StringComparison.OrdinalIgnoreCase);
            int coordinate = text.IndexOf(StringTable.GetString304(), start, StringComparison.Ordinal);
            int end = text.Length;
            if (protection >= 0) end = protection;
            if (coordinate >= 0 && coordinate < end) end = coordinate;

            for (int i = start; i < end; i++)
            {
                char value = text[i];
                if (value == ')' || value == ']' || value == '}') return i;
            }
            return end;
        }

        private static bool IsPathSeparator(char value)
        {
            return value == '\\' || value == '/';
        }

        /// <summary>
        /// Appends only what still fits under the 160-character cap, and nothing once the cap is
        /// reached.
        /// </summary>
        private static void AppendBounded(StringBuilder destination,
            string source,int start,int length)
        {
            int remaining = DescriptorTextLimit - destination.Length;
            if (remaining > 0) destination.Append(source, start, Math.Min(remaining,length));
        }
    }
}
