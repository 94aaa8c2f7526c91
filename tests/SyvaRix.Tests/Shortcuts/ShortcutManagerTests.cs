using SyvaRix.Services;
using Xunit;
using Keys = System.Windows.Forms.Keys;

namespace SyvaRix.Tests.Shortcuts;

[Collection(nameof(SharedConfigCollection))]
public sealed class ShortcutManagerTests
{
    // A key the config drops for the shortcut (scale.k's K) and a typing key for a shortcut that runs while
    // text is edited are refused, and the binding stays.
    [Theory]
    [InlineData("scale.k", Keys.K, "K 不能用作快捷键")]
    [InlineData("edit.pastePlainText", Keys.V, "V 不能用作快捷键")]
    public void A_key_the_shortcut_cannot_carry_is_refused_with_the_reason(string id, Keys key, string message)
    {
        using var profile = new SharedConfigProfile();
        var shortcuts = new ShortcutManager();
        var before = shortcuts.Shortcuts.Single(shortcut => shortcut.Id == id).KeyData;

        Assert.False(shortcuts.TryBind(id, key, out var refusal));
        Assert.Equal(message, refusal);
        Assert.Equal(before, shortcuts.Shortcuts.Single(shortcut => shortcut.Id == id).KeyData);
    }

    // A key is free while the shortcut that held it is off; turning that one on again is then refused.
    [Fact]
    public void Enabling_a_shortcut_whose_key_another_took_is_refused_with_the_conflict()
    {
        using var profile = new SharedConfigProfile();
        var shortcuts = new ShortcutManager();

        Assert.True(shortcuts.TrySetEnabled("align.left", false, out _));
        Assert.True(shortcuts.TryBind("tool.rectangle", Keys.A, out _));
        Assert.False(shortcuts.TrySetEnabled("align.left", true, out var refusal));

        Assert.Equal("A（矩形、左对齐）云帆内部重复绑定；请只保留一个功能启用。", refusal);
        Assert.False(shortcuts.Shortcuts.Single(shortcut => shortcut.Id == "align.left").Enabled);
    }
}
