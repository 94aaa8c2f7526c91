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

    // mainform: argument checks, string.Create with a format provider, TrimEntries and the login box's cue text.
    extension(ArgumentNullException)
    {
        public static void ThrowIfNull(object? argument, [CallerArgumentExpression(nameof(argument))] string? paramName = null)
        {
            if (argument is null)
            {
                throw new ArgumentNullException(paramName);
            }
        }
    }

    extension(string)
    {
        public static string Create(IFormatProvider provider, FormattableString text) => text.ToString(provider);
    }

    extension(StringSplitOptions)
    {
        public static StringSplitOptions TrimEntries => (StringSplitOptions)2;
    }

    // Mono's TextBox has no cue banner: the text is kept and not drawn.
    extension(TextBox box)
    {
        public string PlaceholderText
        {
            get => PlaceholderTexts.TryGetValue(box, out var text) ? text.Value : string.Empty;
            set
            {
                PlaceholderTexts.Remove(box);
                PlaceholderTexts.Add(box, new StrongBox<string>(value ?? string.Empty));
            }
        }
    }

    private static readonly ConditionalWeakTable<TextBox, StrongBox<string>> PlaceholderTexts = new();

    // The Polyfill package's StreamReader.ReadLineAsync(CancellationToken) returns a Task, where newer .NET returns a ValueTask.
    extension<T>(Task<T> task)
    {
        public Task<T> AsTask() => task;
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
