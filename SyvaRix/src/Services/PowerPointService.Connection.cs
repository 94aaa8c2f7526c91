/*
 * Connects the service to a running presentation host over COM, with one lock guarding the shared
 * state: the application object, its window handle and the failure time used for backoff. Connect
 * reuses a live application, or else, outside the backoff period, takes the instance registered as
 * active for the host ProgId, optionally launching a visible new one. ConnectToWindow first maps a
 * window to its root frame and keeps the current connection when it matches that window or
 * process. Otherwise it resolves the application from the window's native object and falls back to
 * Connect. ResetConnection clears everything, including the failure time.
 */
using SyvaRix.Utilities;

namespace SyvaRix.Services;

public sealed partial class PowerPointService
{
    public bool Connect(bool createIfMissing = false)
    {
        lock (_connectionSync)
        {
            if (IsApplicationAlive(Application))
            {
                ConnectedWindowHandle = ReadApplicationWindowHandle(Application);
                MarkConnectionSuccess();
                return true;
            }

            // The backoff check comes after the liveness check, so a working connection is never
            // refused because of an earlier failure.
            if (IsInConnectionBackoff())
            {
                return false;
            }

            // State is cleared before trying, so a failed attempt leaves no stale application or
            // handle behind.
            Application = null;
            ConnectedWindowHandle = nint.Zero;

            try
            {
                Application = ComHelpers.GetActiveObject(_host.ProgId);
                if (!IsApplicationAlive(Application))
                {
                    Application = null;
                }

                if (Application == null && createIfMissing)
                {
                    var type = Type.GetTypeFromProgID(_host.ProgId);
                    if (type is not null)
                    {
                        var app = Activator.CreateInstance(type);
                        if (app is not null)
                        {
                            dynamic dynamicApp = app;
                            dynamicApp.Visible = true;
                            Application = app;
                        }
                    }
                }

                // A newly created instance is checked again, since it may not answer either.
                if (!IsApplicationAlive(Application))
                {
                    Application = null;
                }

                if (Application == null)
                {
                    MarkConnectionFailure();
                    return false;
                }

                ConnectedWindowHandle = ReadApplicationWindowHandle(Application);
                MarkConnectionSuccess();
                return true;
            }
            catch
            {
                // Any exception from the COM calls counts as a failed attempt and also starts the
                // backoff.
                Application = null;
                ConnectedWindowHandle = nint.Zero;
                MarkConnectionFailure();
                return false;
            }
        }
    }

    public void ResetConnection()
    {
        lock (_connectionSync)
        {
            Application = null;
            ConnectedWindowHandle = nint.Zero;
            _lastConnectionFailureUtc = DateTime.MinValue;
        }
    }

    public bool ConnectToWindow(nint pptWindow, bool createIfMissing = false)
    {
        if (pptWindow != nint.Zero)
        {
            var root = Win32.GetRootWindow(pptWindow);
            if (root != nint.Zero)
            {
                pptWindow = root;
            }

            // A window that is not a presentation frame of this host kind becomes zero and is
            // treated as "no specific target".
            if (!Win32.IsPresentationFrameWindow(pptWindow, HostKind))
            {
                pptWindow = nint.Zero;
            }
        }

        lock (_connectionSync)
        {
            if (IsApplicationAlive(Application))
            {
                var connectedWindow = NormalizeWindowHandle(ConnectedWindowHandle);
                var targetWindow = NormalizeWindowHandle(pptWindow);
                // The current connection is kept if no target is given, its own window is unknown,
                // or both windows are the same or belong to one process.
                if (targetWindow == nint.Zero
                    || connectedWindow == nint.Zero
                    || connectedWindow == targetWindow
                    || AreSameProcessWindows(connectedWindow, targetWindow))
                {
                    ConnectedWindowHandle = targetWindow == nint.Zero ? ReadApplicationWindowHandle(Application) : targetWindow;
                    MarkConnectionSuccess();
                    return true;
                }
            }

            if (IsInConnectionBackoff())
            {
                return false;
            }

            Application = null;
            ConnectedWindowHandle = nint.Zero;

            if (pptWindow != nint.Zero)
            {
                object app = TryResolvePowerPointApplication(ComHelpers.GetOfficeNativeObject(pptWindow));
                if (IsApplicationAlive(app))
                {
                    Application = app;
                    ConnectedWindowHandle = pptWindow;
                    MarkConnectionSuccess();
                    return true;
                }
            }

            // This nested call takes the same lock again, which C# lock allows on the same thread.
            return Connect(createIfMissing);
        }
    }
}
