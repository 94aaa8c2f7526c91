using System.Runtime.InteropServices;
using AlvoMex.Presentation;

namespace SyvaRix.Utilities;

internal static partial class Win32
{
    // Shell session: host process and workspace checks used by SessionApplicationContext.
    private const uint Th32csSnapProcess = 0x00000002;
    private static readonly IntPtr InvalidSnapshotHandle = new(-1);

    /// <summary>
    /// True while the process runs and its executable is one of the host's process names.
    /// </summary>
    internal static bool IsPresentationProcessAlive(int processId, PresentationHostKind hostKind)
    {
        if (processId <= 0 || !PresentationHosts.IsSupported(hostKind))
        {
            return false;
        }

        var executable = FindProcessExecutable(processId);
        if (executable is null)
        {
            return false;
        }

        var name = executable.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)
            ? executable.Substring(0, executable.Length - 4)
            : executable;
        return PresentationHosts.Resolve(hostKind).ProcessNames
            .Any(candidate => string.Equals(candidate, name, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// A window whose top-level root is the host's frame window (slide editor, panes and ribbon).
    /// </summary>
    internal static bool IsPresentationShortcutWorkspaceWindow(IntPtr window, PresentationHostKind hostKind)
    {
        return window != IntPtr.Zero && IsPresentationFrameWindow(GetRootWindow(window), hostKind);
    }

    private static string? FindProcessExecutable(int processId)
    {
        var snapshot = CreateToolhelp32Snapshot(Th32csSnapProcess, 0);
        if (snapshot == InvalidSnapshotHandle)
        {
            return null;
        }

        try
        {
            var entry = new ProcessEntry32 { Size = (uint)Marshal.SizeOf<ProcessEntry32>() };
            for (var found = Process32First(snapshot, ref entry); found; found = Process32Next(snapshot, ref entry))
            {
                if (entry.ProcessId == (uint)processId)
                {
                    return entry.ExecutableFile;
                }
            }
            return null;
        }
        finally
        {
            CloseHandle(snapshot);
        }
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern IntPtr CreateToolhelp32Snapshot(uint flags, uint processId);

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool Process32First(IntPtr snapshot, ref ProcessEntry32 entry);

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool Process32Next(IntPtr snapshot, ref ProcessEntry32 entry);

    [DllImport("kernel32.dll")]
    private static extern bool CloseHandle(IntPtr handle);

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct ProcessEntry32
    {
        public uint Size;
        public uint Usage;
        public uint ProcessId;
        public IntPtr DefaultHeapId;
        public uint ModuleId;
        public uint Threads;
        public uint ParentProcessId;
        public int PriorityClassBase;
        public uint Flags;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
        public string ExecutableFile;
    }
}
