/*
 * Reports success and an enabled flag for a guide toggle.
 */
namespace SyvaRix.Services;

public sealed class GuideToggleResult
{
    public bool Success { get; set; }

    public bool Enabled { get; set; }
}
