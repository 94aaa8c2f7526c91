using System.Diagnostics;
using System.Net.Http;
using System.Security.Cryptography;
using AlvoMex.Security;

namespace SyvaRix.Services;

internal sealed record InstallerDownloadProgress(int Percent);

internal sealed record VerifiedInstallerDownloadResult(string InstallerPath, string CleanupWarning);

internal sealed record VerifiedInstallerOffer(bool CanInstallInApp, string ManualInstallReason);

// Downloads the installer named by the update manifest, checks its size, SHA-256 and publisher
// signature, starts it and removes the earlier downloads' cache folders. Only an installer on the update
// server's host with its scheme (VersionUpdateService.UpdateServer) is accepted, and only a running program
// that is itself signed by the pinned publisher installs in the app.
internal sealed class VerifiedInstallerUpdateService
{
    private static readonly HttpClient SharedHttp = new() { Timeout = TimeSpan.FromMinutes(10) };

    public static Uri GetTrustedInstallerUri(string url, Uri updateServer)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri)
            || uri.Scheme != updateServer.Scheme
            || !string.Equals(uri.Host, updateServer.Host, StringComparison.OrdinalIgnoreCase)
            || !uri.AbsolutePath.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException("安装包地址不是受信任的更新地址");
        }
        return uri;
    }

    public static VerifiedInstallerOffer EvaluateInstallOffer(VersionUpdateInfo info, string currentExecutablePath)
    {
        if (!IsSha256(info.InstallerSha256) || info.InstallerSize <= 0)
        {
            return new VerifiedInstallerOffer(false, "更新清单未提供安装包的 SHA-256 与大小。");
        }
        try
        {
            GetTrustedInstallerUri(info.Url, VersionUpdateService.Current.UpdateServer);
        }
        catch (InvalidOperationException exception)
        {
            return new VerifiedInstallerOffer(false, exception.Message + "。");
        }
        return TrustedExecutableLaunchGate.IsPinnedCertumExecutable(currentExecutablePath, out var reason)
            ? new VerifiedInstallerOffer(true, string.Empty)
            : new VerifiedInstallerOffer(false, "当前程序未通过正式发布者签名校验：" + reason);
    }

    public async Task<VerifiedInstallerDownloadResult> DownloadAndStartAsync(
        VersionUpdateInfo info,
        string currentExecutablePath,
        IProgress<InstallerDownloadProgress> progress,
        CancellationToken cancellationToken)
    {
        var offer = EvaluateInstallOffer(info, currentExecutablePath);
        if (!offer.CanInstallInApp)
        {
            throw new InvalidOperationException(offer.ManualInstallReason);
        }
        var folder = Path.Combine(AlvoMexUpdateCacheCleanup.CacheRoot, Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        var installerPath = Path.Combine(folder, "AlvoMexSetup.exe");
        using (var response = await SharedHttp.GetAsync(GetTrustedInstallerUri(info.Url, VersionUpdateService.Current.UpdateServer), HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false))
        {
            response.EnsureSuccessStatusCode();
            using var input = await response.Content.ReadAsStreamAsync().ConfigureAwait(false);
            using var output = File.Create(installerPath);
            var buffer = new byte[81920];
            long received = 0;
            int read;
            while ((read = await input.ReadAsync(buffer, 0, buffer.Length, cancellationToken).ConfigureAwait(false)) > 0)
            {
                received += read;
                if (received > info.InstallerSize)
                {
                    throw new InvalidOperationException("安装包大小与更新清单不符");
                }
                await output.WriteAsync(buffer, 0, read, cancellationToken).ConfigureAwait(false);
                progress.Report(new InstallerDownloadProgress((int)(received * 100 / info.InstallerSize)));
            }
            if (received != info.InstallerSize)
            {
                throw new InvalidOperationException("安装包大小与更新清单不符");
            }
        }
        using (var stream = File.OpenRead(installerPath))
        using (var sha = SHA256.Create())
        {
            var actual = BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", string.Empty);
            if (!string.Equals(actual, info.InstallerSha256.Trim(), StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException("安装包 SHA-256 校验失败");
            }
        }
        if (!TrustedExecutableLaunchGate.IsPinnedCertumExecutable(installerPath, out var signerReason))
        {
            throw new InvalidOperationException("安装包发布者签名校验失败：" + signerReason);
        }
        Process.Start(new ProcessStartInfo(installerPath) { UseShellExecute = false, WorkingDirectory = folder });
        return new VerifiedInstallerDownloadResult(
            installerPath,
            AlvoMexUpdateCacheCleanup.RemoveStaleFolders(AlvoMexUpdateCacheCleanup.CacheRoot, folder));
    }

    private static bool IsSha256(string? value) =>
        value is { Length: 64 } && value.All(Uri.IsHexDigit);
}
