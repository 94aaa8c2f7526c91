/*
 * Lets add-in code run the executable launch checks without calling AlvoMex.Security directly:
 * each method hands its arguments, in the same order, to the same-named method there and returns
 * that result, with failureReason coming back through the out parameter as set there. The class
 * holds no state besides the pinned thumbprint constant, so behaviour changes belong in the
 * security assembly, while a signature change there needs a matching edit here.
 */
namespace AlvoMex.PptAddIn.Core
{
    /// <summary>
    /// Add-in-side facade that forwards every call unchanged to
    /// AlvoMex.Security.TrustedExecutableLaunchGate, so both assemblies apply one
    /// verification rule set.
    /// </summary>
    internal static class TrustedExecutableLaunchGate
    {
        /// <summary>
        /// Pinned signer thumbprint, 40 upper-case hex characters; callers can pass it as
        /// requiredSigner to the methods below.
        /// </summary>
        internal const string RequiredSignerThumbprint = "EE8779BD6C53477356B034B841BE4C6AB5B69511";

        /// <summary>
        /// Both the result and failureReason come entirely from the security assembly.
        /// </summary>
        public static bool IsPinnedCertumExecutable(string executablePath, out string failureReason)
        {
            return AlvoMex.Security.TrustedExecutableLaunchGate.IsPinnedCertumExecutable(executablePath, out failureReason);
        }

        internal static bool MatchesPinnedSigner(string actualSigner, string requiredSigner)
        {
            return AlvoMex.Security.TrustedExecutableLaunchGate.MatchesPinnedSigner(actualSigner, requiredSigner);
        }

        internal static string ReadAuthenticodeSignerThumbprint(string path)
        {
            return AlvoMex.Security.TrustedExecutableLaunchGate.ReadAuthenticodeSignerThumbprint(path);
        }

        internal static string NormalizeHexIdentity(string value)
        {
            return AlvoMex.Security.TrustedExecutableLaunchGate.NormalizeHexIdentity(value);
        }

        /// <summary>
        /// Checks a path against the registered path, SHA-256, signer and expected file name, all
        /// forwarded exactly as given.
        /// </summary>
        internal static bool IsRegisteredExecutableAllowed(
            string executablePath,
            string registeredPath,
            string registeredSha256,
            string registeredSigner,
            string expectedFileName,
            out string failureReason)
        {
            return AlvoMex.Security.TrustedExecutableLaunchGate.IsRegisteredExecutableAllowed(
                executablePath,
                registeredPath,
                registeredSha256,
                registeredSigner,
                expectedFileName,
                out failureReason);
        }

        /// <summary>
        /// Variant that takes the actual hash and signer plus requiredSigner as arguments; all nine
        /// are passed through in declaration order.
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
            return AlvoMex.Security.TrustedExecutableLaunchGate.MatchesRegisteredExecutableIdentity(
                executablePath,
                registeredPath,
                registeredSha256,
                registeredSigner,
                actualSha256,
                actualSigner,
                requiredSigner,
                expectedFileName,
                out failureReason);
        }

    }
}
