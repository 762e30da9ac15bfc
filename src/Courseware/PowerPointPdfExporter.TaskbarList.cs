using System.Runtime.InteropServices;

namespace CalmeFen.Courseware;

internal static partial class PowerPointPdfExporter
{
    /// <summary>The shell's TaskbarList coclass, created for its <see cref="ITaskbarList"/>.</summary>
    [ComImport]
    [Guid("56FDF344-FD6D-11d0-958A-006097C9A090")]
    [ClassInterface(ClassInterfaceType.None)]
    private class TaskbarList
    {
    }
}
