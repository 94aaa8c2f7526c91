/*
 * Enumerations for session input: the shortcut input mode, the kind of radial pointer or wheel
 * event, and what a radial hit landed on.
 */
namespace SyvaRix.Session
{
    internal enum SessionShortcutInputMode
    {
        Unknown,
        Command,
        Editing
    }

    internal enum SessionRadialInputKind
    {
        PointerMoved,
        Wheel,
        Click,
        Dismiss
    }

    internal enum SessionRadialHitKind
    {
        None,
        Backdrop,
        Center,
        Sector
    }
}
