/*
 * Compile-time switches for the feature tiers in this build: experimental and labs are on, and
 * test-only is off.
 */
namespace SyvaRix.Services
{
    internal static class BraleFenBuildFlavor
    {
        internal const bool IncludesExperimental = true;

        internal const bool IncludesLabs = true;

        internal const bool IncludesTestOnly = false;
    }
}
