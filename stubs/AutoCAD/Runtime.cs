// Stand-in for AutoCAD: Autodesk.AutoCAD.Runtime, the attributes and types a plug-in registers with.
using System;

namespace Autodesk.AutoCAD.Runtime
{
    [Flags]
    public enum CommandFlags
    {
        Modal = 0,
        Transparent = 1,
        UsePickSet = 2,
        Redraw = 4,
        NoPaperSpace = 8,
        NoTileMode = 16,
        NoUndoMarker = 32,
        NoHistory = 64,
        Session = 0x200000,
    }

    [AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
    public sealed class CommandMethodAttribute : Attribute
    {
        public CommandMethodAttribute(string globalName) : this(globalName, CommandFlags.Modal) { }
        public CommandMethodAttribute(string globalName, CommandFlags flags) { GlobalName = globalName; Flags = flags; }
        public CommandMethodAttribute(string groupName, string globalName, CommandFlags flags) : this(globalName, flags) { GroupName = groupName; }
        public string GlobalName { get; }
        public string GroupName { get; }
        public CommandFlags Flags { get; }
    }

    [AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
    public sealed class LispFunctionAttribute : Attribute
    {
        public LispFunctionAttribute(string globalName) { GlobalName = globalName; }
        public string GlobalName { get; }
    }

    public interface IExtensionApplication
    {
        void Initialize();
        void Terminate();
    }

    /// <summary>The type codes of AutoLISP values in a ResultBuffer.</summary>
    public enum LispDataType
    {
        None = 5000,
        Double = 5001,
        Point2d = 5002,
        Int16 = 5003,
        Angle = 5004,
        Text = 5005,
        ObjectId = 5006,
        SelectionSet = 5007,
        Orientation = 5008,
        Point3d = 5009,
        Int32 = 5010,
        Void = 5014,
        ListBegin = 5016,
        ListEnd = 5017,
        DottedPair = 5018,
        Nil = 5019,
        T_atom = 5021,
    }

    public enum ErrorStatus
    {
        OK = 0,
        NotApplicable = 3,
        InvalidInput = 4,
        KeyNotFound = 19,
        UserBreak = 21,
        WasErased = 84,
        NullObjectId = 90,
        InvalidKey = 57,
        DuplicateKey = 68,
        InvalidExtents = 112,
        RegAppIdNotFound = 139,
        OnLockedLayer = 157,
    }

    public class Exception : System.Exception
    {
        /// <summary>
        /// Here the message is the bare status name, such as "InvalidInput"; AutoCAD's reads
        /// "eInvalidInput".
        /// </summary>
        public Exception(ErrorStatus status) : base(status.ToString()) { ErrorStatus = status; }
        public Exception(ErrorStatus status, string message) : base(message) { ErrorStatus = status; }
        public ErrorStatus ErrorStatus { get; }
    }
}
