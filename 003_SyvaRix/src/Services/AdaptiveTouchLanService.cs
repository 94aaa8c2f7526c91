namespace SyvaRix.Services;

// The phone side of the adaptive touch keyboard: a page served on the local network that sends touch
// commands to execute and receives the keyboard's state. This build carries no page for phones, so
// the service does not start and reports why; commands from the panel itself still run.
internal sealed class AdaptiveTouchLanService : IDisposable
{
    private readonly Func<string, double, double, string, Task<string>> _execute;
    private readonly Action _stateChanged;
    private long _revision;

    public AdaptiveTouchLanService(Func<string, double, double, string, Task<string>> execute, Action stateChanged)
    {
        _execute = execute;
        _stateChanged = stateChanged;
    }

    public bool Running { get; private set; }

    public AdaptiveTouchKeyboardState? LastPublishedState { get; private set; }

    public AdaptiveTouchLanClientState Start()
    {
        _stateChanged();
        return new AdaptiveTouchLanClientState(Running, false, "手机页面不可用：当前构建不含局域网页面", string.Empty, string.Empty, 0, 0, false, Interlocked.Increment(ref _revision));
    }

    public void PublishState(AdaptiveTouchKeyboardState state) => LastPublishedState = state;

    public void Dispose() => Running = false;
}
