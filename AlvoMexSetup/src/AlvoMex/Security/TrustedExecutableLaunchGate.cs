/*
 * Decides whether an executable may be launched by combining a Windows Authenticode check with a
 * pinned signer thumbprint and, for registered runtimes, a recorded path, file name and SHA-256.
 * Both public entry points catch every exception and return false with a short reason in
 * failureReason, so callers only branch on the result. The trust check calls WinVerifyTrust
 * through P/Invoke with hand-built native structures. Signer and hash are then read from the file
 * separately and compared as normalized hex strings. MatchesRegisteredExecutableIdentity takes the
 * measured values as arguments, so its comparison rules can run without touching the file.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace AlvoMex.Security {
    internal static class TrustedExecutableLaunchGate {
        /// <summary>
        /// Compared after NormalizeHexIdentity, so it must yield exactly 40 hex digits, the length
        /// of a SHA-1 certificate thumbprint; any other length makes every signer check fail.
        /// </summary>
        internal const string RequiredSignerThumbprint = "EE8779BD6C53477356B034B841BE4C6AB5B69511";
        /// <summary>
        /// Action identifier passed to WinVerifyTrust to select the generic Authenticode
        /// verification policy.
        /// </summary>
        private static readonly Guid WinTrustActionGenericVerifyV2 = new Guid("00AAC56B-CD44-11D0-8CC2-00C04FC295EE");

        /// <summary>
        /// Returns 0 when verification succeeds, otherwise an error code, which the callers format
        /// as eight hex digits in the failure reason.
        /// </summary>
        [DllImport("wintrust.dll", ExactSpelling = true, SetLastError = true)]
        private static extern uint WinVerifyTrust(IntPtr windowHandle, ref Guid actionId, ref WinTrustData trustData);

        /// <summary>
        /// Managed mirror of the native file-info structure. The API reads its fields by position,
        /// so their order and sizes must match. Only StructSize and FilePath are filled in here.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct WinTrustFileInfo {
            public uint StructSize;
            public IntPtr FilePath;
            public IntPtr FileHandle;
            public IntPtr KnownSubject;
        }

        /// <summary>
        /// Managed mirror of the native trust-data structure. The API reads its fields by position
        /// and uses StructSize to tell how many trailing fields exist, so reordering or removing
        /// fields changes what it sees.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct WinTrustData {
            public uint StructSize;
            public IntPtr PolicyCallbackData;
            public IntPtr SipClientData;
            public uint UiChoice;
            public uint RevocationChecks;
            public uint UnionChoice;
            public IntPtr FileInfoPointer;
            public uint StateAction;
            public IntPtr StateData;
            public IntPtr UrlReference;
            public uint ProviderFlags;
            public uint UiContext;
            public IntPtr SignatureSettings;
        }

        /// <summary>
        /// Checks an arbitrary file in three steps and stops at the first failure: the file exists,
        /// Authenticode verification returns 0, and the embedded signer thumbprint equals
        /// RequiredSignerThumbprint. Unlike IsRegisteredExecutableAllowed, it needs no registered
        /// record. Any exception, such as one raised while reading the certificate of an unsigned
        /// file, becomes false with the exception type name as the reason.
        /// </summary>
        public static bool IsPinnedCertumExecutable(string executablePath, out string failureReason) {
            failureReason = String.Empty;
            try {
                if (String.IsNullOrWhiteSpace(executablePath) || !File.Exists(executablePath)) {
                    failureReason = "executable is missing";
                    return false;
                }

                uint trustStatus = GetAuthenticodeTrustResult(executablePath);
                if (trustStatus != 0) {
                    failureReason = "Authenticode trust failed: 0x" + trustStatus.ToString("X8");
                    return false;
                }

                // Read only after verification returned 0, so an unsigned or failing file never
                // reaches the thumbprint comparison.
                string signer = ReadAuthenticodeSignerThumbprint(executablePath);
                if (!MatchesPinnedSigner(signer, RequiredSignerThumbprint)) {
                    failureReason = "file signer is not the pinned Certum certificate";
                    return false;
                }
                return true;
            } catch (Exception exception) {
                failureReason = "signature inspection failed: " +
                    exception.GetType().Name;
                return false;
            }
        }

        /// <summary>
        /// Validates a runtime against its registered record in stages. First, the path, file name,
        /// registered signer and registered hash format are checked without opening the file. Then
        /// existence and Authenticode verification are checked. Finally the file's actual signer
        /// and SHA-256 are measured and handed to MatchesRegisteredExecutableIdentity, which
        /// repeats the metadata check and compares them.
        /// </summary>
        internal static bool IsRegisteredExecutableAllowed(
            string executablePath,
            string registeredPath,
            string registeredSha256,
            string registeredSigner,
            string expectedFileName,
            out string failureReason) {
            failureReason = String.Empty;
            try {
                // These string checks run first, so a mismatched record fails before any file I/O
                // or WinVerifyTrust call; the reason they set is returned unchanged.
                if (!MatchesRegisteredMetadata(
                        executablePath,
                        registeredPath,
                        registeredSha256,
                        registeredSigner,
                        RequiredSignerThumbprint,
                        expectedFileName,
                        out failureReason)) {
                    return false;
                }
                if (!File.Exists(executablePath)) {
                    failureReason = "executable is missing";
                    return false;
                }

                uint trustStatus = GetAuthenticodeTrustResult(executablePath);
                if (trustStatus != 0) {
                    failureReason = "Authenticode trust failed: 0x" +
                        trustStatus.ToString("X8");
                    return false;
                }

                // Both values are only measured here; the comparison and the final failureReason
                // come from MatchesRegisteredExecutableIdentity.
                string actualSigner = ReadAuthenticodeSignerThumbprint(executablePath);
                string actualSha256 = ComputeFileSha256(executablePath);
                return MatchesRegisteredExecutableIdentity(
                    executablePath,
                    registeredPath,
                    registeredSha256,
                    registeredSigner,
                    actualSha256,
                    actualSigner,
                    RequiredSignerThumbprint,
                    expectedFileName,
                    out failureReason);
            } catch (Exception exception) {
                failureReason = "identity inspection failed: " +
                    exception.GetType().Name;
                return false;
            }
        }

        /// <summary>
        /// Pure comparison over values measured elsewhere. It applies the rules of
        /// MatchesRegisteredMetadata, then compares the actual signer with requiredSigner, then the
        /// actual hash with registeredSha256. The metadata step already requires the registered
        /// signer to equal requiredSigner, so all three normalized signers must be equal for
        /// success. Hashes match regardless of case or separators, because both are normalized
        /// before the ignore-case comparison.
        /// </summary>
        internal static bool MatchesRegisteredExecutableIdentity(
            string executablePath,
            string registeredPath,
            string registeredSha256,
            string registeredSigner,
            string actualSha256,
            string actualSigner,
            string requiredSigner,
            string expectedFileName,
            out string failureReason) {
            if (!MatchesRegisteredMetadata(
                    executablePath,
                    registeredPath,
                    registeredSha256,
                    registeredSigner,
                    requiredSigner,
                    expectedFileName,
                    out failureReason)) {
                return false;
            }

            string normalizedRequiredSigner = NormalizeHexIdentity(requiredSigner);
            string normalizedActualSigner = NormalizeHexIdentity(actualSigner);
            // If the required signer does not normalize to 40 hex digits, every file is rejected,
            // so an empty pin can never match an empty actual signer.
            if (normalizedRequiredSigner.Length != 40 ||
                    !String.Equals(
                        normalizedActualSigner,
                        normalizedRequiredSigner,
                        StringComparison.OrdinalIgnoreCase)) {
                failureReason = "file signer is not the pinned Certum certificate";
                return false;
            }

            string normalizedRegisteredHash = NormalizeHexIdentity(registeredSha256);
            string normalizedActualHash = NormalizeHexIdentity(actualSha256);
            // 64 digits is the hex form of a 32-byte SHA-256; checking the length on the
            // registered side keeps two empty strings from comparing equal.
            if (normalizedRegisteredHash.Length != 64 ||
                    !String.Equals(
                        normalizedRegisteredHash,
                        normalizedActualHash,
                        StringComparison.OrdinalIgnoreCase)) {
                failureReason = "file SHA256 differs from registered runtime";
                return false;
            }

            failureReason = String.Empty;
            return true;
        }

        /// <summary>
        /// Uses the same normalization and 40-digit rule as the signer step in
        /// MatchesRegisteredExecutableIdentity, so separators and case in either input do not
        /// matter: 'ab:cd' and 'ABCD' normalize alike.
        /// </summary>
        internal static bool MatchesPinnedSigner(
            string actualSigner,
            string requiredSigner) {
            string actual = NormalizeHexIdentity(actualSigner);
            string required = NormalizeHexIdentity(requiredSigner);
            return required.Length == 40 &&
                String.Equals(actual, required, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Reads the certificate from the file's Authenticode signature. CreateFromSignedFile
        /// throws for an unsigned file, and the public callers turn that into a failure reason.
        /// Thumbprint is the SHA-1 hex of the certificate.
        /// </summary>
        internal static string ReadAuthenticodeSignerThumbprint(string path) {
            using (X509Certificate signer = X509Certificate.CreateFromSignedFile(path))
            using (X509Certificate2 certificate = new X509Certificate2(signer)) {
                return certificate.Thumbprint ?? String.Empty;
            }
        }

        /// <summary>
        /// Keeps only hex digits and uppercases them, dropping separators, spaces and any other
        /// characters: 'ab:12 Cd' becomes 'AB12CD'. Null or whitespace yields an empty string,
        /// which then fails every length check.
        /// </summary>
        internal static string NormalizeHexIdentity(string value) {
            if (String.IsNullOrWhiteSpace(value)) {
                return String.Empty;
            }
            StringBuilder builder = new StringBuilder(value.Length);
            foreach (char character in value) {
                if ((character >= '0' && character <= '9') ||
                        (character >= 'a' && character <= 'f') ||
                        (character >= 'A' && character <= 'F')) {
                    builder.Append(Char.ToUpperInvariant(character));
                }
            }
            return builder.ToString();
        }

        /// <summary>
        /// Checks the registered record against the requested path without reading the file. All
        /// three registered fields must be present, both paths must be rooted and equal after
        /// GetFullPath ignoring case, the leaf name must equal expectedFileName, the registered
        /// signer must equal the pin, and the registered hash must have 64 hex digits. The first
        /// rule that fails sets failureReason and returns false.
        /// </summary>
        private static bool MatchesRegisteredMetadata(
            string executablePath,
            string registeredPath,
            string registeredSha256,
            string registeredSigner,
            string requiredSigner,
            string expectedFileName,
            out string failureReason) {
            failureReason = String.Empty;
            if (String.IsNullOrWhiteSpace(registeredPath) ||
                String.IsNullOrWhiteSpace(registeredSha256) ||
                String.IsNullOrWhiteSpace(registeredSigner)) {
                failureReason = "registered identity is incomplete";
                return false;
            }
            // Relative paths normalize to empty and are rejected, so a path resolved against the
            // current directory can never match.
            string actualPath = NormalizeAbsolutePath(executablePath);
            string expectedPath = NormalizeAbsolutePath(registeredPath);
            if (String.IsNullOrEmpty(actualPath) ||
                    String.IsNullOrEmpty(expectedPath) ||
                    !String.Equals(actualPath, expectedPath, StringComparison.OrdinalIgnoreCase)) {
                failureReason = "path differs from registered runtime";
                return false;
            }
            if (String.IsNullOrWhiteSpace(expectedFileName) ||
                    !String.Equals(
                        Path.GetFileName(actualPath),
                        expectedFileName,
                        StringComparison.OrdinalIgnoreCase)) {
                failureReason = "executable name differs from expected runtime";
                return false;
            }

            string normalizedRequiredSigner = NormalizeHexIdentity(requiredSigner);
            string normalizedRegisteredSigner = NormalizeHexIdentity(registeredSigner);
            if (normalizedRequiredSigner.Length != 40 ||
                    !String.Equals(
                        normalizedRegisteredSigner,
                        normalizedRequiredSigner,
                        StringComparison.OrdinalIgnoreCase)) {
                failureReason = "registered signer is not the pinned Certum certificate";
                return false;
            }

            string normalizedHash = NormalizeHexIdentity(registeredSha256);
            // Only the format is checked here; the comparison with the file's real hash happens in
            // MatchesRegisteredExecutableIdentity.
            if (normalizedHash.Length != 64) {
                failureReason = "file SHA256 differs from registered runtime";
                return false;
            }
            return true;
        }

        /// <summary>
        /// Returns empty for blank or unrooted input and for anything GetFullPath rejects, so every
        /// such case ends up as a path mismatch.
        /// </summary>
        private static string NormalizeAbsolutePath(string value) {
            if (String.IsNullOrWhiteSpace(value) || !Path.IsPathRooted(value)) {
                return String.Empty;
            }
            try {
                return Path.GetFullPath(value);
            } catch {
                return String.Empty;
            }
        }

        /// <summary>
        /// Allows other readers only while hashing, and returns 64 uppercase hex digits with
        /// BitConverter's dashes removed.
        /// </summary>
        private static string ComputeFileSha256(string path) {
            using (FileStream stream = new FileStream(
                    path,
                    FileMode.Open,
                    FileAccess.Read,
                    FileShare.Read))
            using (SHA256 sha256 = SHA256.Create()) {
                return BitConverter.ToString(sha256.ComputeHash(stream))
                    .Replace("-", String.Empty);
            }
        }

        /// <summary>
        /// Builds the two native structures in unmanaged memory, passes them to WinVerifyTrust with
        /// no window handle, and returns its status unchanged.
        /// </summary>
        private static uint GetAuthenticodeTrustResult(string path) {
            // Native UTF-16 copy of the path that the file-info structure points to; it must stay
            // allocated until WinVerifyTrust returns.
            IntPtr pathPointer = Marshal.StringToCoTaskMemUni(path);
            WinTrustFileInfo fileInfo = new WinTrustFileInfo {
                StructSize = (uint)Marshal.SizeOf(typeof(WinTrustFileInfo)),
                FilePath = pathPointer
            };
            IntPtr fileInfoPointer = Marshal.AllocCoTaskMem(
                Marshal.SizeOf(typeof(WinTrustFileInfo)));
            try {
                // The last argument is false because the buffer is freshly allocated and holds no
                // earlier structure to release.
                Marshal.StructureToPtr(fileInfo, fileInfoPointer, false);
                WinTrustData trustData = new WinTrustData {
                    StructSize = (uint)Marshal.SizeOf(typeof(WinTrustData)),
                    UiChoice = 2, // WTD_UI_NONE
                    RevocationChecks = 1, // WTD_REVOKE_WHOLECHAIN
                    UnionChoice = 1, // WTD_CHOICE_FILE
                    FileInfoPointer = fileInfoPointer,
                    StateAction = 0, // WTD_STATEACTION_IGNORE
                    ProviderFlags = 0x00000080 // WTD_REVOCATION_CHECK_CHAIN_EXCLUDE_ROOT
                };
                // Copied into a local because a readonly static field cannot be passed by ref.
                Guid actionId = WinTrustActionGenericVerifyV2;
                return WinVerifyTrust(IntPtr.Zero, ref actionId, ref trustData);
            } finally {
                // Freed in finally, so both buffers are released whether the call returns or
                // throws.
                Marshal.FreeCoTaskMem(fileInfoPointer);
                Marshal.FreeCoTaskMem(pathPointer);
            }
        }
    }
}
