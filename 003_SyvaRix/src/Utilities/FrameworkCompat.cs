using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Threading.Channels;

// Members of newer .NET that .NET Framework 4.8 and Mono lack and the Polyfill package does not add.
// They are C# 14 extension members, so the calls in the project's files stay as they were written.
internal static class FrameworkCompat
{
    extension(double)
    {
        public static bool IsFinite(double value) => !double.IsNaN(value) && !double.IsInfinity(value);
    }

    extension(Environment)
    {
        public static long TickCount64 => Stopwatch.GetTimestamp() / (Stopwatch.Frequency / 1000);
    }

    // On .NET Framework nint does not take IntPtr's members (newer runtimes make them one type).
    extension(nint value)
    {
        public static nint Zero => 0;

        public long ToInt64() => value;
    }

    extension<T>(ChannelReader<T> reader)
    {
        public async IAsyncEnumerable<T> ReadAllAsync([EnumeratorCancellation] CancellationToken cancellationToken = default)
        {
            while (await reader.WaitToReadAsync(cancellationToken).ConfigureAwait(false))
            {
                while (reader.TryRead(out var item))
                {
                    yield return item;
                }
            }
        }
    }

    extension(ObjectDisposedException)
    {
        public static void ThrowIf(bool condition, object instance)
        {
            if (condition)
            {
                throw new ObjectDisposedException(instance.GetType().FullName);
            }
        }
    }

    // Mono's WinForms draws at 96 DPI and has no Control.DeviceDpi.
    extension(Control control)
    {
        public int DeviceDpi => 96;
    }

    // Mono's WinForms has no per-monitor DPI awareness to switch on; the mode stays as it is.
    extension(Application)
    {
        public static bool SetHighDpiMode(HighDpiMode highDpiMode) => false;
    }
}

// The DPI modes of newer WinForms (Application.SetHighDpiMode's argument).
internal enum HighDpiMode
{
    DpiUnaware,
    SystemAware,
    PerMonitor,
    PerMonitorV2,
    DpiUnawareGdiScaled
}
