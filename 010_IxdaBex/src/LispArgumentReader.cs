/*
 * Wraps the argument list of an AutoCAD LISP call, passed in as a ResultBuffer, and gives indexed
 * access through required and optional string and integer reads.
 */
using System;
using System.Globalization;
using Autodesk.AutoCAD.DatabaseServices;

namespace IxdaBex;

public sealed class LispArgumentReader
{
    private readonly TypedValue[] values;

    public LispArgumentReader(ResultBuffer args)
    {
        values = args.AsArray();
    }

    public int Count => values.Length;

    public string StringAt(int index)
    {
        if (index >= values.Length)
        {
            // Required reads throw when the index is past the end. The message counts arguments
            // from 1, so index 0 is reported as argument 1.
            throw new ArgumentException($"缺少第 {index + 1} 个参数。 ");
        }

        return Convert.ToString(values[index].Value) ?? string.Empty;
    }

    public string OptionalStringAt(int index)
    {
        // Unlike StringAt, a missing argument gives null rather than an empty string.
        return index < values.Length ? Convert.ToString(values[index].Value) : null;
    }

    public int OptionalIntAt(int index, int fallback)
    {
        // An absent or null argument gives the fallback instead of throwing. So does one that
        // cannot become an int, such as the text "abc" or a value beyond Int32 range.
        if (index >= values.Length || values[index].Value is null)
        {
            return fallback;
        }

        try
        {
            return Convert.ToInt32(values[index].Value, CultureInfo.InvariantCulture);
        }
        catch (FormatException)
        {
            return fallback;
        }
        catch (InvalidCastException)
        {
            return fallback;
        }
        catch (OverflowException)
        {
            return fallback;
        }
    }

    public int IntAt(int index)
    {
        if (index >= values.Length)
        {
            throw new ArgumentException($"缺少第 {index + 1} 个参数。 ");
        }

        return Convert.ToInt32(values[index].Value);
    }
}
