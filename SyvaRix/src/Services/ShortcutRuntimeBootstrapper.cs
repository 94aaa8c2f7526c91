using AlvoMex.Presentation;
using AlvoMex.Shortcuts;
using SyvaRix.Session;
using SyvaRix.Utilities;

namespace SyvaRix.Services;

/// <summary>
/// Session start: makes sure the shared shortcut file exists (importing the legacy settings once)
/// and asks the bound add-in to reload it, so shell and add-in start from the same bindings.
/// </summary>
internal static class ShortcutRuntimeBootstrapper
{
    private const int ReloadTimeoutMilliseconds = 600;

    public static void InitializeAndReload(PresentationHostKind hostKind, int hostProcessId)
    {
        var config = ShortcutSharedConfigStore.Load() is not null ? "loaded" : CreateDefaultConfig() ? "created" : "absent";
        if (!PresentationHosts.TryGetInstancePipeName(hostKind, hostProcessId, out var pipeName))
        {
            SessionDiagnostics.Write($"shortcutRuntime config={config} reload=skipped reason=no_host");
            return;
        }

        var reply = SendReload(pipeName);
        SessionDiagnostics.Write(
            $"shortcutRuntime config={config} reload={(reply.Contains("\"ok\":true") ? "ok" : "failed")} " +
            $"restartRequired={reply.Contains("\"restartRequired\":true")}");
    }

    /// <summary>Asks the bound add-in to reload the shared file after a change; true when it did.</summary>
    public static bool Reload(PresentationHostKind hostKind, int hostProcessId)
    {
        var ok = PresentationHosts.TryGetInstancePipeName(hostKind, hostProcessId, out var pipeName) && SendReload(pipeName).Contains("\"ok\":true");
        SessionDiagnostics.Write($"shortcutRuntime config=saved reload={(ok ? "ok" : "failed")}");
        return ok;
    }

    // No file and no legacy settings to import: the defaults are written. A file of another schema or
    // one that cannot be read is left as it is.
    private static bool CreateDefaultConfig()
    {
        if (File.Exists(ShortcutSharedConfigStore.ConfigPath))
        {
            return false;
        }
        try
        {
            ShortcutSharedConfigStore.Save(new ShortcutSharedConfig());
            return true;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    private static string SendReload(string pipeName)
    {
        var request =
            "{\"protocolVersion\":" + ShortcutConfigReloadProtocol.ProtocolVersion +
            ",\"type\":\"shortcutConfigReload\",\"schemaVersion\":" + ShortcutSharedConfigStore.CurrentSchemaVersion +
            ",\"correlationId\":\"" + Guid.NewGuid().ToString("N") + "\"}";
        return OneLinePipe.Exchange(pipeName, request, ReloadTimeoutMilliseconds);
    }
}
