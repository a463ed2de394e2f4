/*
 * Exposes a LISP function that takes a nesting request as an AutoCAD argument list and returns
 * either a plan or an error as a LISP list. Incoming typed values become tagged tokens, with
 * points expanded into bracketed coordinate lists. The tokens go through
 * NestedListConverter.Flatten to XgaProtocol for parsing, and XgaNestEngine plans the parsed
 * request. The reply tree is then flattened and mapped back to typed values. Each non-fatal
 * exception is turned into an error reply instead of escaping to the caller.
 */
using System;
using System.Collections.Generic;
using AcadInterop;
using App.Strings;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using TortaRia.RecNest.Interop;
using TortaRia.RecNest.Packing;

namespace TortaRia.RecNest.Cad
{
    public static class XgaLispApi
    {
        /// <summary>
        /// AutoCAD LISP result-buffer type codes. ToToken and ToTypedValue map each of them to and
        /// from a Grade tag, so the two switches must stay in step.
        /// </summary>
        private const int LispDouble = 5001;
        private const int LispPoint2d = 5002;
        private const int LispInt16 = 5003;
        private const int LispText = 5005;
        private const int LispPoint3d = 5009;
        private const int LispInt32 = 5010;
        private const int LispListBegin = 5016;
        private const int LispListEnd = 5017;
        private const int LispNil = 5019;
        private const int LispTrue = 5021;

        [LispFunction("hs-xga-nest")]
        public static ResultBuffer XgaNest(ResultBuffer arguments)
        {
            // A parse failure returns the parse result's own code and message. Thrown errors are
            // caught below by type, most specific first, and each type picks its own error code
            // and message prefix.
            try
            {
                XgaProtocolResult<XgaNestingRequest> parsed = XgaProtocol.ParseRequest(NestedListConverter.Flatten(ReadTokens(arguments)));
                if (!parsed.Success)
                {
                    return WriteTokens(XgaProtocol.CreateError(parsed.ErrorCode, parsed.Message));
                }

                return WriteTokens(XgaProtocol.CreateSuccess(new XgaNestEngine().Plan(parsed.Value)));
            }
            catch (XgaNestingException error)
            {
                return WriteTokens(XgaProtocol.CreateError(error.ErrorCode, ChineseMessage(error.ErrorCode, error.Message)));
            }
            catch (ListException error)
            {
                return WriteTokens(XgaProtocol.CreateError(StringTable.GetString543(), StringTable.GetString544() + LabelSanitizer.Sanitize(error.Message)));
            }
            catch (LispTokenException error)
            {
                return WriteTokens(XgaProtocol.CreateError(StringTable.GetString543(), StringTable.GetString544() + LabelSanitizer.Sanitize(error.Message)));
            }
            catch (System.Exception error) when (!IsFatal(error))
            {
                return WriteTokens(XgaProtocol.CreateError(StringTable.GetString545(), StringTable.GetString546() + LabelSanitizer.Sanitize(error.Message)));
            }
        }

        /// <summary>
        /// Rejects a null argument list. The count is checked before each value, so the token list
        /// never grows past NestedListConverter.MaxNodes.
        /// </summary>
        private static IReadOnlyList<TaggedValue> ReadTokens(ResultBuffer arguments)
        {
            if (arguments == null)
            {
                throw new LispTokenException(StringTable.GetString314());
            }

            var tokens = new List<TaggedValue>();
            foreach (TypedValue value in arguments)
            {
                if (tokens.Count >= NestedListConverter.MaxNodes)
                {
                    throw new LispTokenException(StringTable.GetString315());
                }

                // A point arrives as one typed value but is expanded into a several-token list, so
                // it needs its own size check.
                if (value.TypeCode == LispPoint2d || value.TypeCode == LispPoint3d)
                {
                    AppendPointTokens(tokens, value);
                    continue;
                }

                tokens.Add(ToToken(value));
            }
            return tokens.AsReadOnly();
        }

        /// <summary>
        /// A 2D point (3, 4) becomes list-begin, 3.0, 4.0, list-end, which is four tokens; a 3D
        /// point adds Z for five. The check keeps the count at or below MaxNodes after appending:
        /// with four tokens to add, it throws once more than MaxNodes − 4 are already held.
        /// </summary>
        private static void AppendPointTokens(List<TaggedValue> tokens, TypedValue value)
        {
            int count = value.TypeCode == LispPoint2d ? 4 : 5;
            if (tokens.Count > NestedListConverter.MaxNodes - count)
            {
                throw new LispTokenException(StringTable.GetString547());
            }

            tokens.Add(new TaggedValue(Grade.First, null));
            if (value.TypeCode == LispPoint2d)
            {
                Point2d point = (Point2d)value.Value;
                tokens.Add(new TaggedValue(Grade.Fifth, point.X));
                tokens.Add(new TaggedValue(Grade.Fifth, point.Y));
            }
            else
            {
                Point3d point = (Point3d)value.Value;
                tokens.Add(new TaggedValue(Grade.Fifth, point.X));
                tokens.Add(new TaggedValue(Grade.Fifth, point.Y));
                tokens.Add(new TaggedValue(Grade.Fifth, point.Z));
            }
            tokens.Add(new TaggedValue(Grade.Second, null));
        }

        private static TaggedValue ToToken(TypedValue value)
        {
            switch (value.TypeCode)
            {
                case LispListBegin:
                    return new TaggedValue(Grade.First, null);
                case LispListEnd:
                    return new TaggedValue(Grade.Second, null);
                case LispInt16:
                    // Numeric conversions run inside ConvertToken, so a value outside the Int16
                    // range or one that cannot be converted surfaces as a LispTokenException.
                    return ConvertToken(() => new TaggedValue(Grade.Third, Convert.ToInt16(value.Value)));
                case LispInt32:
                    return ConvertToken(() => new TaggedValue(Grade.Fourth, Convert.ToInt32(value.Value)));
                case LispDouble:
                    return ConvertToken(() => new TaggedValue(Grade.Fifth, Convert.ToDouble(value.Value)));
                case LispText:
                    // A text code whose payload is not a string is rejected, not stored.
                    if (!(value.Value is string))
                    {
                        throw new LispTokenException(StringTable.GetString548());
                    }
                    return new TaggedValue(Grade.Sixth, value.Value);
                case LispTrue:
                    return new TaggedValue(Grade.Seventh, null);
                case LispNil:
                    return new TaggedValue(Grade.Eighth, null);
                // Any type code without a constant above is rejected.
                default:
                    throw new LispTokenException(StringTable.GetString549());
            }
        }

        /// <summary>
        /// Flattens the reply tree and maps each token in order, so the list-begin and list-end
        /// markers keep the nesting intact in the result buffer.
        /// </summary>
        private static ResultBuffer WriteTokens(IReadOnlyList<object> tree)
        {
            IReadOnlyList<TaggedValue> tokens = NestedListConverter.Flatten(tree);
            var values = new TypedValue[tokens.Count];
            for (int index = 0; index < tokens.Count; index++)
            {
                values[index] = ToTypedValue(tokens[index]);
            }
            return new ResultBuffer(values);
        }

        private static TypedValue ToTypedValue(TaggedValue token)
        {
            switch (token.Type)
            {
                case Grade.First:
                    return new TypedValue(LispListBegin);
                case Grade.Second:
                    return new TypedValue(LispListEnd);
                case Grade.Third:
                    return new TypedValue(LispInt16, token.Value);
                case Grade.Fourth:
                    return new TypedValue(LispInt32, token.Value);
                case Grade.Fifth:
                    return new TypedValue(LispDouble, token.Value);
                case Grade.Sixth:
                    return new TypedValue(LispText, token.Value);
                case Grade.Seventh:
                    return new TypedValue(LispTrue);
                case Grade.Eighth:
                    return new TypedValue(LispNil);
                default:
                    throw new LispTokenException(StringTable.GetString550());
            }
        }

        /// <summary>
        /// Runtime failures that the catch filters here deliberately do not turn into error
        /// replies.
        /// </summary>
        private static bool IsFatal(System.Exception error)
        {
            return error is OutOfMemoryException ||
                   error is StackOverflowException ||
                   error is AccessViolationException ||
                   error is System.Threading.ThreadAbortException ||
                   error is System.AppDomainUnloadedException ||
                   error is System.ExecutionEngineException ||
                   error is System.BadImageFormatException;
        }

        /// <summary>
        /// Wraps a conversion so that any non-fatal failure is rethrown as a LispTokenException
        /// carrying the sanitized message.
        /// </summary>
        private static TaggedValue ConvertToken(Func<TaggedValue> conversion)
        {
            try
            {
                return conversion();
            }
            catch (System.Exception error) when (!IsFatal(error))
            {
                throw new LispTokenException(LabelSanitizer.Sanitize(error.Message));
            }
        }

        /// <summary>
        /// The prefix depends on whether the error code matches one specific table entry. The
        /// sanitized message is returned unchanged if it contains any character from U+3400 to
        /// U+9FFF, which covers CJK Extension A and the Unified Ideographs. Otherwise the prefix is
        /// prepended, so "bad width" becomes prefix + "bad width".
        /// </summary>
        private static string ChineseMessage(string errorCode, string message)
        {
            string prefix = StringComparer.Ordinal.Equals(errorCode, StringTable.GetString551())
                ? StringTable.GetString552()
                : StringTable.GetString546();

            string source = LabelSanitizer.Sanitize(message);
            for (int index = 0; index < source.Length; index++)
            {
                if (source[index] >= '\u3400' && source[index] <= '\u9FFF')
                {
                    return source;
                }
            }
            return prefix + source;
        }
    }
}
