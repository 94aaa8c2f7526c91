using System.Text.Json;
using SyvaRix.Settings;

namespace SyvaRix.Services;

internal sealed record AnimationSavedLibraryState(bool Success, string Error, IReadOnlyList<AnimationLibraryPreset> Presets);

internal sealed record AnimationSavedLibraryMutationResult(bool Success, string Message, string Error, AnimationSavedLibraryState State);

// The user's saved animation presets, kept as animation-library.json in the config directory.
internal sealed class AnimationLibraryStore
{
    private readonly string _path;
    private readonly object _sync = new();

    public AnimationLibraryStore(string? path = null)
    {
        _path = path ?? Path.Combine(AppSettingsStore.ConfigDirectory, "animation-library.json");
    }

    public AnimationSavedLibraryState Load()
    {
        lock (_sync)
        {
            try
            {
                return new AnimationSavedLibraryState(true, string.Empty, ReadPresets());
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException)
            {
                return new AnimationSavedLibraryState(false, "动画库读取失败：" + exception.Message, []);
            }
        }
    }

    public AnimationSavedLibraryMutationResult Save(AnimationLibraryPreset preset)
    {
        if (preset is null || string.IsNullOrWhiteSpace(preset.Name))
        {
            return Failed("请先填写动画名称");
        }
        return Mutate(presets =>
        {
            if (string.IsNullOrWhiteSpace(preset.Id))
            {
                preset.Id = Guid.NewGuid().ToString("N");
            }
            preset.Name = preset.Name.Trim();
            preset.Source = "saved";
            preset.IsBuiltIn = false;
            presets.RemoveAll(existing => string.Equals(existing.Id, preset.Id, StringComparison.OrdinalIgnoreCase));
            presets.Add(preset);
            return "已保存到我的动画库";
        });
    }

    public AnimationSavedLibraryMutationResult Rename(string id, string name)
    {
        if (string.IsNullOrWhiteSpace(name))
        {
            return Failed("名称不能为空");
        }
        return Mutate(presets =>
        {
            var preset = presets.FirstOrDefault(existing => string.Equals(existing.Id, id, StringComparison.OrdinalIgnoreCase));
            if (preset is null)
            {
                return null;
            }
            preset.Name = name.Trim();
            return "已重命名";
        });
    }

    public AnimationSavedLibraryMutationResult Delete(List<string> ids)
    {
        var wanted = new HashSet<string>(ids ?? [], StringComparer.OrdinalIgnoreCase);
        return Mutate(presets =>
        {
            var removed = presets.RemoveAll(preset => wanted.Contains(preset.Id));
            return removed == 0 ? null : $"已删除 {removed} 个动画";
        });
    }

    // The change returns its message, or null when the preset it names is not in the library.
    private AnimationSavedLibraryMutationResult Mutate(Func<List<AnimationLibraryPreset>, string?> change)
    {
        lock (_sync)
        {
            try
            {
                var presets = ReadPresets();
                var message = change(presets);
                if (message is null)
                {
                    return Failed("动画库中没有找到这个动画");
                }
                Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
                AppSettingsStore.WriteAtomic(_path, JsonSerializer.Serialize(presets));
                return new AnimationSavedLibraryMutationResult(true, message, string.Empty, new AnimationSavedLibraryState(true, string.Empty, presets));
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException)
            {
                return Failed("动画库保存失败：" + exception.Message);
            }
        }
    }

    private AnimationSavedLibraryMutationResult Failed(string error) =>
        new(false, string.Empty, error, Load());

    private List<AnimationLibraryPreset> ReadPresets() =>
        File.Exists(_path)
            ? JsonSerializer.Deserialize<List<AnimationLibraryPreset>>(File.ReadAllText(_path)) ?? []
            : [];
}
