using SyvaRix.Utilities;

namespace SyvaRix.Session;

/// <summary>Hands a launch request to the running session over its activation pipe.</summary>
internal static class ShellActivationClient
{
    public static bool TryActivate(SessionLaunchRequest request, int timeoutMilliseconds)
    {
        return Send(request.ToMessage(), timeoutMilliseconds).Contains("\"ok\":true");
    }

    /// <summary>Sends one line and returns the reply line, or "" when the session did not answer in time.</summary>
    internal static string Send(string message, int timeoutMilliseconds)
    {
        return OneLinePipe.Exchange(ShellActivationServer.PipeName, message, timeoutMilliseconds);
    }
}
