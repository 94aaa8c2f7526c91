/*
 * Checks an executable's Authenticode signature before launch. IsPinnedCertumExecutable checks
 * that the file exists, that WinVerifyTrust accepts it, and that the signing certificate's
 * thumbprint equals RequiredSignerThumbprint. IsRegisteredExecutableAllowed first checks stored
 * registration data (rooted path, file name, signer and SHA-256 length) without opening the file.
 * It then runs the same trust check and compares the file's real signer and hash with the
 * registration. Thumbprints and hashes are compared after NormalizeHexIdentity, and both entry
 * points turn any exception into false with a short failure reason.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace AlvoMex.Security
{
    /// <summary>
    /// Executables must have a valid Authenticode signature from the pinned
    /// signer before launch.
    /// </summary>
    internal static class TrustedExecutableLaunchGate
    {
        /// <summary>
        /// After NormalizeHexIdentity this must give exactly 40 hex digits, or every signer
        /// comparison fails.
        /// </summary>
        internal const string RequiredSignerThumbprint =
            "EE8779BD6C53477356B034B841BE4C6AB5B69511";

        private static readonly Guid WinTrustActionGenericVerifyV2 =
            new Guid("00AAC56B-CD44-11D0-8CC2-00C04FC295EE");

        /// <summary>
        /// A return of zero means the signature and chain were accepted; any other value is treated
        /// as failure and reported as eight hex digits.
        /// </summary>
        [DllImport("wintrust.dll", EntryPoint = "WinVerifyTrust", SetLastError = true, ExactSpelling = true)]
        private static extern uint WinVerifyTrust(
            IntPtr windowHandle,
            ref Guid actionId,
            ref WinTrustData trustData);

        /// <summary>
        /// On success failureReason is empty; on failure it names the first check that failed.
        /// </summary>
        public static bool IsPinnedCertumExecutable(string executablePath, out string failureReason)
        {
            failureReason = string.Empty;
            try
            {
                // Checked first so that a blank or absent path gives a readable reason instead of
                // a trust error.
                if (string.IsNullOrWhiteSpace(executablePath) || !File.Exists(executablePath))
                {
                    failureReason = "executable is missing";
                    return false;
                }

                var trustResult = GetAuthenticodeTrustResult(executablePath);
                if (trustResult != 0)
                {
                    failureReason = "Authenticode trust failed: 0x" + trustResult.ToString("X8");
                    return false;
                }

                // The thumbprint is read only after trust succeeds; if reading it throws, the
                // catch below reports the exception type.
                if (!MatchesPinnedSigner(ReadAuthenticodeSignerThumbprint(executablePath), RequiredSignerThumbprint))
                {
                    failureReason = "file signer is not the pinned Certum certificate";
                    return false;
                }

                return true;
            }
            catch (Exception exception)
            {
                failureReason = "signature inspection failed: " + exception.GetType().Name;
                return false;
            }
        }

        internal static bool IsRegisteredExecutableAllowed(
            string executablePath,
            string registeredPath,
            string registeredSha256,
            string registeredSigner,
            string expectedFileName,
            out string failureReason)
        {
            failureReason = string.Empty;
            try
            {
                // Registration data is validated before the file system is touched, so an
                // incomplete registration is reported even when the file is absent.
                if (!MatchesRegisteredMetadata(
                    executablePath,
                    registeredPath,
                    registeredSha256,
                    registeredSigner,
                    RequiredSignerThumbprint,
                    expectedFileName,
                    out failureReason))
                {
                    return false;
                }
                if (!File.Exists(executablePath))
                {
                    failureReason = "executable is missing";
                    return false;
                }

                var trustResult = GetAuthenticodeTrustResult(executablePath);
                if (trustResult != 0)
                {
                    failureReason = "Authenticode trust failed: 0x" + trustResult.ToString("X8");
                    return false;
                }

                // Signer and hash are read only after trust succeeds.
                // MatchesRegisteredExecutableIdentity then repeats the metadata check and compares
                // these actual values.
                var actualSigner = ReadAuthenticodeSignerThumbprint(executablePath);
                var actualSha256 = ComputeFileSha256(executablePath);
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
            }
            catch (Exception exception)
            {
                failureReason = "identity inspection failed: " + exception.GetType().Name;
                return false;
            }
        }

        /// <summary>
        /// Pure comparison with no file access, so it can be called with values read elsewhere. It
        /// returns true only when the metadata passes, the actual signer equals the pinned one, and
        /// the actual hash equals the registered 64-digit hash.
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
            out string failureReason)
        {
            if (!MatchesRegisteredMetadata(
                executablePath,
                registeredPath,
                registeredSha256,
                registeredSigner,
                requiredSigner,
                expectedFileName,
                out failureReason))
            {
                return false;
            }

            var expectedSigner = NormalizeHexIdentity(requiredSigner);
            var actualSignerIdentity = NormalizeHexIdentity(actualSigner);
            // Example: a thumbprint written in lowercase with colons or spaces normalizes to the
            // same uppercase digits and passes.
            if (expectedSigner.Length != 40
                || !string.Equals(actualSignerIdentity, expectedSigner, StringComparison.OrdinalIgnoreCase))
            {
                failureReason = "file signer is not the pinned Certum certificate";
                return false;
            }

            var expectedSha256 = NormalizeHexIdentity(registeredSha256);
            var actual = NormalizeHexIdentity(actualSha256);
            // ComputeFileSha256 yields 64 uppercase hex digits; the registered value may use any
            // case or separators.
            if (expectedSha256.Length != 64
                || !string.Equals(expectedSha256, actual, StringComparison.OrdinalIgnoreCase))
            {
                failureReason = "file SHA256 differs from registered runtime";
                return false;
            }

            failureReason = string.Empty;
            return true;
        }

        internal static bool MatchesPinnedSigner(string actualSigner, string requiredSigner)
        {
            var expectedSigner = NormalizeHexIdentity(requiredSigner);
            var actual = NormalizeHexIdentity(actualSigner);
            return expectedSigner.Length == 40
                && string.Equals(actual, expectedSigner, StringComparison.OrdinalIgnoreCase);
        }

        internal static string ReadAuthenticodeSignerThumbprint(string path)
        {
            // The certificate comes from the file's Authenticode signature. The X509Certificate2
            // wrapper provides the SHA-1 Thumbprint, and both objects are disposed.
            using (var authenticodeCertificate = X509Certificate.CreateFromSignedFile(path))
            using (var certificate = new X509Certificate2(authenticodeCertificate))
                return certificate.Thumbprint ?? string.Empty;
        }

        /// <summary>
        /// Keeps only 0-9, a-f and A-F, uppercased, and drops every other character; null or
        /// whitespace gives an empty string. Example: "ab:CD-12" becomes "ABCD12", and letters
        /// beyond f, such as g, are dropped too.
        /// </summary>
        internal static string NormalizeHexIdentity(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return string.Empty;
            var builder = new StringBuilder(value.Length);
            foreach (var character in value)
            {
                if ((character >= '0' && character <= '9')
                    || (character >= 'a' && character <= 'f')
                    || (character >= 'A' && character <= 'F'))
                    builder.Append(char.ToUpperInvariant(character));
            }
            return builder.ToString();
        }

        /// <summary>
        /// Checks in this order and stops at the first failure: all three registered fields
        /// present; both paths rooted and equal, ignoring case, after full-path resolution; file
        /// name equal to expectedFileName; registered signer equal to the pinned signer; registered
        /// hash of 64 hex digits.
        /// </summary>
        private static bool MatchesRegisteredMetadata(
            string executablePath,
            string registeredPath,
            string registeredSha256,
            string registeredSigner,
            string requiredSigner,
            string expectedFileName,
            out string failureReason)
        {
            failureReason = string.Empty;
            if (string.IsNullOrWhiteSpace(registeredPath)
                || string.IsNullOrWhiteSpace(registeredSha256)
                || string.IsNullOrWhiteSpace(registeredSigner))
            {
                failureReason = "registered identity is incomplete";
                return false;
            }

            // Example: C:\Tools\..\App\run.exe and c:\app\RUN.EXE resolve to equal paths, while a
            // relative path resolves to empty and fails.
            var actualPath = NormalizeAbsolutePath(executablePath);
            var expectedPath = NormalizeAbsolutePath(registeredPath);
            if (string.IsNullOrEmpty(actualPath)
                || string.IsNullOrEmpty(expectedPath)
                || !string.Equals(actualPath, expectedPath, StringComparison.OrdinalIgnoreCase))
            {
                failureReason = "path differs from registered runtime";
                return false;
            }
            if (string.IsNullOrWhiteSpace(expectedFileName)
                || !string.Equals(
                    Path.GetFileName(actualPath),
                    expectedFileName,
                    StringComparison.OrdinalIgnoreCase))
            {
                failureReason = "executable name differs from expected runtime";
                return false;
            }

            var expectedSigner = NormalizeHexIdentity(requiredSigner);
            var registeredSignerIdentity = NormalizeHexIdentity(registeredSigner);
            if (expectedSigner.Length != 40
                || !string.Equals(registeredSignerIdentity, expectedSigner, StringComparison.OrdinalIgnoreCase))
            {
                failureReason = "registered signer is not the pinned Certum certificate";
                return false;
            }

            var expectedSha256 = NormalizeHexIdentity(registeredSha256);
            // Only the length is checked here; the comparison with the file's actual hash happens
            // in MatchesRegisteredExecutableIdentity.
            if (expectedSha256.Length != 64)
            {
                failureReason = "file SHA256 differs from registered runtime";
                return false;
            }

            return true;
        }

        private static string NormalizeAbsolutePath(string value)
        {
            // Relative paths are rejected rather than resolved against the current directory.
            // GetFullPath collapses . and .. segments, and any exception it throws gives an empty
            // string.
            if (string.IsNullOrWhiteSpace(value) || !Path.IsPathRooted(value))
                return string.Empty;
            try
            {
                return Path.GetFullPath(value);
            }
            catch
            {
                return string.Empty;
            }
        }

        internal static string ComputeFileSha256(string path)
        {
            // FileShare.Read lets other readers open the file while it is hashed but keeps writers
            // out.
            using (var stream = new FileStream(
                path,
                FileMode.Open,
                FileAccess.Read,
                FileShare.Read))
            using (var sha256 = SHA256.Create())
            {
                // BitConverter output is dash-separated byte pairs, so removing the dashes leaves
                // 64 uppercase hex digits.
                return BitConverter.ToString(sha256.ComputeHash(stream)).Replace("-", string.Empty);
            }
        }

        private static uint GetAuthenticodeTrustResult(string path)
        {
            // The unmanaged copy of the path must stay alive until WinVerifyTrust returns; the
            // finally block frees it together with the file info buffer.
            var filePathPointer = Marshal.StringToCoTaskMemUni(path);
            var fileInfo = new WinTrustFileInfo
            {
                StructSize = (uint)Marshal.SizeOf(typeof(WinTrustFileInfo)),
                FilePath = filePathPointer
            };

            // WinTrustData refers to the file info only by pointer, so the struct is copied into
            // unmanaged memory first.
            var fileInfoPointer = Marshal.AllocCoTaskMem(
                Marshal.SizeOf(typeof(WinTrustFileInfo)));
            try
            {
                // The buffer is freshly allocated, so there is no old content to release.
                Marshal.StructureToPtr(fileInfo, fileInfoPointer, false);

                // These select no UI, revocation checks over the whole chain except the root,
                // file-based verification, and no retained state, so no closing call is needed
                // afterwards.
                const uint uiChoiceNone = 2;
                const uint wholeChain = 1;
                const uint fileTrustUnionChoice = 1;
                const uint stateActionIgnore = 0;
                const uint revocationCheckChainExcludeRoot = 0x00000080;

                var trustData = new WinTrustData
                {
                    StructSize = (uint)Marshal.SizeOf(typeof(WinTrustData)),
                    UiChoice = uiChoiceNone,
                    RevocationChecks = wholeChain,
                    UnionChoice = fileTrustUnionChoice,
                    FileInfoPointer = fileInfoPointer,
                    StateAction = stateActionIgnore,
                    ProviderFlags = revocationCheckChainExcludeRoot
                };

                // A static readonly field cannot be passed by ref, so the GUID is copied to a
                // local first.
                var actionId = WinTrustActionGenericVerifyV2;
                // WINTRUST_ACTION_GENERIC_VERIFY_V2 is documented for UI-free
                // verification. Passing any owner window could display
                // wintrust.dll's nonautomatable certificate dialog.
                return WinVerifyTrust(IntPtr.Zero, ref actionId, ref trustData);
            }
            finally
            {
                Marshal.FreeCoTaskMem(fileInfoPointer);
                Marshal.FreeCoTaskMem(filePathPointer);
            }
        }

        // Kept fixed-layout so WINTRUST_ACTION_GENERIC_VERIFY_V2 does not
        // marshal LayoutKind.Auto as runtime-defined memory.
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct WinTrustData
        {
            /// <summary>
            /// Field order and types mirror the native structure, and StructSize tells
            /// WinVerifyTrust how large the passed structure is. Fields not set in
            /// GetAuthenticodeTrustResult stay zero.
            /// </summary>
            public uint StructSize;
            public IntPtr PolicyCallbackData;
            public IntPtr SipClientData;
            public uint UiChoice;
            public uint RevocationChecks;
            public uint UnionChoice;
            /// <summary>
            /// Holds the WinTrustFileInfo pointer because UnionChoice selects the file member of
            /// the native union.
            /// </summary>
            public IntPtr FileInfoPointer;
            public uint StateAction;
            public IntPtr StateData;
            public IntPtr UrlReference;
            public uint ProviderFlags;
            public uint UiContext;
            public IntPtr SignatureSettings;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct WinTrustFileInfo
        {
            public uint StructSize;
            public IntPtr FilePath;
            /// <summary>
            /// Left zero, so verification opens the file through FilePath.
            /// </summary>
            public IntPtr FileHandle;
            public IntPtr KnownSubject;
        }
    }
}
