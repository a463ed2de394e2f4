/*
 * Reads the values of a LISP argument buffer by zero-based position, converting them to numbers or
 * text. Required reads throw ArgumentException naming the one-based position. Optional reads
 * return null for absent or unusable values.
 */
using System;
using Autodesk.AutoCAD.DatabaseServices;

namespace CaldaTor {
    public sealed class LispArgumentReader {
        private readonly TypedValue[] _values;

        public LispArgumentReader(ResultBuffer args) {
            _values = args.AsArray();
        }

        public int Count {
            get { return _values.Length; }
        }

        /// <summary>
        /// Accepts doubles, the three integer kinds and numeric text parsed with the current
        /// culture; anything else, including nil, throws.
        /// </summary>
        public double DoubleAt(int index) {
            object value = ValueAt(index);
            if (value is double) return (double)value;
            if (value is short) return (short)value;
            if (value is int) return (int)value;
            if (value is long) return (long)value;
            string text = value as string;
            double parsed;
            if (text != null && double.TryParse(text, out parsed)) return parsed;
            throw new ArgumentException("Argument " + (index + 1) + " must be a number.");
        }

        /// <summary>
        /// Returns null for a missing position or nil. Doubles and text count only when positive,
        /// and a double is truncated, so 1920.9 gives 1920. Short, int and long pass through even
        /// when zero or negative, and a long beyond int range throws OverflowException.
        /// </summary>
        public int? OptionalIntAt(int index) {
            if (index >= _values.Length) return null;
            object value = _values[index].Value;
            if (value == null) return null;
            if (value is short) return (short)value;
            if (value is int) return (int)value;
            if (value is long) return checked((int)(long)value);
            if (value is double && (double)value > 0) return (int)(double)value;
            string text = value as string;
            int parsed;
            if (text != null && int.TryParse(text, out parsed) && parsed > 0) return parsed;
            return null;
        }

        public string StringAt(int index) {
            return Convert.ToString(ValueAt(index)) ?? string.Empty;
        }

        /// <summary>
        /// Null when the position is absent, so a caller can tell an omitted argument from a given
        /// one.
        /// </summary>
        public string OptionalStringAt(int index) {
            if (index >= _values.Length) return null;
            return Convert.ToString(_values[index].Value);
        }

        private object ValueAt(int index) {
            if (index >= _values.Length) throw new ArgumentException("Missing argument " + (index + 1) + ".");
            return _values[index].Value;
        }
    }
}
