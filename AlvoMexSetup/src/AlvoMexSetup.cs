/*
 * Installs or removes the per-user AlvoMex files and registry entries. Main first offers its path
 * and arguments to the local-staging relaunch and returns that exit code when it reports one.
 * Otherwise it resolves the root under local application data and holds an installation
 * transaction around Install or Uninstall. Install extracts the embedded zip into a staging
 * directory, copies it into each installed directory, and only then records the shell path, hash
 * and signer in the registry. Uninstall releases the transaction to a worker thread that takes it
 * again and deletes what Install created.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using AlvoMex.Security;
using System.Threading;
using Microsoft.Win32;

/// <summary>
/// AlvoMexSetup.exe: runs itself again from local staging, then, inside the per-user transaction,
/// installs the shell and the add-in under %LOCALAPPDATA%\AlvoMex, or removes them with --uninstall.
/// </summary>
internal static class AlvoMexSetup {
    /// <summary>
    /// Compared ordinally and only as the first argument, so "--UNINSTALL" or the switch in a later
    /// position falls through to Install.
    /// </summary>
    private const string UninstallSwitch = "--uninstall";
    private const string PayloadResourceName = "payload.zip";
    private const string RuntimeRegistryPath = @"Software\AlvoMex\Runtime";
    private const string AddInRegistryPath =
        @"Software\Microsoft\Office\PowerPoint\Addins\AlvoMex.PptAddIn";
    private const string ShellDirectoryName = "App";
    private const string ShellExecutableName = "SyvaRix.exe";
    // The add-in lives in <root>\PptAddIn, beside <root>\App where ShellProcessLauncher looks for
    // the shell; both come from the one assembly that holds the shell and the add-in.
    private static readonly string[] InstalledDirectoryNames = new[] { ShellDirectoryName, "PptAddIn" };

    [STAThread]
    internal static int Main(string[] args) {
        try {
            string[] effectiveArguments;
            int stagedExitCode;
            // When this reports true, the relaunched run's exit code is returned at once, before
            // the root is resolved or the transaction taken; when false, effectiveArguments holds
            // the arguments this process continues with.
            if (AlvoMexInstallerLocalStaging.TryRelaunchFromLocalStaging(
                    typeof(AlvoMexSetup).Assembly.Location,
                    args,
                    out effectiveArguments,
                    out stagedExitCode)) {
                return stagedExitCode;
            }
            string root = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "AlvoMex");
            // Install and Uninstall both run while the transaction is held, and it is disposed
            // before 0 is returned and also when either of them throws.
            using (AlvoMexInstallationTransaction transaction =
                    AlvoMexInstallationTransaction.Acquire(
                        AlvoMexInstallationTransaction.DefaultWaitTimeout)) {
                if (effectiveArguments.Length > 0 &&
                    String.Equals(effectiveArguments[0], UninstallSwitch, StringComparison.Ordinal)) {
                    Uninstall(transaction, root);
                } else {
                    Install(root);
                }
            }
            return 0;
        } catch (Exception exception) {
            Console.Error.WriteLine(exception.Message);
            return 1;
        }
    }

    private static void Install(string root) {
        // The staging directory is deleted in the finally block whether extraction and copying
        // succeed or throw.
        string payloadDirectory = AlvoMexInstallerLocalStaging.CreateLocalPayloadDirectory();
        try {
            using (Stream stream = typeof(AlvoMexSetup).Assembly
                    .GetManifestResourceStream(PayloadResourceName))
            using (ZipArchive archive = new ZipArchive(stream, ZipArchiveMode.Read)) {
                archive.ExtractToDirectory(payloadDirectory);
            }
            // Each installed directory receives the whole extracted payload, so App and PptAddIn
            // end up with the same files.
            foreach (string name in InstalledDirectoryNames) {
                CopyTree(payloadDirectory, Path.Combine(root, name));
            }
        } finally {
            AlvoMexInstallerLocalStaging.TryDeleteOwnedPayloadDirectory(payloadDirectory);
        }
        // Registry values are written only after the copy succeeds. The hash and signer are read
        // from the installed shell, not the staged copy, so they describe the file the recorded
        // path points to.
        string shell = Path.Combine(root, ShellDirectoryName, ShellExecutableName);
        using (RegistryKey key = Registry.CurrentUser.CreateSubKey(RuntimeRegistryPath)) {
            key.SetValue("ShellExecutablePath", shell);
            key.SetValue("ShellExecutableSha256", TrustedExecutableLaunchGate.ComputeFileSha256(shell));
            key.SetValue("ShellSignerThumbprint", ReadSignerThumbprint(shell));
        }
        using (RegistryKey key = Registry.CurrentUser.CreateSubKey(AddInRegistryPath)) {
            key.SetValue("FriendlyName", "演示云帆 PPT 插件");
            // 3: load at startup.
            key.SetValue("LoadBehavior", 3, RegistryValueKind.DWord);
            key.SetValue("ShellExecutablePath", shell);
        }
    }

    private static void Uninstall(
        AlvoMexInstallationTransaction transaction,
        string root) {
        // The worker writes this and it is read only after Join, which orders the two accesses.
        // Rethrowing on this thread lets Main report the error, where an exception escaping the
        // worker would end the process.
        Exception cleanupError = null;
        // The gate stays reserved until the cleanup has run, so no ordinary Acquire can take the
        // transaction between this release and the cleanup's handoff.
        using (transaction.ReserveCleanupHandoff(
                AlvoMexInstallationTransaction.DefaultWaitTimeout)) {
            transaction.ReleaseForCleanupHandoff();
            // The cleanup takes the transaction on its own thread, without the gate, as the
            // cleanup process does.
            Thread cleanup = new Thread(delegate() {
                try {
                    using (AlvoMexInstallationTransaction.AcquireCleanupHandoff(
                            AlvoMexInstallationTransaction.DefaultWaitTimeout)) {
                        RemoveInstallation(root);
                    }
                } catch (Exception exception) {
                    cleanupError = exception;
                }
            });
            cleanup.Start();
            // Join keeps the reservation open until the worker has finished and disposed its
            // handoff transaction.
            cleanup.Join();
        }
        if (cleanupError != null) {
            throw cleanupError;
        }
    }

    /// <summary>
    /// Only the installed directories are deleted, then the root only if nothing else is left in
    /// it, so other files under the root survive. DeleteSubKeyTree with false does not throw for a
    /// missing key, so removing an absent or partly removed installation still succeeds.
    /// </summary>
    private static void RemoveInstallation(string root) {
        foreach (string name in InstalledDirectoryNames) {
            string directory = Path.Combine(root, name);
            if (Directory.Exists(directory)) {
                Directory.Delete(directory, true);
            }
        }
        if (Directory.Exists(root) && Directory.GetFileSystemEntries(root).Length == 0) {
            Directory.Delete(root);
        }
        Registry.CurrentUser.DeleteSubKeyTree(RuntimeRegistryPath, false);
        Registry.CurrentUser.DeleteSubKeyTree(AddInRegistryPath, false);
    }

    private static void CopyTree(string source, string destination) {
        foreach (string file in Directory.GetFiles(source, "*", SearchOption.AllDirectories)) {
            // The source prefix and one separator are stripped: with source C:\s and file
            // C:\s\bin\a.dll the target is destination\bin\a.dll. Existing files are overwritten,
            // and destination files missing from the payload are left in place.
            string target = Path.Combine(destination, file.Substring(source.Length + 1));
            Directory.CreateDirectory(Path.GetDirectoryName(target));
            File.Copy(file, target, true);
        }
    }

    // The signer as the launch gate reads it; an unsigned file has none, and the value stays empty.
    private static string ReadSignerThumbprint(string path) {
        try {
            return TrustedExecutableLaunchGate.ReadAuthenticodeSignerThumbprint(path);
        } catch (CryptographicException) {
            return String.Empty;
        }
    }
}
