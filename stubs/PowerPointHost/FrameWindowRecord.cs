// Stand-in for what Windows knows of PowerPoint's frame window: the host announces its main window to
// stubs/win32 (its user32 answers window queries from this) in the folder the stand-in's processes share,
// $TMPDIR/stubs-win32: windows/<handle> holds "<pid> <thread id> PPTFrameClass" while the window's handle
// exists, and foreground holds the handle while the window is the active one. The thread id is the one
// the stand-in's GetCurrentThreadId gives the UI thread. Without the stand-in's kernel32 nothing is announced.
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace PowerPointHost;

internal static class FrameWindowRecord
{
    private const string FrameClass = "PPTFrameClass";

    private static readonly string Folder = Path.Combine(Path.GetTempPath(), "stubs-win32");
    private static readonly string Foreground = Path.Combine(Folder, "foreground");

    [DllImport("kernel32.dll")]
    private static extern uint GetCurrentThreadId();

    /// <summary>Announces the form from its handle's creation to its destruction, and makes it the foreground
    /// window when it is shown or activated: Windows brings a starting program's main window to the foreground,
    /// and Mono raises no activation without a window manager (as under Xvfb).</summary>
    internal static void Announce(Form form)
    {
        IntPtr handle = IntPtr.Zero;
        form.HandleCreated += (sender, args) => Created(handle = form.Handle);
        form.Shown += (sender, args) => Activated(handle);
        form.Activated += (sender, args) => Activated(handle);
        form.Deactivate += (sender, args) => Deactivated(handle);
        form.HandleDestroyed += (sender, args) => Destroyed(handle);
    }

    /// <summary>On the UI thread, which the record names.</summary>
    private static void Created(IntPtr handle)
    {
        uint threadId;
        try
        {
            threadId = GetCurrentThreadId();
        }
        catch (Exception ex) when (ex is DllNotFoundException || ex is EntryPointNotFoundException)
        {
            return;
        }
        Write(WindowPath(handle), Process.GetCurrentProcess().Id + " " + threadId + " " + FrameClass);
    }

    private static void Activated(IntPtr handle)
    {
        if (File.Exists(WindowPath(handle)))
        {
            Write(Foreground, Id(handle));
        }
    }

    /// <summary>Another program's window may have been made the foreground one meanwhile: that one stays.</summary>
    private static void Deactivated(IntPtr handle)
    {
        try
        {
            if (File.ReadAllText(Foreground).Trim() == Id(handle))
            {
                File.Delete(Foreground);
            }
        }
        catch (IOException)
        {
        }
    }

    private static void Destroyed(IntPtr handle)
    {
        Deactivated(handle);
        if (File.Exists(WindowPath(handle)))
        {
            File.Delete(WindowPath(handle));
        }
    }

    private static string Id(IntPtr handle) => ((ulong)handle.ToInt64()).ToString();

    private static string WindowPath(IntPtr handle) => Path.Combine(Folder, "windows", Id(handle));

    /// <summary>Through a temporary file renamed over the record, so a reader never sees half of it.</summary>
    private static void Write(string path, string text)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        string temporary = path + "." + Process.GetCurrentProcess().Id;
        File.WriteAllText(temporary, text + "\n");
        if (File.Exists(path))
        {
            File.Replace(temporary, path, null);
        }
        else
        {
            File.Move(temporary, path);
        }
    }
}
