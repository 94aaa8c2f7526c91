/*
 * Describes presentation host applications and matches them by kind, by free text, by process name
 * and by window frame class. PresentationHostProfile holds one host's identity strings and
 * capability flags and does the matching for that profile. PresentationHosts holds a single static
 * PowerPoint profile and sends every kind-based query through TryResolve, so any other kind gets
 * false or an exception. Throwing members such as Resolve, Parse and GetInstancePipeName sit
 * beside Try forms that return false instead. Instance pipe names join the profile's pipe name, a
 * protocol version and a host process id.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace AlvoMex.Presentation
{
    /// <summary>
    /// Immutable description of one host application. The constructor rejects Unknown, blank
    /// strings and empty name lists, so PrimaryProcessName always has an element.
    /// </summary>
    public sealed class PresentationHostProfile
    {
        /// <summary>
        /// These private arrays are reachable only through read-only wrappers, so callers cannot
        /// change a profile after construction.
        /// </summary>
        private readonly string[] _processNames;
        private readonly string[] _frameClasses;

        public PresentationHostProfile(
            PresentationHostKind kind,
            string token,
            string displayName,
            string progId,
            string pipeName,
            string[] processNames,
            string[] frameClasses,
            PresentationHostCapabilities capabilities)
        {
            // Every check runs before any property is assigned, so a rejected call builds no
            // partial profile. Whitespace-only strings count as missing, and a null array fails
            // the same way as an empty one.
            if (kind == PresentationHostKind.Unknown) throw new ArgumentException("A host profile cannot use Unknown.", "kind");
            if (string.IsNullOrWhiteSpace(token)) throw new ArgumentException("A token is required.", "token");
            if (string.IsNullOrWhiteSpace(displayName)) throw new ArgumentException("A display name is required.", "displayName");
            if (string.IsNullOrWhiteSpace(progId)) throw new ArgumentException("A COM ProgID is required.", "progId");
            if (string.IsNullOrWhiteSpace(pipeName)) throw new ArgumentException("A pipe name is required.", "pipeName");
            if (processNames == null || processNames.Length == 0) throw new ArgumentException("At least one process name is required.", "processNames");
            if (frameClasses == null || frameClasses.Length == 0) throw new ArgumentException("At least one frame class is required.", "frameClasses");

            Kind = kind;
            Token = token;
            DisplayName = displayName;
            ProgId = progId;
            PipeName = pipeName;
            // The arrays are cloned so later changes to the caller's arrays cannot change the
            // profile.
            _processNames = (string[])processNames.Clone();
            _frameClasses = (string[])frameClasses.Clone();
            Capabilities = capabilities;
        }

        public PresentationHostKind Kind { get; private set; }
        public string Token { get; private set; }
        public string DisplayName { get; private set; }
        public string ProgId { get; private set; }
        public string PipeName { get; private set; }
        public PresentationHostCapabilities Capabilities { get; private set; }
        public string PrimaryProcessName { get { return _processNames[0]; } }
        /// <summary>
        /// Each get wraps the private array in a new read-only view without copying it. Callers can
        /// read the elements but cannot replace them.
        /// </summary>
        public IReadOnlyList<string> ProcessNames { get { return Array.AsReadOnly(_processNames); } }
        public IReadOnlyList<string> FrameClasses { get { return Array.AsReadOnly(_frameClasses); } }

        public bool Supports(PresentationHostCapabilities requiredCapabilities)
        {
            // True only when every requested flag is present. Asking for no flags returns true.
            return (Capabilities & requiredCapabilities) == requiredCapabilities;
        }

        public bool IsProcessName(string processName)
        {
            // Both sides are normalized, so "C:\\x\\POWERPNT.EXE" matches "POWERPNT".
            var normalized = PresentationHosts.NormalizeProcessName(processName);
            // Stored names are normalized on every call rather than once in the constructor. A
            // stored entry such as "POWERPNT.EXE" would therefore still match an input of
            // "powerpnt".
            for (var i = 0; i < _processNames.Length; i++)
            {
                if (string.Equals(normalized, PresentationHosts.NormalizeProcessName(_processNames[i]), StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Frame classes are trimmed and compared case-insensitively. Null or blank input never
        /// matches.
        /// </summary>
        public bool IsFrameClass(string frameClass)
        {
            if (string.IsNullOrWhiteSpace(frameClass)) return false;
            // Only the candidate is trimmed. Stored frame classes are compared exactly as they
            // were passed to the constructor, apart from case.
            var candidate = frameClass.Trim();
            for (var i = 0; i < _frameClasses.Length; i++)
            {
                if (string.Equals(candidate, _frameClasses[i], StringComparison.OrdinalIgnoreCase)) return true;
            }
            return false;
        }
    }

    /// <summary>
    /// Catalog of supported hosts. PowerPoint is the only one, so TryResolve succeeds for that kind
    /// alone.
    /// </summary>
    public static class PresentationHosts
    {
        public const string PowerPointToken = "powerpoint";
        public const string PowerPointProgId = "PowerPoint.Application";
        public const string PowerPointProcessName = "POWERPNT";
        public const string PowerPointFrameClass = "PPTFrameClass";
        public const string PowerPointPipeName = "AlvoMex.PptAddIn";
        /// <summary>
        /// This version becomes the ".v1" segment of every instance pipe name, so a change here
        /// changes every name GetInstancePipeName builds.
        /// </summary>
        public const int InstancePipeProtocolVersion = 1;
        public const int BridgeCommandProtocolVersion = 1;
        public const string BridgeCommandRequestType = "presentationCommand";

        /// <summary>
        /// The profile is built when the type initializes, so its constructor checks run on first
        /// use of PresentationHosts. A throw there would surface as a TypeInitializationException.
        /// </summary>
        public static readonly PresentationHostProfile PowerPoint = new PresentationHostProfile(
            PresentationHostKind.PowerPoint,
            PowerPointToken,
            "Microsoft PowerPoint",
            PowerPointProgId,
            PowerPointPipeName,
            new[] { PowerPointProcessName },
            new[] { PowerPointFrameClass },
            PresentationHostCapabilities.AllDeclared);

        /// <summary>
        /// Any kind that TryResolve rejects, Unknown included, throws here, and the exception
        /// carries the kind as its actual value.
        /// </summary>
        public static PresentationHostProfile Resolve(PresentationHostKind kind)
        {
            PresentationHostProfile profile;
            if (TryResolve(kind, out profile)) return profile;
            throw new ArgumentOutOfRangeException("kind", kind, "Unknown presentation host.");
        }

        /// <summary>
        /// Only PowerPoint resolves, and every call returns the same shared profile instance.
        /// </summary>
        public static bool TryResolve(PresentationHostKind kind, out PresentationHostProfile profile)
        {
            if (kind == PresentationHostKind.PowerPoint)
            {
                profile = PowerPoint;
                return true;
            }
            profile = null;
            return false;
        }

        public static bool TryParse(string value, out PresentationHostKind kind)
        {
            // Kind is set before any check, so every false return leaves it as Unknown.
            kind = PresentationHostKind.Unknown;
            // Null, empty and whitespace input are rejected before Trim, so Trim is never called
            // on null.
            if (string.IsNullOrWhiteSpace(value)) return false;

            var candidate = value.Trim();
            // Accepts the token, display name, ProgID, any process-name form, and the listed
            // aliases, all case-insensitive after trimming.
            if (MatchesAlias(candidate, PowerPoint, "ppt", "microsoft-powerpoint", "microsoft powerpoint"))
            {
                kind = PresentationHostKind.PowerPoint;
                return true;
            }
            return false;
        }

        /// <summary>
        /// For example, " PPT " returns PowerPoint, while "keynote" throws a FormatException. A
        /// null value appears as "&lt;null&gt;" in the message.
        /// </summary>
        public static PresentationHostKind Parse(string value)
        {
            PresentationHostKind kind;
            if (TryParse(value, out kind)) return kind;
            throw new FormatException("Unsupported presentation host value: " + (value ?? "<null>"));
        }

        public static string ToProtocolValue(PresentationHostKind kind)
        {
            // For PowerPoint this returns "powerpoint". Any unsupported kind throws through
            // Resolve instead of returning an empty token.
            return Resolve(kind).Token;
        }

        /// <summary>
        /// The pipe name embeds the protocol version and the process id. For example, pid 4120
        /// gives "AlvoMex.PptAddIn.v1.4120", so each host instance gets its own pipe.
        /// </summary>
        public static string GetInstancePipeName(PresentationHostKind kind, int hostProcessId)
        {
            // The pid is checked before the kind is resolved. A call with both a bad pid and an
            // unsupported kind therefore reports hostProcessId.
            if (hostProcessId <= 0)
                throw new ArgumentOutOfRangeException(
                    "hostProcessId",
                    hostProcessId,
                    "A positive host process id is required for instance pipe routing.");
            // The invariant culture keeps the version and pid text independent of the thread's
            // current culture, so every process builds the same name for the same host.
            return Resolve(kind).PipeName + ".v"
                + InstancePipeProtocolVersion.ToString(CultureInfo.InvariantCulture)
                + "." + hostProcessId.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Non-throwing variant. Returns false with an empty name for an unsupported kind or a
        /// non-positive pid.
        /// </summary>
        public static bool TryGetInstancePipeName(PresentationHostKind kind, int hostProcessId, out string pipeName)
        {
            // Both conditions are tested here, so GetInstancePipeName below cannot throw either of
            // its argument exceptions.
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
            // An unsupported kind returns false whatever flags are requested, including no flags
            // at all.
            return TryResolve(kind, out profile) && profile.Supports(requiredCapabilities);
        }

        public static bool IsFeatureSupported(
            PresentationHostKind kind,
            PresentationHostCapabilities requiredCapabilities,
            PresentationFeatureMaturity maturity,
            bool includeExperimental,
            bool includeTestOnly)
        {
            // Maturity is checked first. For example, an Experimental feature with
            // includeExperimental false returns false for PowerPoint without resolving the
            // profile.
            if (!IsMaturityEnabled(maturity, includeExperimental, includeTestOnly)) return false;
            return Supports(kind, requiredCapabilities);
        }

        /// <summary>
        /// Production is always enabled. Any maturity value this method does not recognize is disabled.
        /// </summary>
        public static bool IsMaturityEnabled(
            PresentationFeatureMaturity maturity,
            bool includeExperimental,
            bool includeTestOnly)
        {
            if (maturity == PresentationFeatureMaturity.Production) return true;
            if (maturity == PresentationFeatureMaturity.Experimental) return includeExperimental;
            // The two switches are independent. includeExperimental does not enable TestOnly
            // features, and includeTestOnly does not enable Experimental ones.
            if (maturity == PresentationFeatureMaturity.TestOnly) return includeTestOnly;
            return false;
        }

        public static bool IsProcessName(PresentationHostKind kind, string processName)
        {
            PresentationHostProfile profile;
            // For PowerPoint, a null or blank name normalizes to empty and so does not match
            // POWERPNT.
            return TryResolve(kind, out profile) && profile.IsProcessName(processName);
        }

        public static bool IsFrameClass(PresentationHostKind kind, string frameClass)
        {
            PresentationHostProfile profile;
            return TryResolve(kind, out profile) && profile.IsFrameClass(frameClass);
        }

        /// <summary>
        /// A window counts as a host window only when both its process name and its frame class
        /// match.
        /// </summary>
        public static bool IsHostWindow(PresentationHostKind kind, string processName, string frameClass)
        {
            return IsProcessName(kind, processName) && IsFrameClass(kind, frameClass);
        }

        internal static string NormalizeProcessName(string processName)
        {
            // Blank input returns empty here before Trim, so later steps always work on non-null
            // text.
            if (string.IsNullOrWhiteSpace(processName)) return string.Empty;

            var normalized = processName.Trim();
            // Taking the larger index picks whichever separator comes last, so mixed paths such as
            // "C:\\a/b\\POWERPNT.EXE" still reduce to the file name. The index is -1 when neither
            // separator is present.
            var pathSeparator = Math.Max(normalized.LastIndexOf('\\'), normalized.LastIndexOf('/'));
            // Strips a directory only when something follows the last separator, so an input
            // ending in a separator keeps its full text.
            if (pathSeparator >= 0 && pathSeparator + 1 < normalized.Length)
                normalized = normalized.Substring(pathSeparator + 1);
            // Only one ".exe" is removed, without regard to case. "/opt/x/POWERPNT.exe" gives
            // "POWERPNT", while "app.exe.exe" gives "app.exe".
            if (normalized.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
                normalized = normalized.Substring(0, normalized.Length - 4);
            return normalized;
        }

        private static bool MatchesAlias(string candidate, PresentationHostProfile profile, params string[] aliases)
        {
            // Profile fields are tried before the alias list. Through IsProcessName, a full path
            // to POWERPNT.EXE also parses as PowerPoint.
            if (string.Equals(candidate, profile.Token, StringComparison.OrdinalIgnoreCase)
                || string.Equals(candidate, profile.DisplayName, StringComparison.OrdinalIgnoreCase)
                || string.Equals(candidate, profile.ProgId, StringComparison.OrdinalIgnoreCase)
                || profile.IsProcessName(candidate))
            {
                return true;
            }

            // Aliases must match the trimmed text exactly apart from case. "microsoft  powerpoint"
            // with two inner spaces therefore does not match.
            for (var i = 0; i < aliases.Length; i++)
            {
                if (string.Equals(candidate, aliases[i], StringComparison.OrdinalIgnoreCase)) return true;
            }
            return false;
        }
    }
}
