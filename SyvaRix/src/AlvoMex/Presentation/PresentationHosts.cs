/*
 * Defines the built-in PowerPoint host profile and the lookups over host kinds that sit on top of
 * it. A kind resolves to a profile, and TryResolve maps only PowerPoint, so every kind-based query
 * returns false or throws for other kinds. Text parsing goes the other way, from a user or
 * protocol string to a kind, by accepting the profile's token, display name, ProgID or process
 * name plus a few fixed aliases. The file also builds per-process instance pipe names and gates
 * features by maturity level before checking capabilities.
 */
using System;
using System.Globalization;

namespace AlvoMex.Presentation
{
    public static class PresentationHosts
    {
        public const string PowerPointToken = "powerpoint";
        public const string PowerPointProgId = "PowerPoint.Application";
        public const string PowerPointProcessName = "POWERPNT";
        public const string PowerPointFrameClass = "PPTFrameClass";
        public const string PowerPointPipeName = "AlvoMex.PptAddIn";

        /// <summary>
        /// Versions and the request type string shared by the instance pipe and the bridge command
        /// messages. Only InstancePipeProtocolVersion is used in this class, where it becomes part
        /// of each instance pipe name.
        /// </summary>
        public const int InstancePipeProtocolVersion = 1;
        public const int BridgeCommandProtocolVersion = 1;
        public const string BridgeCommandRequestType = "presentationCommand";

        /// <summary>
        /// The only profile TryResolve returns. It is built once when the class is first used, and
        /// it declares every capability.
        /// </summary>
        public static readonly PresentationHostProfile PowerPoint =
            new PresentationHostProfile(
                PresentationHostKind.PowerPoint,
                PowerPointToken,
                "Microsoft PowerPoint",
                PowerPointProgId,
                PowerPointPipeName,
                new[] { PowerPointProcessName },
                new[] { PowerPointFrameClass },
                PresentationHostCapabilities.AllDeclared);

        /// <summary>
        /// Throwing form of TryResolve, used where a missing profile is a caller error.
        /// </summary>
        public static PresentationHostProfile Resolve(PresentationHostKind kind)
        {
            PresentationHostProfile profile;
            if (TryResolve(kind, out profile))
                return profile;
            throw new ArgumentOutOfRangeException("kind", kind, "Unknown presentation host.");
        }

        public static bool TryResolve(PresentationHostKind kind, out PresentationHostProfile profile)
        {
            switch (kind)
            {
                case PresentationHostKind.PowerPoint:
                    profile = PowerPoint;
                    return true;
                default:
                    profile = null;
                    return false;
            }
        }

        /// <summary>
        /// Returns false and leaves kind as Unknown for null, blank or unmatched input. The value
        /// is trimmed first, so " ppt " is accepted.
        /// </summary>
        public static bool TryParse(string value, out PresentationHostKind kind)
        {
            kind = PresentationHostKind.Unknown;
            if (string.IsNullOrWhiteSpace(value))
                return false;

            string candidate = value.Trim();
            // The candidate may equal the token, the display name or the ProgID, be any process
            // name form that NormalizeProcessName reduces to POWERPNT, or be one of these aliases.
            // For example, "powerpnt.exe" normalizes to "powerpnt" and matches case-insensitively.
            if (MatchesAlias(candidate, PowerPoint, "ppt", "microsoft-powerpoint", "microsoft powerpoint"))
            {
                kind = PresentationHostKind.PowerPoint;
                return true;
            }

            return false;
        }

        public static PresentationHostKind Parse(string value)
        {
            PresentationHostKind kind;
            if (TryParse(value, out kind))
                return kind;
            // A null value appears as "<null>" so the message still names the input.
            throw new FormatException("Unsupported presentation host value: " + (value ?? "<null>"));
        }

        public static string ToProtocolValue(PresentationHostKind kind)
        {
            // Throws through Resolve for any kind without a profile.
            return Resolve(kind).Token;
        }

        /// <summary>
        /// The name combines the host pipe name, the protocol version and the process id. For
        /// example, PowerPoint with process 1234 gives "AlvoMex.PptAddIn.v1.1234". Invariant
        /// culture keeps the digits free of locale formatting.
        /// </summary>
        public static string GetInstancePipeName(PresentationHostKind kind, int hostProcessId)
        {
            if (hostProcessId <= 0)
                throw new ArgumentOutOfRangeException(
                    "hostProcessId",
                    hostProcessId,
                    "A positive host process id is required for instance pipe routing.");

            return Resolve(kind).PipeName +
                ".v" + InstancePipeProtocolVersion.ToString(CultureInfo.InvariantCulture) +
                "." + hostProcessId.ToString(CultureInfo.InvariantCulture);
        }

        public static bool TryGetInstancePipeName(
            PresentationHostKind kind,
            int hostProcessId,
            out string pipeName)
        {
            // Both conditions that would make GetInstancePipeName throw are checked first, so this
            // form never throws for a bad kind or id.
            if (!IsSupported(kind) || hostProcessId <= 0)
            {
                pipeName = string.Empty;
                return false;
            }

            pipeName = GetInstancePipeName(kind, hostProcessId);
            return true;
        }

        public static bool IsSupported(PresentationHostKind kind)
        {
            PresentationHostProfile profile;
            return TryResolve(kind, out profile);
        }

        public static bool Supports(PresentationHostKind kind, PresentationHostCapabilities requiredCapabilities)
        {
            PresentationHostProfile profile;
            return TryResolve(kind, out profile) && profile.Supports(requiredCapabilities);
        }

        public static bool IsFeatureSupported(
            PresentationHostKind kind,
            PresentationHostCapabilities requiredCapabilities,
            PresentationFeatureMaturity maturity,
            bool includeExperimental,
            bool includeTestOnly)
        {
            // Maturity is checked before the host, so a disabled maturity level returns false even
            // for a supported host.
            if (!IsMaturityEnabled(maturity, includeExperimental, includeTestOnly))
                return false;

            return Supports(kind, requiredCapabilities);
        }

        public static bool IsMaturityEnabled(
            PresentationFeatureMaturity maturity,
            bool includeExperimental,
            bool includeTestOnly)
        {
            // Production is always enabled. Any value outside the three listed levels is disabled.
            switch (maturity)
            {
                case PresentationFeatureMaturity.Production:
                    return true;
                case PresentationFeatureMaturity.Experimental:
                    return includeExperimental;
                case PresentationFeatureMaturity.TestOnly:
                    return includeTestOnly;
                default:
                    return false;
            }
        }

        public static bool IsProcessName(PresentationHostKind kind, string processName)
        {
            PresentationHostProfile profile;
            return TryResolve(kind, out profile) && profile.IsProcessName(processName);
        }

        public static bool IsFrameClass(PresentationHostKind kind, string frameClass)
        {
            PresentationHostProfile profile;
            return TryResolve(kind, out profile) && profile.IsFrameClass(frameClass);
        }

        /// <summary>
        /// A window counts as a host window only when both its process name and its frame class
        /// match the same profile.
        /// </summary>
        public static bool IsHostWindow(PresentationHostKind kind, string processName, string frameClass)
        {
            return IsProcessName(kind, processName) && IsFrameClass(kind, frameClass);
        }

        /// <summary>
        /// Trims the input, keeps the text after the last backslash or forward slash, and then
        /// removes a trailing ".exe" in any case. For example, " C:\Program Files\POWERPNT.EXE "
        /// becomes "POWERPNT". When a slash is the last character, the path is kept as it is.
        /// Letter case is not changed; callers compare without regard to case.
        /// </summary>
        internal static string NormalizeProcessName(string processName)
        {
            if (string.IsNullOrWhiteSpace(processName))
                return string.Empty;

            string normalized = processName.Trim();
            int slash = Math.Max(normalized.LastIndexOf('\\'), normalized.LastIndexOf('/'));
            if (slash >= 0 && slash + 1 < normalized.Length)
                normalized = normalized.Substring(slash + 1);

            if (normalized.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
                normalized = normalized.Substring(0, normalized.Length - 4);
            return normalized;
        }

        private static bool MatchesAlias(
            string candidate,
            PresentationHostProfile profile,
            params string[] aliases)
        {
            // The profile's own identifiers are checked first, then the extra aliases. Every
            // comparison ignores case, and the process name check also strips paths and ".exe".
            if (string.Equals(candidate, profile.Token, StringComparison.OrdinalIgnoreCase) ||
                string.Equals(candidate, profile.DisplayName, StringComparison.OrdinalIgnoreCase) ||
                string.Equals(candidate, profile.ProgId, StringComparison.OrdinalIgnoreCase) ||
                profile.IsProcessName(candidate))
            {
                return true;
            }

            for (int index = 0; index < aliases.Length; index++)
            {
                if (string.Equals(candidate, aliases[index], StringComparison.OrdinalIgnoreCase))
                    return true;
            }

            return false;
        }
    }
}
