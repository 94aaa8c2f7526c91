/*
 * Top-level states a shell session can be in, such as radial, feature, settings, tray or
 * disposing.
 */
using AlvoMex.Presentation;
using AlvoMex.Shared;
using AlvoMex.Shortcuts;

namespace SyvaRix.Session
{
    internal enum ShellSessionState
    {
        Stopped,
        Radial,
        Feature,
        Settings,
        Disposing,
        Tray
    }
}
