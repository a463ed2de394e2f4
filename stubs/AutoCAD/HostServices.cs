// Stand-in for AutoCAD: Autodesk.AutoCAD.DatabaseServices.HostApplicationServices, the host's
// services to a plug-in. The command line has no keyboard, so no Esc is ever pending.
namespace Autodesk.AutoCAD.DatabaseServices
{
    public class HostApplicationServices
    {
        public static HostApplicationServices Current { get; } = new HostApplicationServices();

        /// <summary>Whether the user pressed Esc since the last check.</summary>
        public virtual bool UserBreak() => false;
    }
}
