// Stand-in for AutoCAD: the AutoLISP side of the command line. It reads an expression, calls
// registered [LispFunction]s with a ResultBuffer of their arguments and prints their result in LISP
// form. Built-ins: quote, list, entlast, handent, ssget, sssetfirst, getvar, load, command.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;

namespace AcadHost
{
    internal sealed class LispException : System.Exception
    {
        public LispException(string message) : base(message) { }
    }

    internal sealed class Symbol
    {
        public Symbol(string name) { Name = name; }
        public string Name { get; }
    }

    internal sealed class Lisp
    {
        private readonly CommandLine host;

        public Lisp(CommandLine host) { this.host = host; }

        /// <summary>The index just past the expression that opens at start; past the text where it is not closed.</summary>
        internal static int ExpressionEnd(string text, int start)
        {
            int depth = 0;
            bool inString = false;
            for (int i = start; i < text.Length; i++)
            {
                char c = text[i];
                if (inString)
                {
                    if (c == '\\') i++;
                    else if (c == '"') inString = false;
                }
                else if (c == '"') inString = true;
                else if (c == ';') { while (i < text.Length && text[i] != '\n') i++; }
                else if (c == '(') depth++;
                else if (c == ')' && --depth == 0) return i + 1;
            }
            return text.Length + 1;
        }

        public object EvaluateText(string text)
        {
            int position = 0;
            object result = null;
            while (true)
            {
                SkipSpace(text, ref position);
                if (position >= text.Length) return result;
                result = Evaluate(Read(text, ref position));
            }
        }

        // ---- reader ----

        private static void SkipSpace(string text, ref int position)
        {
            while (position < text.Length)
            {
                if (char.IsWhiteSpace(text[position])) position++;
                else if (text[position] == ';') { while (position < text.Length && text[position] != '\n') position++; }
                else break;
            }
        }

        private static object Read(string text, ref int position)
        {
            SkipSpace(text, ref position);
            if (position >= text.Length) throw new LispException("malformed list on input");
            char c = text[position];
            if (c == '(')
            {
                position++;
                var list = new List<object>();
                while (true)
                {
                    SkipSpace(text, ref position);
                    if (position >= text.Length) throw new LispException("malformed list on input");
                    if (text[position] == ')')
                    {
                        position++;
                        return list;
                    }
                    list.Add(Read(text, ref position));
                }
            }
            if (c == ')') throw new LispException("extra right paren on input");
            if (c == '\'')
            {
                position++;
                return new List<object> { new Symbol("quote"), Read(text, ref position) };
            }
            if (c == '"')
            {
                var sb = new StringBuilder();
                position++;
                while (position < text.Length && text[position] != '"')
                {
                    char ch = text[position++];
                    if (ch == '\\' && position < text.Length)
                    {
                        char e = text[position++];
                        sb.Append(e == 'n' ? '\n' : e == 't' ? '\t' : e == 'r' ? '\r' : e == 'e' ? '\x1b' : e);
                    }
                    else sb.Append(ch);
                }
                // A string with no closing quote simply ends at the end of the text here, where
                // AutoLISP reports a malformed string.
                position++;
                return sb.ToString();
            }
            int start = position;
            while (position < text.Length && !char.IsWhiteSpace(text[position]) && text[position] != '(' && text[position] != ')' && text[position] != ';') position++;
            string atom = text.Substring(start, position - start);
            if (int.TryParse(atom, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out int integer)) return integer;
            if (atom.Any(char.IsDigit) && double.TryParse(atom, NumberStyles.Float, CultureInfo.InvariantCulture, out double real)) return real;
            return new Symbol(atom);
        }

        // ---- evaluator ----

        private object Evaluate(object expression)
        {
            if (expression is Symbol symbol) return SymbolValue(symbol);
            if (!(expression is List<object> list)) return expression;
            if (list.Count == 0) return null;
            if (!(list[0] is Symbol head)) throw new LispException("bad function: " + Print(list[0]));

            string name = head.Name.ToLowerInvariant();
            // (quote) with no argument throws ArgumentOutOfRangeException here, where AutoLISP
            // reports too few arguments.
            if (name == "quote") return Literal(list[1]);
            List<object> args = list.Skip(1).Select(Evaluate).ToList();
            switch (name)
            {
                case "list":
                    return args.Count == 0 ? null : args;
                case "entlast":
                    return NilIfNull(host.LastEntity());
                case "handent":
                    return NilIfNull(host.ByHandle(args.Count > 0 ? args[0] as string ?? "" : ""));
                case "ssget":
                    return SelectionSetOf(args.Count > 0 && string.Equals(args[0] as string, "X", StringComparison.OrdinalIgnoreCase)
                        ? host.AllEntities().Select(e => e.ObjectId).ToList()
                        : host.ReadSelection());
                case "sssetfirst":
                    // (sssetfirst nil ss): the set becomes the pick-first selection.
                    host.Document.SetPickFirst(args.Count > 1 && args[1] is SelectionSet set ? set.GetObjectIds() : new ObjectId[0]);
                    return new List<object> { null, args.Count > 1 ? args[1] : null };
                case "load":
                    return host.Load(args.Count > 0 ? args[0] as string ?? throw new LispException("bad argument type: stringp " + Print(args[0])) : throw new LispException("too few arguments"));
                case "getvar":
                    try { return FromResult(Autodesk.AutoCAD.ApplicationServices.Core.Application.GetSystemVariable(args.Count > 0 ? args[0] as string ?? "" : "")); }
                    catch (ArgumentException) { return null; }
                case "command":
                    if (args.Count > 0) host.RunWithAnswers(ToInput(args[0]), args.Skip(1).Select(ToInput).ToList());
                    return null;
            }

            if (!host.TryGetLispFunction(head.Name, out MethodInfo method)) throw new LispException("no function definition: " + head.Name.ToUpperInvariant());
            var buffer = new ResultBuffer();
            foreach (object arg in args)
            {
                foreach (TypedValue value in ToTypedValues(arg)) buffer.Add(value);
            }
            return FromResult(host.CallLispFunction(method, buffer.AsArray().Length == 0 ? null : buffer));
        }

        private static object NilIfNull(ObjectId id) => id.IsNull ? null : (object)id;

        private static object SelectionSetOf(List<ObjectId> ids) => ids.Count == 0 ? null : new SelectionSet(ids);

        /// <summary>
        /// Every symbol except T evaluates to nil here, and there is no setq, so no variable ever
        /// holds a value, unlike AutoLISP.
        /// </summary>
        private static object SymbolValue(Symbol symbol)
        {
            if (symbol.Name.Equals("T", StringComparison.OrdinalIgnoreCase)) return true;
            if (symbol.Name.Equals("nil", StringComparison.OrdinalIgnoreCase)) return null;
            return null;
        }

        private static object Literal(object expression)
        {
            if (expression is Symbol symbol)
            {
                if (symbol.Name.Equals("T", StringComparison.OrdinalIgnoreCase)) return true;
                if (symbol.Name.Equals("nil", StringComparison.OrdinalIgnoreCase)) return null;
                return symbol;
            }
            if (expression is List<object> list) return list.Count == 0 ? null : list.Select(Literal).ToList();
            return expression;
        }

        /// <summary>A value as it is typed at a prompt, for (command ...).</summary>
        private static string ToInput(object value)
        {
            switch (value)
            {
                case null: return "";
                case string s: return s;
                case ObjectId id: return id.Handle.ToString();
                case SelectionSet set: return string.Join(" ", set.GetObjectIds().Select(id => id.Handle.ToString()));
                case List<object> list: return string.Join(",", list.Select(v => Convert.ToDouble(v, CultureInfo.InvariantCulture).ToString("R", CultureInfo.InvariantCulture)));
                case double d: return d.ToString("R", CultureInfo.InvariantCulture);
                default: return Convert.ToString(value, CultureInfo.InvariantCulture);
            }
        }

        // ---- conversions between LISP values and result buffers ----

        internal static IEnumerable<TypedValue> ToTypedValues(object value)
        {
            switch (value)
            {
                case null:
                    yield return new TypedValue((int)LispDataType.Nil);
                    break;
                case bool b:
                    yield return new TypedValue((int)(b ? LispDataType.T_atom : LispDataType.Nil));
                    break;
                case int i:
                    yield return i >= short.MinValue && i <= short.MaxValue
                        ? new TypedValue((int)LispDataType.Int16, (short)i)
                        : new TypedValue((int)LispDataType.Int32, i);
                    break;
                case short s:
                    yield return new TypedValue((int)LispDataType.Int16, s);
                    break;
                case double d:
                    yield return new TypedValue((int)LispDataType.Double, d);
                    break;
                case string s:
                    yield return new TypedValue((int)LispDataType.Text, s);
                    break;
                case ObjectId id:
                    yield return new TypedValue((int)LispDataType.ObjectId, id);
                    break;
                case SelectionSet set:
                    yield return new TypedValue((int)LispDataType.SelectionSet, set);
                    break;
                case Symbol symbol:
                    throw new LispException("bad argument type: " + symbol.Name);
                case List<object> list:
                    // A list of two or three reals goes as a point, as AutoCAD passes it.
                    if ((list.Count == 2 || list.Count == 3) && list.All(v => v is double))
                    {
                        yield return list.Count == 2
                            ? new TypedValue((int)LispDataType.Point2d, new Point2d((double)list[0], (double)list[1]))
                            : new TypedValue((int)LispDataType.Point3d, new Point3d((double)list[0], (double)list[1], (double)list[2]));
                        break;
                    }
                    yield return new TypedValue((int)LispDataType.ListBegin);
                    foreach (object item in list)
                    {
                        foreach (TypedValue typed in ToTypedValues(item)) yield return typed;
                    }
                    yield return new TypedValue((int)LispDataType.ListEnd);
                    break;
                default:
                    throw new LispException("bad argument type: " + value.GetType().Name);
            }
        }

        /// <summary>What a LISP function returned, as a LISP value: one value stays an atom, several make a list.</summary>
        internal static object FromResult(object result)
        {
            switch (result)
            {
                case null: return null;
                case bool b: return b ? (object)true : null;
                case short s: return (int)s;
                case long l: return (int)l;
                case float f: return (double)f;
                case Point3d p: return new List<object> { p.X, p.Y, p.Z };
                case Point2d p: return new List<object> { p.X, p.Y };
                case TypedValue typed: return FromTyped(new[] { typed });
                case ResultBuffer buffer: return FromTyped(buffer.AsArray());
                default: return result;
            }
        }

        private static object FromTyped(TypedValue[] values)
        {
            int index = 0;
            var items = new List<object>();
            while (index < values.Length) items.Add(ReadTyped(values, ref index));
            if (items.Count == 0) return null;
            return items.Count == 1 ? items[0] : items;
        }

        private static object ReadTyped(TypedValue[] values, ref int index)
        {
            TypedValue value = values[index++];
            switch ((LispDataType)value.TypeCode)
            {
                case LispDataType.ListBegin:
                    var list = new List<object>();
                    while (index < values.Length && values[index].TypeCode != (int)LispDataType.ListEnd && values[index].TypeCode != (int)LispDataType.DottedPair)
                        list.Add(ReadTyped(values, ref index));
                    index++;
                    return list.Count == 0 ? null : list;
                case LispDataType.ListEnd:
                case LispDataType.DottedPair:
                case LispDataType.Nil:
                case LispDataType.None:
                case LispDataType.Void:
                    return null;
                case LispDataType.T_atom:
                    return true;
                case LispDataType.Int16:
                case LispDataType.Int32:
                    return Convert.ToInt32(value.Value, CultureInfo.InvariantCulture);
                case LispDataType.Double:
                case LispDataType.Angle:
                case LispDataType.Orientation:
                    return Convert.ToDouble(value.Value, CultureInfo.InvariantCulture);
                default:
                    return FromResult(value.Value);
            }
        }

        // ---- printer ----

        internal static string FormatReal(double value)
        {
            if (double.IsNaN(value) || double.IsInfinity(value)) return value.ToString(CultureInfo.InvariantCulture);
            return value.ToString("0.0#######", CultureInfo.InvariantCulture);
        }

        internal static string Print(object value)
        {
            switch (value)
            {
                case null: return "nil";
                case bool b: return b ? "T" : "nil";
                case double d: return FormatReal(d);
                case string s: return "\"" + s.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\n", "\\n") + "\"";
                case ObjectId id: return "<Entity name: " + id.Handle.ToString().ToLowerInvariant() + ">";
                case SelectionSet set: return "<Selection set: " + set.Count + ">";
                case Symbol symbol: return symbol.Name.ToUpperInvariant();
                case List<object> list: return "(" + string.Join(" ", list.Select(Print)) + ")";
                default: return Convert.ToString(value, CultureInfo.InvariantCulture);
            }
        }
    }
}
