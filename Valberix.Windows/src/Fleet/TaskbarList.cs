using System.Runtime.InteropServices;

namespace Valberix.Windows.Fleet;

/// <summary>The shell's taskbar list coclass (CLSID_TaskbarList); <see cref="TaskbarCount"/> takes its ITaskbarList3.</summary>
[ComImport, Guid("56FDF344-FD6D-11d0-958A-006097C9A090"), ClassInterface(ClassInterfaceType.None)]
internal class TaskbarList
{
}
