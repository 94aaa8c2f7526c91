using Xunit;

namespace SyvaRix.Tests.Shortcuts;

// Tests that write the shared shortcut config run alone: they point the process's ApplicationData.
[CollectionDefinition(nameof(SharedConfigCollection), DisableParallelization = true)]
public sealed class SharedConfigCollection
{
}

// Points Mono's ApplicationData (XDG_CONFIG_HOME), where shortcuts.v1.json lives, at an empty folder.
internal sealed class SharedConfigProfile : IDisposable
{
    private readonly string? saved = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");

    public SharedConfigProfile() => Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Folder);

    public string Folder { get; } = Path.Combine(Path.GetTempPath(), "syvarix-config-" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", saved);
        if (Directory.Exists(Folder)) Directory.Delete(Folder, true);
    }
}
