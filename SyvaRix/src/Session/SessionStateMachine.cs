/*
 * Keeps the current shell state and the token of the current surface under one lock. Each
 * transition cancels and disposes the previous surface's token source before storing the new
 * state. Once the state is Disposing, only Stopped is accepted, and BeginSurface hands out an
 * already-cancelled token.
 */
namespace SyvaRix.Session;

/// <summary>
/// The shell session's current surface. Each surface gets a lifetime token that is cancelled when
/// the session moves on (another surface, the tray, or shutdown).
/// </summary>
internal sealed class SessionStateMachine : IDisposable
{
    private readonly object _sync = new();
    private CancellationTokenSource? _surfaceLifetime;
    private ShellSessionState _state = ShellSessionState.Stopped;

    public ShellSessionState State
    {
        get
        {
            lock (_sync)
            {
                return _state;
            }
        }
    }

    public void BeginTray()
    {
        MoveTo(ShellSessionState.Tray);
    }

    public CancellationToken BeginSurface(ShellSessionState state)
    {
        lock (_sync)
        {
            if (_state == ShellSessionState.Disposing)
            {
                // Refusing here keeps a surface from starting during teardown, and the caller gets
                // a token it can treat as cancelled.
                return new CancellationToken(canceled: true);
            }
            // MoveTo takes the same lock again (Monitor locks are re-entrant) and cancels the
            // previous surface before the new source is created.
            MoveTo(state);
            _surfaceLifetime = new CancellationTokenSource();
            return _surfaceLifetime.Token;
        }
    }

    public void BeginDisposing()
    {
        MoveTo(ShellSessionState.Disposing);
    }

    public void CompleteStop()
    {
        MoveTo(ShellSessionState.Stopped);
    }

    public void Dispose()
    {
        CompleteStop();
    }

    private void MoveTo(ShellSessionState state)
    {
        lock (_sync)
        {
            // During Disposing, calls such as BeginTray are ignored; only CompleteStop can move
            // the state on.
            if (_state == ShellSessionState.Disposing && state != ShellSessionState.Stopped)
            {
                return;
            }
            _surfaceLifetime?.Cancel();
            _surfaceLifetime?.Dispose();
            _surfaceLifetime = null;
            _state = state;
        }
    }
}
