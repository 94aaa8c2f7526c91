namespace SyvaRix.Session;

/// <summary>What the radial's scale ring shows: whether scaling is live, its percent and a status line.</summary>
internal sealed record RadialScaleState(bool Active, int Percent, string Status);

/// <summary>One wheel or pointer input on the radial, with the modifier keys held.</summary>
internal sealed record SessionRadialInputEvent(SessionRadialInputKind Kind, int Direction, bool CtrlKey, bool ShiftKey, bool AltKey);

/// <summary>An action picked on the radial; Button is "left" or "right".</summary>
internal sealed record RadialActionRequest(string Action, bool CtrlKey, string Button);

/// <summary>The radial's link to the session's scale runtime.</summary>
internal sealed class RadialScaleInteraction
{
    private readonly Func<bool> _canBegin;
    private readonly Func<bool> _begin;
    private readonly Func<SessionRadialInputEvent, bool> _step;
    private readonly Action _end;
    private bool _active;

    public RadialScaleInteraction(
        Func<bool> canBegin,
        Func<bool> begin,
        Func<SessionRadialInputEvent, bool> step,
        Action end)
    {
        _canBegin = canBegin;
        _begin = begin;
        _step = step;
        _end = end;
    }

    /// <summary>Begins the scale on the first wheel input, then passes each input on.</summary>
    public bool Step(SessionRadialInputEvent input)
    {
        if (!_active)
        {
            if (!_canBegin() || !_begin())
            {
                return false;
            }
            _active = true;
        }
        return _step(input);
    }

    public void End()
    {
        if (!_active)
        {
            return;
        }
        _active = false;
        _end();
    }
}
