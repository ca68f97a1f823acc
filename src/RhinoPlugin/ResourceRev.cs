using System.Drawing;

namespace RhinoEvvirelExport
{
    /// <summary>
    /// The plug-in's resources (ResourceRev.resx, not in the first commit): the Evvirel panel's icon.
    /// The icon's picture is not at hand, so the panel shows the system's application icon.
    /// </summary>
    internal static class ResourceRev
    {
        internal static Icon Editor => SystemIcons.Application;
    }
}
