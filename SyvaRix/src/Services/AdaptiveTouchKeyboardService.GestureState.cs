/*
 * Holds the gesture and interaction state of the touch keyboard service, along with the rules that
 * classify incoming command strings. Five kinds of interaction can be live at once: a keyed
 * continuous gesture, an object move session, pointer input, selection browsing and a ring
 * interaction. InteractionActive is true while any of them is. Static helpers decide which
 * commands count as continuous updates, which ones defer a state refresh, and whether a gesture
 * key is acceptable. TryExpireContinuousGesture ends stale interactions once their last activity
 * is older than ContinuousGestureTimeout.
 */
using System.Collections.Concurrent;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using SyvaRix.Utilities;
using static SyvaRix.Utilities.Win32;
using Forms = System.Windows.Forms;

namespace SyvaRix.Services;

internal sealed partial class AdaptiveTouchKeyboardService
{
    private const int SelectionShapes = 2;
    private const int SelectionText = 3;
    private const int ShapeLinkedPicture = 11;
    private const int ShapePicture = 13;
    private const int ShapeTextBox = 17;
    private const int MsoTrue = -1;
    private const ushort VirtualKeyBackspace = 0x08;
    private const ushort VirtualKeyEnter = 0x0D;

    private readonly PowerPointService _ppt;
    private readonly Func<bool> _colorWheelEnabledProvider;
    private IReadOnlyList<AdaptiveTouchThemeColor> _themeColors = Array.Empty<AdaptiveTouchThemeColor>();
    private IReadOnlyList<string> _usedColors = Array.Empty<string>();
    private string _colorDataPresentationKey = string.Empty;
    private string _themeColorFingerprint = string.Empty;
    private string _selectedColorHex = "#0D99FF";
    private long _lastThemeProbeTick;
    private readonly Dictionary<string, CanvasMetrics> _canvasMetricsByPresentation =
        new(StringComparer.OrdinalIgnoreCase);
    private string _activeCanvasKey = string.Empty;
    private CanvasMetrics _activeCanvasMetrics;
    private AdaptiveTouchObjectMoveState _currentObjectMoveState;
    private AdaptiveTouchObjectProperties _currentObjectProperties;
    private long _activeWindowHandle = long.MinValue;
    private IReadOnlyList<AdaptiveTouchSelectionItem> _selectionItems = Array.Empty<AdaptiveTouchSelectionItem>();
    private string _selectionItemsRevision = string.Empty;
    private long _lastSelectionItemsProbeTick;
    private int _activeSelectionShapeId;
    private bool _selectionItemsTruncated;
    private bool _selectionBrowseActive;
    private ObjectMoveSession? _objectMoveSession;
    private string _continuousGestureKey = string.Empty;
    private bool _continuousGestureUndoBoundaryStarted;
    private bool _continuousGestureChanged;
    private DateTime _continuousGestureLastActivityUtc = DateTime.MinValue;
    private bool _inputPointerInteractionActive;
    private nint _inputPointerWindowHandle;
    private WindowRect _inputPointerBounds;
    private AdaptiveTouchKeyboardState? _ringInteractionState;
    private double _inputPointerRemainderX;
    private double _inputPointerRemainderY;
    private long _revision;
    /// <summary>
    /// Because this starts at DateTime.MinValue, a transient interaction whose timestamp was never
    /// refreshed expires on the first TryExpireContinuousGesture call.
    /// </summary>
    private DateTime _transientInteractionLastActivityUtc = DateTime.MinValue;

    public AdaptiveTouchKeyboardService(PowerPointService ppt, Func<bool>? colorWheelEnabledProvider = null)
    {
        _ppt = ppt;
        // With no provider supplied, the color wheel is reported as enabled.
        _colorWheelEnabledProvider = colorWheelEnabledProvider ?? (() => true);
    }

    /// <summary>
    /// A gesture is active only while its key is non-empty, so clearing the key is what ends it.
    /// </summary>
    internal bool ContinuousGestureActive => !string.IsNullOrEmpty(_continuousGestureKey);

    internal bool InteractionActive =>
        ContinuousGestureActive
        || _objectMoveSession is not null
        || _inputPointerInteractionActive
        || _selectionBrowseActive
        || _ringInteractionState is not null;

    /// <summary>
    /// Every property command in ContinuousPropertyCommands counts, plus the three named streaming
    /// commands. Their matching "Begin" commands are not included here.
    /// </summary>
    internal static bool IsContinuousUpdateCommand(string command)
    {
        return ContinuousPropertyCommands.Contains(command)
            || string.Equals(command, "moveObject", StringComparison.Ordinal)
            || string.Equals(command, "selectionBrowse", StringComparison.Ordinal)
            || string.Equals(command, "inputPointerMove", StringComparison.Ordinal);
    }

    /// <summary>
    /// A key must be 1 to 64 characters drawn only from ASCII letters, digits and _ : - .
    /// characters. For example, "slider:opacity-1" passes, while "a b" fails on the space and "é"
    /// fails because only ASCII ranges are accepted. An empty key returns false at the length
    /// check.
    /// </summary>
    internal static bool IsValidGestureKey(string key)
    {
        var length = key.Length;
        if (length <= 0 || length > 64)
        {
            return false;
        }

        return key.All(character =>
            (character >= 'A' && character <= 'Z')
            || (character >= 'a' && character <= 'z')
            || (character >= '0' && character <= '9')
            || character == '_'
            || character == ':'
            || character == '-'
            || character == '.');
    }

    /// <summary>
    /// Begin commands, both ring commands and every continuous update defer the refresh, so
    /// high-frequency input does not trigger a full state rebuild on each message.
    /// </summary>
    internal static bool ShouldDeferStateRefresh(string command)
    {
        return string.Equals(command, "gestureBegin", StringComparison.Ordinal)
            || string.Equals(command, "moveBegin", StringComparison.Ordinal)
            || string.Equals(command, "selectionBrowseBegin", StringComparison.Ordinal)
            || string.Equals(command, "inputPointerBegin", StringComparison.Ordinal)
            || string.Equals(command, "ringBegin", StringComparison.Ordinal)
            || string.Equals(command, "ringBy", StringComparison.Ordinal)
            || IsContinuousUpdateCommand(command);
    }

    internal bool TryExpireContinuousGesture()
    {
        var now = DateTime.UtcNow;
        var expired = false;
        // The keyed gesture has its own activity time. An elapsed time exactly equal to the
        // timeout already counts as expired.
        if (ContinuousGestureActive && now - _continuousGestureLastActivityUtc >= ContinuousGestureTimeout)
        {
            EndContinuousGestureCore();
            expired = true;
        }

        // The four transient interactions share a single activity timestamp, so they time out
        // together and all of them are reset, even ones that were not active.
        if (_objectMoveSession is not null
            || _inputPointerInteractionActive
            || _selectionBrowseActive
            || _ringInteractionState is not null)
        {
            if (now - _transientInteractionLastActivityUtc >= ContinuousGestureTimeout)
            {
                // The move session is dropped outright rather than passed to a finishing routine.
                _objectMoveSession = null;
                EndInputPointerInteraction();
                _selectionBrowseActive = false;
                EndRingInteraction();
                expired = true;
            }
        }

        // True if either the keyed gesture or the transient group was ended on this call.
        return expired;
    }
}
