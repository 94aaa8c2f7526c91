/*
 * Runs the installer from a verified copy on a local fixed disk instead of from wherever it was
 * launched. The bootstrap process copies its own executable into a fresh stage folder under a
 * staging base in the local temp area. It writes a lease holding a random token, the copy's
 * SHA-256 and the original path, starts the copy with an internal switch and the token, waits, and
 * deletes the folder. The staged child validates the folder, token and hash, then stores the stage
 * folder, original path and an open lease handle in static fields. CreateLocalPayloadDirectory and
 * GetOriginalExecutablePath depend on that state, so TryRelaunchFromLocalStaging must run first in
 * the child.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

internal static class AlvoMexInstallerLocalStaging {
    /// <summary>
    /// Marks the staged child; it must be the very first argument and must be followed by the
    /// token.
    /// </summary>
    private const string InternalStageSwitch = "--bralefen-local-staged-v1";
    private const string StageDirectoryPrefix = "stage-";
    private const string PayloadDirectoryPrefix = "payload-";
    private const string StagedExecutableName = "AlvoMexSetup.exe";
    private const string StageLeaseFileName = ".stage-lease-v1";
    /// <summary>
    /// A stage whose lease, or whose folder when no lease exists, was last written at least this
    /// long ago can be deleted by TryCleanupAbandonedStages.
    /// </summary>
    private static readonly TimeSpan AbandonedStageAge = TimeSpan.FromDays(1);
    /// <summary>
    /// Matches folder names built from Guid.ToString("N"), which yields 32 lowercase hex digits;
    /// uppercase names or other lengths count as not owned.
    /// </summary>
    private static readonly Regex StageLeafPattern = new Regex(
        "^stage-[0-9a-f]{32}$",
        RegexOptions.CultureInvariant
    );
    private static readonly Regex PayloadLeafPattern = new Regex(
        "^payload-[0-9a-f]{32}$",
        RegexOptions.CultureInvariant
    );
    /// <summary>
    /// Matches both CreateRandomToken output and the SHA-256 digests, which are all 64 uppercase
    /// hex digits, so one pattern checks both the token and the lease's digest line.
    /// </summary>
    private static readonly Regex TokenPattern = new Regex(
        "^[0-9A-F]{64}$",
        RegexOptions.CultureInvariant
    );

    /// <summary>
    /// Set only by ValidateStagedChild in the staged child. It stays empty in the bootstrap, where
    /// CreateLocalPayloadDirectory therefore throws.
    /// </summary>
    private static string verifiedStageDirectory;
    private static string originalExecutablePath;
    /// <summary>
    /// Read handle on the lease, kept for the life of the child. While it is open, the exclusive
    /// open in TryCleanupAbandonedStages fails, so other runs leave this stage alone. Nothing in
    /// this class closes it.
    /// </summary>
    private static FileStream verifiedStageLease;

    // Returns true only for the original bootstrap. The caller must return
    // stagedExitCode immediately when true.
    internal static bool TryRelaunchFromLocalStaging(
        string executablePath,
        string[] arguments,
        out string[] effectiveArguments,
        out int stagedExitCode) {
        if (String.IsNullOrWhiteSpace(executablePath)) {
            throw new InvalidOperationException("无法确定安装器来源路径。");
        }
        // A null argument array is treated as empty. In the bootstrap, the original arguments are
        // forwarded unchanged after the switch and token.
        arguments = arguments ?? new string[0];
        effectiveArguments = arguments;
        stagedExitCode = 1;

        // Child path, selected only by an exact, case-sensitive first argument. The switch and
        // token are stripped from effectiveArguments, so [switch, token, "/quiet"] becomes
        // ["/quiet"].
        if (arguments.Length > 0 && String.Equals(
                arguments[0],
                InternalStageSwitch,
                StringComparison.Ordinal)) {
            if (arguments.Length < 2) {
                throw new InvalidDataException("安装器本机暂存凭据缺失。");
            }
            ValidateStagedChild(executablePath, arguments[1]);
            effectiveArguments = SliceArguments(arguments, 2);
            return false;
        }

        // Bootstrap path: abandoned stages are swept before a new one is created, so folders left
        // by earlier crashed runs do not accumulate.
        string stagingBase = GetOrCreateLocalStagingBase();
        TryCleanupAbandonedStages(stagingBase);
        string stageDirectory = Path.Combine(
            stagingBase,
            StageDirectoryPrefix + Guid.NewGuid().ToString("N"));
        string stagedExecutablePath = Path.Combine(stageDirectory, StagedExecutableName);
        string leasePath = Path.Combine(stageDirectory, StageLeaseFileName);
        string token = CreateRandomToken();
        FileStream lease = null;
        try {
            Directory.CreateDirectory(stageDirectory);
            // requireEmpty is true because a brand-new directory that already has content was not
            // created by this run.
            ValidateOwnedStageDirectory(stagingBase, stageDirectory, true);
            // Returns the verified digest of the copy, which goes into the lease for the child to
            // recheck.
            string digest = CopyDefaultStreamAndVerify(
                executablePath,
                stagedExecutablePath);
            // CreateNew fails if a lease already exists; WriteThrough and Flush(true) push the
            // content to disk before the child can read it.
            lease = new FileStream(
                leasePath,
                FileMode.CreateNew,
                FileAccess.ReadWrite,
                FileShare.Read,
                4096,
                FileOptions.WriteThrough);
            // Lease layout, one value per line: the token, the copy's digest, and the Base64 of
            // the UTF-8 original full path. Base64 guarantees the third line contains no line
            // break, so ReadLeaseLines splits the lease into exactly three parts.
            byte[] bytes = Encoding.UTF8.GetBytes(
                token + "\n" +
                digest + "\n" +
                Convert.ToBase64String(Encoding.UTF8.GetBytes(
                    Path.GetFullPath(executablePath))) + "\n"
            );
            lease.Write(bytes, 0, bytes.Length);
            lease.Flush(true);
            // Reopen the lease read-only and hold it while the child runs, so
            // cleanup cannot open it exclusively and remove the directory.
            lease.Dispose();
            lease = new FileStream(
                leasePath,
                FileMode.Open,
                FileAccess.Read,
                FileShare.Read
            );
            // UseShellExecute false starts the staged copy directly with the quoted argument
            // string, using the stage folder as working directory.
            using (Process child = new Process()) {
                child.StartInfo = new ProcessStartInfo {
                    FileName = stagedExecutablePath,
                    Arguments = BuildChildArguments(token, arguments),
                    WorkingDirectory = stageDirectory,
                    UseShellExecute = false
                };
                if (!child.Start()) {
                    throw new InvalidOperationException("无法从本机暂存目录启动安装器。");
                }
                // Blocks until the child exits, so the stage folder and lease stay in place for
                // its whole run; the child's exit code becomes stagedExitCode.
                child.WaitForExit();
                stagedExitCode = child.ExitCode;
            }
            return true;
        } finally {
            // Runs on success and on any exception. The lease handle is closed first so that this
            // process's own handle does not block TryDeleteOwnedStageDirectory, which swallows any
            // delete failure.
            if (lease != null) {
                lease.Dispose();
            }
            TryDeleteOwnedStageDirectory(stagingBase, stageDirectory);
        }
    }

    /// <summary>
    /// Creates a payload folder directly inside the verified stage, so its files go away when the
    /// stage is deleted. Throws unless ValidateStagedChild has succeeded in this process.
    /// </summary>
    internal static string CreateLocalPayloadDirectory() {
        string stageDirectory = verifiedStageDirectory;
        if (String.IsNullOrEmpty(stageDirectory)) {
            throw new InvalidOperationException(
                "安装器尚未通过本机暂存验证，拒绝解包载荷。");
        }
        string payloadDirectory = Path.Combine(
            stageDirectory,
            PayloadDirectoryPrefix + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(payloadDirectory);
        ValidateOwnedPayloadDirectory(
            stageDirectory,
            payloadDirectory,
            true);
        return payloadDirectory;
    }

    /// <summary>
    /// Best effort: does nothing when there is no verified stage or no path, and deletes only a
    /// folder that ValidateOwnedPayloadDirectory accepts as a direct, reparse-free child of the
    /// stage.
    /// </summary>
    internal static void TryDeleteOwnedPayloadDirectory(
        string payloadDirectory) {
        try {
            string stageDirectory = verifiedStageDirectory;
            if (String.IsNullOrEmpty(stageDirectory) ||
                String.IsNullOrEmpty(payloadDirectory)) {
                return;
            }
            ValidateOwnedPayloadDirectory(
                stageDirectory,
                payloadDirectory,
                false);
            DeleteTreeWithoutReparsePoints(payloadDirectory);
        } catch {
            // The verified stage parent sweep remains authoritative.
        }
    }

    /// <summary>
    /// In the staged child this is the path recorded in the lease; otherwise it falls back to the
    /// running process's own executable.
    /// </summary>
    internal static string GetOriginalExecutablePath() {
        if (!String.IsNullOrEmpty(originalExecutablePath)) {
            return originalExecutablePath;
        }
        return Path.GetFullPath(Process.GetCurrentProcess()
            .MainModule.FileName);
    }

    /// <summary>
    /// Throws unless path names an existing file on a local, non-network drive, the file itself is
    /// not a reparse point, and no existing ancestor directory is one. description prefixes each
    /// error message.
    /// </summary>
    internal static void EnsureLocalManagedLoadPath(
        string path,
        string description) {
        if (String.IsNullOrWhiteSpace(path)) {
            throw new InvalidOperationException(description + "路径为空。");
        }
        string full = Path.GetFullPath(path);
        if (!File.Exists(full)) {
            throw new FileNotFoundException(description + "不存在。", full);
        }
        if (!IsLocalNonNetworkPath(full)) {
            throw new InvalidOperationException(
                description + "必须位于本机文件系统，不能从 UNC 或网络驱动器加载。");
        }
        if (HasReparsePoint(full)) {
            throw new IOException(description + "不能是符号链接或重解析点。");
        }
        EnsureExistingPathHasNoReparsePoints(
            Path.GetDirectoryName(full));
    }

    /// <summary>
    /// Runs in the staged child before any installer work, and each check throws on failure. It
    /// checks the token format, and that the executable's folder is an owned stage under the
    /// current staging base. It then checks the file name, and that the lease is a plain file with
    /// exactly three lines, whose first equals the token and whose second is a 64-digit digest.
    /// Finally it checks for a local load path and that a fresh hash of the running file equals
    /// that digest. The static fields are set only after all of these pass.
    /// </summary>
    private static void ValidateStagedChild(
        string executablePath,
        string token) {
        if (String.IsNullOrEmpty(token) || !TokenPattern.IsMatch(token)) {
            throw new InvalidDataException("安装器本机暂存凭据无效。");
        }
        string stagingBase = GetOrCreateLocalStagingBase();
        string fullExecutablePath = Path.GetFullPath(executablePath);
        // The executable must sit directly in the stage folder; any other location fails the
        // parent or leaf-name check.
        string stageDirectory = Path.GetDirectoryName(fullExecutablePath);
        ValidateOwnedStageDirectory(
            stagingBase,
            stageDirectory,
            false);
        if (!String.Equals(
                Path.GetFileName(fullExecutablePath),
                StagedExecutableName,
                StringComparison.OrdinalIgnoreCase)) {
            throw new InvalidDataException("安装器本机暂存文件名无效。");
        }
        string leasePath = Path.Combine(stageDirectory, StageLeaseFileName);
        if (!File.Exists(leasePath) || HasReparsePoint(leasePath)) {
            throw new InvalidDataException("安装器本机暂存租约缺失或不安全。");
        }
        string[] leaseLines = ReadLeaseLines(leasePath);
        if (leaseLines.Length != 3 ||
            !String.Equals(leaseLines[0], token, StringComparison.Ordinal) ||
            !TokenPattern.IsMatch(leaseLines[1])) {
            throw new InvalidDataException("安装器本机暂存租约校验失败。");
        }
        EnsureLocalManagedLoadPath(
            fullExecutablePath,
            "本机暂存安装器");
        // Recomputes the running file's hash, so a copy that changed after the bootstrap wrote the
        // lease is rejected.
        string actualDigest = ComputeSha256(fullExecutablePath);
        if (!String.Equals(actualDigest, leaseLines[1], StringComparison.Ordinal)) {
            throw new InvalidDataException("本机暂存安装器完整性校验失败。");
        }
        string originalPath;
        // Decoding errors and paths that GetFullPath rejects both surface as InvalidDataException
        // with the original exception attached.
        try {
            originalPath = Encoding.UTF8.GetString(
                Convert.FromBase64String(leaseLines[2]));
            originalPath = Path.GetFullPath(originalPath);
        } catch (Exception exception) {
            throw new InvalidDataException("安装器来源路径记录无效。", exception);
        }
        FileStream leaseAccess = null;
        try {
            // FileShare.Read lets this handle coexist with the bootstrap's read handle. Once the
            // stream is stored in the static field, the local is cleared, so the finally block
            // disposes it only if something fails before ownership moves.
            leaseAccess = new FileStream(
                leasePath,
                FileMode.Open,
                FileAccess.Read,
                FileShare.Read);
            verifiedStageDirectory = stageDirectory;
            originalExecutablePath = originalPath;
            verifiedStageLease = leaseAccess;
            leaseAccess = null;
        } finally {
            if (leaseAccess != null) {
                leaseAccess.Dispose();
            }
        }
    }

    /// <summary>
    /// Tries %LOCALAPPDATA%\Temp first, then the system temp path. It returns the first root that
    /// is on a fixed local disk, has no reparse point in any existing ancestor, and lets the
    /// staging subfolder be created and rechecked. If both roots fail, it throws with the last
    /// error as the inner exception.
    /// </summary>
    private static string GetOrCreateLocalStagingBase() {
        string localAppData = Environment.GetFolderPath(
            Environment.SpecialFolder.LocalApplicationData);
        string[] roots = new[] {
            String.IsNullOrWhiteSpace(localAppData)
                ? null
                : Path.Combine(localAppData, "Temp"),
            Path.GetTempPath()
        };
        Exception lastError = null;
        foreach (string root in roots) {
            if (String.IsNullOrWhiteSpace(root)) {
                continue;
            }
            try {
                string fullRoot = Path.GetFullPath(root);
                if (!IsFixedLocalPath(fullRoot)) {
                    throw new IOException("暂存根目录不是本机固定磁盘。");
                }
                EnsureExistingPathHasNoReparsePoints(fullRoot);
                string candidate = Path.Combine(
                    fullRoot,
                    "AlvoMex",
                    "InstallerStaging");
                Directory.CreateDirectory(candidate);
                // Checked again after creation because CreateDirectory may have added new levels,
                // or an existing level may be a link.
                EnsureExistingPathHasNoReparsePoints(candidate);
                if (HasReparsePoint(candidate) || !IsFixedLocalPath(candidate)) {
                    throw new IOException("安装器本机暂存目录不安全。");
                }
                return Path.GetFullPath(candidate);
            } catch (Exception exception) {
                lastError = exception;
            }
        }
        throw new InvalidOperationException(
            "无法在 %LOCALAPPDATA%\\Temp 或 %TEMP% 中创建本机安装事务目录。",
            lastError);
    }

    /// <summary>
    /// Copies the installer into a new file with write-through (CreateNew fails if anything is
    /// already there), then hashes both files and compares their lengths; any difference throws.
    /// Returns the source digest, which at that point equals the copy's digest.
    /// </summary>
    private static string CopyDefaultStreamAndVerify(
        string sourcePath,
        string destinationPath) {
        string fullSource = Path.GetFullPath(sourcePath);
        string fullDestination = Path.GetFullPath(destinationPath);
        if (!File.Exists(fullSource)) {
            throw new FileNotFoundException("安装器来源文件不存在。", fullSource);
        }
        if (File.Exists(fullDestination) || Directory.Exists(fullDestination)) {
            throw new IOException("安装器暂存目标已存在。");
        }
        using (FileStream input = new FileStream(
                fullSource,
                FileMode.Open,
                FileAccess.Read,
                FileShare.Read,
                1024 * 1024,
                FileOptions.SequentialScan))
        using (FileStream output = new FileStream(
                fullDestination,
                FileMode.CreateNew,
                FileAccess.Write,
                FileShare.None,
                1024 * 1024,
                FileOptions.WriteThrough)) {
            input.CopyTo(output);
            output.Flush(true);
        }
        string sourceDigest = ComputeSha256(fullSource);
        string destinationDigest = ComputeSha256(fullDestination);
        if (!String.Equals(sourceDigest, destinationDigest, StringComparison.Ordinal) ||
            new FileInfo(fullSource).Length != new FileInfo(fullDestination).Length) {
            throw new InvalidDataException("安装器复制到本机暂存目录后完整性校验失败。");
        }
        return sourceDigest;
    }

    /// <summary>
    /// Opens with ReadWrite and Delete sharing, so reading works while other handles are open. CRLF
    /// is folded to LF and trailing newlines are removed before splitting, so the bootstrap's
    /// three-line lease yields exactly three elements.
    /// </summary>
    private static string[] ReadLeaseLines(string leasePath) {
        string content;
        using (FileStream stream = new FileStream(
                leasePath,
                FileMode.Open,
                FileAccess.Read,
                FileShare.ReadWrite | FileShare.Delete))
        using (StreamReader reader = new StreamReader(
                stream,
                Encoding.UTF8,
                true)) {
            content = reader.ReadToEnd();
        }
        string normalized = content.Replace("\r\n", "\n")
            .TrimEnd('\n');
        return normalized.Split('\n');
    }

    /// <summary>
    /// Always starts with the quoted switch and token, followed by every original argument, with
    /// null replaced by an empty quoted string.
    /// </summary>
    private static string BuildChildArguments(
        string token,
        string[] arguments) {
        StringBuilder builder = new StringBuilder();
        AppendQuotedArgument(builder, InternalStageSwitch);
        AppendQuotedArgument(builder, token);
        foreach (string argument in arguments) {
            AppendQuotedArgument(builder, argument ?? String.Empty);
        }
        return builder.ToString();
    }

    /// <summary>
    /// Wraps the argument in quotes using the standard Windows command-line rules for backslashes:
    /// they are literal except directly before a quote or the closing quote. Examples: a\"b becomes
    /// "a\\\"b", and C:\dir\ becomes "C:\dir\\".
    /// </summary>
    private static void AppendQuotedArgument(
        StringBuilder commandLine,
        string argument) {
        if (commandLine.Length > 0) {
            commandLine.Append(' ');
        }
        commandLine.Append('"');
        int pendingSlashes = 0;
        foreach (char value in argument) {
            if (value == '\\') {
                pendingSlashes++;
                continue;
            }
            if (value == '"') {
                // n backslashes before a quote become 2n+1, so the child reads n literal
                // backslashes followed by a literal quote.
                commandLine.Append('\\', pendingSlashes * 2 + 1);
                commandLine.Append('"');
                pendingSlashes = 0;
                continue;
            }
            // Backslashes not followed by a quote are written unchanged, as with the single one in
            // C:\dir.
            if (pendingSlashes > 0) {
                commandLine.Append('\\', pendingSlashes);
                pendingSlashes = 0;
            }
            commandLine.Append(value);
        }
        // Trailing backslashes are doubled so the closing quote is not read as escaped.
        commandLine.Append('\\', pendingSlashes * 2);
        commandLine.Append('"');
    }

    private static string[] SliceArguments(
        string[] arguments,
        int offset) {
        // Math.Max keeps the length at zero when there are fewer arguments than the offset.
        string[] result = new string[Math.Max(0, arguments.Length - offset)];
        if (result.Length > 0) {
            Array.Copy(arguments, offset, result, 0, result.Length);
        }
        return result;
    }

    /// <summary>
    /// 32 bytes from the cryptographic generator, hex-encoded as 64 uppercase digits without
    /// dashes, which matches TokenPattern.
    /// </summary>
    private static string CreateRandomToken() {
        byte[] bytes = new byte[32];
        using (RandomNumberGenerator random = RandomNumberGenerator.Create()) {
            random.GetBytes(bytes);
        }
        return BitConverter.ToString(bytes).Replace("-", String.Empty);
    }

    /// <summary>
    /// Uses the same uppercase, dash-free hex format as CreateRandomToken, so digests compare with
    /// Ordinal and match TokenPattern.
    /// </summary>
    private static string ComputeSha256(string path) {
        using (FileStream stream = new FileStream(
                path,
                FileMode.Open,
                FileAccess.Read,
                FileShare.Read,
                1024 * 1024,
                FileOptions.SequentialScan))
        using (SHA256 sha256 = SHA256.Create()) {
            return BitConverter.ToString(sha256.ComputeHash(stream))
                .Replace("-", String.Empty);
        }
    }

    /// <summary>
    /// Stricter than IsLocalNonNetworkPath: the drive type must be Fixed, so removable and optical
    /// drives are rejected. Any error returns false.
    /// </summary>
    private static bool IsFixedLocalPath(string path) {
        if (!IsLocalNonNetworkPath(path)) {
            return false;
        }
        try {
            string root = Path.GetPathRoot(Path.GetFullPath(path));
            return !String.IsNullOrEmpty(root) &&
                new DriveInfo(root).DriveType == DriveType.Fixed;
        } catch {
            return false;
        }
    }

    /// <summary>
    /// Accepts any drive type except Network, NoRootDirectory and Unknown, so removable drives
    /// pass. Any exception from the path or drive lookup returns false.
    /// </summary>
    internal static bool IsLocalNonNetworkPath(string path) {
        try {
            string full = Path.GetFullPath(path);
            if (full.StartsWith(@"\\", StringComparison.OrdinalIgnoreCase)) {
                return false; // Includes UNC roots and extended UNC paths.
            }
            string root = Path.GetPathRoot(full);
            if (String.IsNullOrEmpty(root)) {
                return false;
            }
            DriveType type = new DriveInfo(root).DriveType;
            return type != DriveType.Network &&
                type != DriveType.NoRootDirectory &&
                type != DriveType.Unknown;
        } catch {
            return false;
        }
    }

    /// <summary>
    /// Throws unless the folder is a direct child of the staging base, named stage- plus 32
    /// lowercase hex digits, exists, is not a reparse point, is on a fixed disk and has no reparse
    /// point among its ancestors. With requireEmpty set, it must also contain no entries.
    /// </summary>
    private static void ValidateOwnedStageDirectory(
        string stagingBase,
        string stageDirectory,
        bool requireEmpty) {
        string fullBase = Path.GetFullPath(stagingBase);
        string fullStage = Path.GetFullPath(stageDirectory);
        if (!PathsEqual(Path.GetDirectoryName(fullStage), fullBase) ||
            !StageLeafPattern.IsMatch(Path.GetFileName(fullStage)) ||
            !Directory.Exists(fullStage) ||
            HasReparsePoint(fullStage) ||
            !IsFixedLocalPath(fullStage)) {
            throw new IOException("安装器事务目录超出本机暂存边界。");
        }
        EnsureExistingPathHasNoReparsePoints(fullStage);
        if (requireEmpty &&
            Directory.GetFileSystemEntries(fullStage).Length != 0) {
            throw new IOException("新建的安装器事务目录不是空目录。");
        }
    }

    /// <summary>
    /// Applies the same boundary rules to a payload folder directly inside the stage, without the
    /// fixed-disk check.
    /// </summary>
    private static void ValidateOwnedPayloadDirectory(
        string stageDirectory,
        string payloadDirectory,
        bool requireEmpty) {
        string fullStage = Path.GetFullPath(stageDirectory);
        string fullPayload = Path.GetFullPath(payloadDirectory);
        if (!PathsEqual(Path.GetDirectoryName(fullPayload), fullStage) ||
            !PayloadLeafPattern.IsMatch(Path.GetFileName(fullPayload)) ||
            !Directory.Exists(fullPayload) ||
            HasReparsePoint(fullPayload)) {
            throw new IOException("安装载荷事务目录超出本机暂存边界。");
        }
        EnsureExistingPathHasNoReparsePoints(fullPayload);
        if (requireEmpty &&
            Directory.GetFileSystemEntries(fullPayload).Length != 0) {
            throw new IOException("新建的安装载荷事务目录不是空目录。");
        }
    }

    /// <summary>
    /// Best-effort sweep of sibling stages. A folder is skipped through the catch if it fails
    /// validation, still has an open lease, or fails to delete; one younger than AbandonedStageAge
    /// is skipped by the age check. A lease last written 23 hours ago is kept, while one written 25
    /// hours ago is deleted if no handle is open.
    /// </summary>
    private static void TryCleanupAbandonedStages(
        string stagingBase) {
        string[] candidates;
        try {
            // The stage-* wildcard is broader than StageLeafPattern; ValidateOwnedStageDirectory
            // throws for names that do not fully match, and those folders are skipped.
            candidates = Directory.GetDirectories(
                stagingBase,
                "stage-*",
                SearchOption.TopDirectoryOnly);
        } catch {
            return;
        }
        foreach (string candidate in candidates) {
            FileStream lease = null;
            try {
                ValidateOwnedStageDirectory(stagingBase, candidate, false);
                string leasePath = Path.Combine(
                    candidate,
                    StageLeaseFileName);
                bool hasLease = File.Exists(leasePath);
                DateTime lastWrite = hasLease
                    ? File.GetLastWriteTimeUtc(leasePath)
                    : Directory.GetLastWriteTimeUtc(candidate);
                if (DateTime.UtcNow - lastWrite < AbandonedStageAge) {
                    continue;
                }
                if (hasLease) {
                    // Opening exclusively proves no live process is using it.
                    lease = new FileStream(
                        leasePath,
                        FileMode.Open,
                        FileAccess.ReadWrite,
                        FileShare.None);
                    // Closed again before deleting, because the exclusive handle itself would
                    // block removal of the file.
                    lease.Dispose();
                    lease = null;
                }
                DeleteTreeWithoutReparsePoints(candidate);
            } catch {
                if (lease != null) {
                    lease.Dispose();
                }
                // An active or concurrently inspected stage is never forced.
            }
        }
    }

    /// <summary>
    /// Ignores a missing folder and any validation or delete error; such leftovers may be removed
    /// by TryCleanupAbandonedStages in a later run.
    /// </summary>
    private static void TryDeleteOwnedStageDirectory(
        string stagingBase,
        string stageDirectory) {
        try {
            if (String.IsNullOrEmpty(stageDirectory) ||
                !Directory.Exists(stageDirectory)) {
                return;
            }
            ValidateOwnedStageDirectory(stagingBase, stageDirectory, false);
            DeleteTreeWithoutReparsePoints(stageDirectory);
        } catch {
        }
    }

    /// <summary>
    /// Scans the whole tree for reparse points before deleting, so the recursive delete never runs
    /// while a link is present. Attributes are reset because read-only entries would make
    /// Directory.Delete fail.
    /// </summary>
    private static void DeleteTreeWithoutReparsePoints(
        string directory) {
        EnsureTreeHasNoReparsePoints(directory);
        NormalizeTreeAttributes(directory);
        Directory.Delete(directory, true);
    }

    /// <summary>
    /// Checks the root itself, then recurses into subdirectories and throws at the first entry with
    /// the reparse-point attribute.
    /// </summary>
    private static void EnsureTreeHasNoReparsePoints(string directory) {
        if (HasReparsePoint(directory)) {
            throw new IOException("拒绝清理包含重解析点的暂存目录。");
        }
        foreach (string entry in Directory.GetFileSystemEntries(
                directory,
                "*",
                SearchOption.TopDirectoryOnly)) {
            FileAttributes attributes = File.GetAttributes(entry);
            if ((attributes & FileAttributes.ReparsePoint) != 0) {
                throw new IOException("拒绝清理包含重解析点的暂存内容。");
            }
            if ((attributes & FileAttributes.Directory) != 0) {
                EnsureTreeHasNoReparsePoints(entry);
            }
        }
    }

    /// <summary>
    /// Resets children before their parent, finishing with the root folder.
    /// </summary>
    private static void NormalizeTreeAttributes(string directory) {
        foreach (string entry in Directory.GetFileSystemEntries(
                directory,
                "*",
                SearchOption.TopDirectoryOnly)) {
            FileAttributes attributes = File.GetAttributes(entry);
            if ((attributes & FileAttributes.Directory) != 0) {
                NormalizeTreeAttributes(entry);
            }
            File.SetAttributes(entry, FileAttributes.Normal);
        }
        File.SetAttributes(directory, FileAttributes.Normal);
    }

    /// <summary>
    /// Walks up from path to the nearest existing directory, throwing if a file sits there instead.
    /// It then checks that directory and every ancestor up to the drive root for reparse points. If
    /// nothing on the way up exists, it returns without checking.
    /// </summary>
    private static void EnsureExistingPathHasNoReparsePoints(
        string path) {
        if (String.IsNullOrWhiteSpace(path)) {
            throw new IOException("暂存路径边界无效。");
        }
        string current = Path.GetFullPath(path);
        while (!Directory.Exists(current)) {
            if (File.Exists(current)) {
                throw new IOException("暂存路径被文件占用。");
            }
            string parent = Path.GetDirectoryName(current);
            if (String.IsNullOrEmpty(parent) || PathsEqual(parent, current)) {
                return;
            }
            current = parent;
        }
        while (!String.IsNullOrEmpty(current)) {
            if (HasReparsePoint(current)) {
                throw new IOException("暂存路径包含符号链接或重解析点。");
            }
            string parent = Path.GetDirectoryName(current);
            if (String.IsNullOrEmpty(parent) || PathsEqual(parent, current)) {
                return;
            }
            current = parent;
        }
    }

    /// <summary>
    /// Returns false for a path that does not exist, so callers check existence separately where it
    /// matters.
    /// </summary>
    private static bool HasReparsePoint(string path) {
        return (File.Exists(path) || Directory.Exists(path)) &&
            (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0;
    }

    /// <summary>
    /// Compares full paths ignoring case after trimming trailing separators, so C:\a\ equals C:\a.
    /// Null, empty or invalid input compares unequal.
    /// </summary>
    private static bool PathsEqual(string left, string right) {
        if (String.IsNullOrEmpty(left) || String.IsNullOrEmpty(right)) {
            return false;
        }
        try {
            string fullLeft = Path.GetFullPath(left).TrimEnd(
                Path.DirectorySeparatorChar,
                Path.AltDirectorySeparatorChar);
            string fullRight = Path.GetFullPath(right).TrimEnd(
                Path.DirectorySeparatorChar,
                Path.AltDirectorySeparatorChar);
            return String.Equals(
                fullLeft,
                fullRight,
                StringComparison.OrdinalIgnoreCase);
        } catch {
            return false;
        }
    }
}
