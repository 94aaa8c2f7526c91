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
        var config = ShortcutSharedConfigStore.Load();
        if (!PresentationHosts.TryGetInstancePipeName(hostKind, hostProcessId, out var pipeName))
        {
            SessionDiagnostics.Write($"shortcutRuntime config={(config is null ? "absent" : "loaded")} reload=skipped reason=no_host");
            return;
        }

        var reply = SendReload(pipeName);
        SessionDiagnostics.Write(
            $"shortcutRuntime config={(config is null ? "absent" : "loaded")} reload={(reply.Contains("\"ok\":true") ? "ok" : "failed")} " +
            $"restartRequired={reply.Contains("\"restartRequired\":true")}");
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
