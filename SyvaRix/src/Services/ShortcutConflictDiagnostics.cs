/*
 * Turns the enabled shortcut list and the latest native registration snapshot into a report for
 * display. Build groups enabled bindings by key code plus Shift, Control and Alt, and flags each
 * group shared by several commands. When the runtime is available, it also flags each group whose
 * recorded registration error is nonzero. It then picks one summary line by precedence and builds
 * a detail line from the check time, plus a hint whenever the snapshot does not cover every
 * current binding.
 */
using SyvaRix.Models;
using Keys = System.Windows.Forms.Keys;

namespace SyvaRix.Services;

/// <summary>User-facing summary of a shortcut binding and the latest native registration attempt.</summary>
internal sealed record ShortcutConflictIssue(string Key, string Commands, string Kind, string Detail);

internal sealed record ShortcutConflictReport(
    string Summary,
    string Detail,
    IReadOnlyList<ShortcutConflictIssue> Issues);

internal static class ShortcutConflictDiagnostics
{
    /// <summary>
    /// Error number treated as "already taken elsewhere"; any other nonzero number is reported as a
    /// generic registration error.
    /// </summary>
    private const int HotKeyAlreadyRegisteredErrorCode = 1409;

    internal static ShortcutConflictReport Build(
        IEnumerable<ShortcutDefinition> shortcuts,
        ShortcutRegistrationDiagnostics diagnostics,
        bool runtimeAvailable)
    {
        // Bindings with no key code are dropped, so a modifier-only binding never forms a group or
        // appears in the report.
        ShortcutDefinition[] enabled = shortcuts
            .Where(x => x.Enabled && (x.KeyData & Keys.KeyCode) != Keys.None)
            .ToArray();
        // Ordering by the numeric key value keeps the issue order stable whatever order the
        // shortcuts arrive in.
        IGrouping<Keys, ShortcutDefinition>[] groups = enabled
            .GroupBy(x => x.KeyData & (Keys.KeyCode | Keys.Shift | Keys.Control | Keys.Alt))
            .OrderBy(x => (int)x.Key)
            .ToArray();

        var issues = new List<ShortcutConflictIssue>();
        foreach (IGrouping<Keys, ShortcutDefinition> group in groups)
        {
            string key = ShortcutDefinition.ShortcutText(group.Key);
            string commands = string.Join("、", group.Select(x => x.Name));
            if (group.Count() > 1)
            {
                issues.Add(new ShortcutConflictIssue(key, commands, "internal", "云帆内部重复绑定；请只保留一个功能启用。"));
            }

            // A missing snapshot entry or error 0 adds nothing here, and one group can carry both
            // an internal issue and a native one.
            if (!runtimeAvailable || !diagnostics.Results.TryGetValue((int)group.Key, out int errorCode) || errorCode == 0)
            {
                continue;
            }

            issues.Add(errorCode == HotKeyAlreadyRegisteredErrorCode
                ? new ShortcutConflictIssue(key, commands, "occupied",
                    "系统热键已被占用，无法保证画布内优先响应。可停用此绑定，或调整占用软件的快捷键。")
                : new ShortcutConflictIssue(key, commands, "registration-error",
                    $"系统热键注册失败（错误 {errorCode}），尚不能判定为其他软件占用。"));
        }

        // True only if every enabled group has a snapshot entry; a binding enabled or rebound
        // since the last check leaves this false and adds the stale hint.
        bool hasCurrentDiagnostics =
            runtimeAvailable &&
            groups.Length > 0 &&
            !string.IsNullOrEmpty(diagnostics.CheckedAtUtc) &&
            groups.All(x => diagnostics.Results.ContainsKey((int)x.Key));
        // Precedence is: any issue, then no enabled bindings, then runtime unavailable, then
        // whether the snapshot covers all bindings.
        string summary = issues.Count > 0
            ? $"发现 {issues.Count} 项快捷键冲突或异常"
            : groups.Length == 0
                ? "没有已启用的按键绑定"
                : !runtimeAvailable
                    ? "等待连接后检测占用"
                    : hasCurrentDiagnostics
                        ? "上次画布检测未发现系统热键占用"
                        : "等待返回画布检测当前绑定";
        // Unavailable has an empty timestamp that fails to parse, so no check time is shown for
        // it.
        string checkedAt = runtimeAvailable && DateTimeOffset.TryParse(diagnostics.CheckedAtUtc, out DateTimeOffset checkedAt1)
            ? $"上次检测：{checkedAt1.ToLocalTime():MM-dd HH:mm:ss}。"
            : string.Empty;
        string stale = hasCurrentDiagnostics ? string.Empty : "启用或改键后，返回画布操作对象再查看结果。";
        return new ShortcutConflictReport(
            summary,
            checkedAt + stale + "检测不枚举其他插件的按键拦截，也不提供占用软件名称。",
            issues);
    }
}
