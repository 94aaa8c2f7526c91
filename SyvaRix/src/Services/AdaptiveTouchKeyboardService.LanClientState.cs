/*
 * Declares an immutable record bundling server, address, QR and device-count values, plus an empty
 * partial class.
 */
namespace SyvaRix.Services;

/// <summary>
/// Positional record: snapshots with identical field values compare equal and share a hash code.
/// </summary>
internal sealed record AdaptiveTouchLanClientState(
    bool Running,
    bool MobilePageAvailable,
    string Status,
    string Address,
    string QrDataUrl,
    int ConnectedDevices,
    int AuthorizedDevices,
    bool BraleFenBound,
    long Revision);

internal sealed partial class AdaptiveTouchKeyboardService
{
}
