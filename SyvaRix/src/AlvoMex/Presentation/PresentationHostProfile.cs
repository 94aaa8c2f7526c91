/*
 * Holds the fixed description of one presentation host application and answers whether a process
 * name, window frame class or set of capability flags belongs to it. The constructor rejects the
 * Unknown kind, blank strings and null or empty name arrays, then stores its own copies of the
 * arrays, so every profile has at least one process name and one frame class. Process names are
 * matched after both sides go through PresentationHosts.NormalizeProcessName. Frame classes are
 * matched after trimming only the candidate. Both comparisons are ordinal and case-insensitive.
 */
using System;
using System.Collections.Generic;

namespace AlvoMex.Presentation
{
    public sealed class PresentationHostProfile
    {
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
            // Validation runs before any property is set, so a failing argument leaves no partly
            // built profile. Only null or empty arrays are rejected; null or blank elements inside
            // them are not checked.
            if (kind == PresentationHostKind.Unknown)
                throw new ArgumentException("A host profile cannot use Unknown.", "kind");
            if (string.IsNullOrWhiteSpace(token))
                throw new ArgumentException("A token is required.", "token");
            if (string.IsNullOrWhiteSpace(displayName))
                throw new ArgumentException("A display name is required.", "displayName");
            if (string.IsNullOrWhiteSpace(progId))
                throw new ArgumentException("A COM ProgID is required.", "progId");
            if (string.IsNullOrWhiteSpace(pipeName))
                throw new ArgumentException("A pipe name is required.", "pipeName");
            if (processNames == null || processNames.Length == 0)
                throw new ArgumentException("At least one process name is required.", "processNames");
            if (frameClasses == null || frameClasses.Length == 0)
                throw new ArgumentException("At least one frame class is required.", "frameClasses");

            Kind = kind;
            Token = token;
            DisplayName = displayName;
            ProgId = progId;
            PipeName = pipeName;
            // The arrays are cloned, so later writes to the caller's arrays do not change this
            // profile's names or classes.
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
        /// <summary>
        /// Index 0 always exists because the constructor refuses empty process name arrays.
        /// </summary>
        public string PrimaryProcessName { get { return _processNames[0]; } }
        public IReadOnlyList<string> ProcessNames { get { return Array.AsReadOnly(_processNames); } }
        public IReadOnlyList<string> FrameClasses { get { return Array.AsReadOnly(_frameClasses); } }

        public bool Supports(PresentationHostCapabilities requiredCapabilities)
        {
            // Every requested bit must be present. For example, a request of A|B against
            // capabilities A gives A, which differs from A|B, so the result is false. A request of
            // zero always returns true.
            return (Capabilities & requiredCapabilities) == requiredCapabilities;
        }

        public bool IsProcessName(string processName)
        {
            // Both sides are normalized, so "C:\Office\POWERPNT.EXE" matches a stored "POWERPNT".
            // Null or blank input becomes empty and matches only a stored name that also
            // normalizes to empty.
            string normalized = PresentationHosts.NormalizeProcessName(processName);
            for (int index = 0; index < _processNames.Length; index++)
            {
                if (string.Equals(
                    normalized,
                    PresentationHosts.NormalizeProcessName(_processNames[index]),
                    StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }

            return false;
        }

        public bool IsFrameClass(string frameClass)
        {
            // Null or whitespace never matches. Only the candidate is trimmed; stored classes are
            // compared exactly as given.
            if (string.IsNullOrWhiteSpace(frameClass))
                return false;

            string candidate = frameClass.Trim();
            for (int index = 0; index < _frameClasses.Length; index++)
            {
                if (string.Equals(candidate, _frameClasses[index], StringComparison.OrdinalIgnoreCase))
                    return true;
            }

            return false;
        }
    }
}
