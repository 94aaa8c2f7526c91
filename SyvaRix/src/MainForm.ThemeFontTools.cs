/*
 * Connects the theme colour, font replacement and several one-shot slide commands on the main form
 * to the presentation feature service, reporting results to the status bar and to the web feature
 * panels. Most commands check the host with EnsurePowerPointReady, call one method on _pptFeatures
 * and turn the returned counts into a status message; panel features also call into the page's
 * bridge object through a guarded script. Font replacement and font scanning run through
 * RunStaBackground and come back through BeginOnUiThread, with _fontApplyRunning and
 * _fontScanRunning limiting each to one run at a time. BuildFontScanLists merges scanned font
 * usage with theme fonts into the lists the font panel shows.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Drawing.Drawing2D;
using AlvoMex.Shared;
using SyvaRix.Forms;
using SyvaRix.Models;
using SyvaRix.Services;
using SyvaRix.Session;
using SyvaRix.Utilities;

namespace SyvaRix
{
    public sealed partial class MainForm : DisplayAwareForm
    {
        private void OpenThemeReplace()
        {
            ShowFeaturePanel("theme", false);
            // Theme state is pushed only when the panel exists, is not disposed, is visible and
            // its page reports ready; a panel whose page is still loading gets no push from this
            // call.
            if (_featurePanels.TryGetValue("theme", out var panel) &&
                !panel.IsDisposed && panel.Visible && panel.WebReady)
            {
                QueueThemeState();
            }
            SetStatus("主题色替换：功能窗口已打开");
        }

        /// <summary>
        /// Expects a JSON object whose "colors" member maps ThemeSlots keys to colour strings, plus
        /// the boolean options read below; the readiness check runs before any parsing.
        /// </summary>
        private void HandleThemeApply(System.Text.Json.JsonElement root)
        {
            if (!EnsurePowerPointReady("主题色替换", markReady: true))
            {
                return;
            }
            if (!root.TryGetProperty("colors", out var colors) ||
                colors.ValueKind != System.Text.Json.JsonValueKind.Object)
            {
                SetStatus("主题色替换：没有收到有效颜色槽");
                return;
            }

            // Keyed by slot Id, not by the JSON key, so the feature service receives numeric slot
            // ids with parsed colour values.
            var themeColors = new Dictionary<int, int>();
            foreach (var slot in ThemeSlots)
            {
                // A slot missing from the request is left out of the map and stays unchanged,
                // while a slot that is present must parse.
                if (!colors.TryGetProperty(slot.Key, out var value))
                {
                    continue;
                }
                // Any non-string JSON value, such as a number or null, is handed to TryParseColor
                // as null.
                var text = value.ValueKind == System.Text.Json.JsonValueKind.String
                    ? value.GetString()
                    : null;
                // One bad value stops the whole request before the undo entry starts or any slot
                // is applied, so a partly valid colour set is never written.
                if (!TryParseColor(text, out var color))
                {
                    SetStatus($"主题色替换：{slot.Label} 色值无效");
                    return;
                }
                themeColors[slot.Id] = color;
            }

            var replaceSameRgb = GetBool(root, "replaceSameRgb");
            var unifyPresentation = GetBool(root, "unifyPresentation");
            var deleteUnusedMasters = GetBool(root, "deleteUnusedMasters");
            // replaceSameRgb does not count on its own, because with an empty colour map it has
            // nothing to replace; the request is rejected only when all three kinds of work are
            // absent.
            if (themeColors.Count == 0 && !unifyPresentation && !deleteUnusedMasters)
            {
                SetStatus("主题色替换：没有需要执行的操作");
                return;
            }

            // Started before ApplyThemeColors so that the colour, unify and delete changes that
            // follow begin a fresh undo entry in the host.
            _ppt.StartNewUndoEntry();
            var result = _pptFeatures.ApplyThemeColors(themeColors, replaceSameRgb, unifyPresentation, deleteUnusedMasters);
            // The conflict note is appended after the detail list, not inside it, so it shows even
            // when the list is empty and "无需更改" is printed.
            var conflictText = result.ConflictingMappings > 0
                ? $"；有 {result.ConflictingMappings} 组旧色对应多个新色，已跳过直接 RGB 替换"
                : string.Empty;
            // Option counts are listed only for options that were requested, while slot and skip
            // counts appear only when above zero; for example, 3 slots on 1 master with
            // replaceSameRgb and 5 replacements gives two entries joined by a full-width comma.
            var details = new List<string>();
            if (result.UpdatedSlots > 0) details.Add($"更新 {result.UpdatedSlots} 个颜色槽（{result.UpdatedMasters} 个母版）");
            if (unifyPresentation) details.Add($"统一 {result.ReassignedSlides} 张页面");
            if (deleteUnusedMasters) details.Add($"删除 {result.DeletedMasters} 个未使用母版");
            if (replaceSameRgb) details.Add($"替换 {result.ReplacedObjects} 个相同 RGB 对象");
            if (result.SkippedObjects > 0) details.Add($"跳过 {result.SkippedObjects} 项");
            var message = "主题色替换完成：" + (details.Count > 0 ? string.Join("，", details) : "无需更改") + conflictText;
            SetStatus(message);
            // System.Text.Json's default options keep member names as written, so the page
            // receives "ok" and "message" in lower case and the counts under Pascal-case keys such
            // as "UpdatedSlots".
            var resultPayload = System.Text.Json.JsonSerializer.Serialize(new
            {
                ok = true,
                message,
                result.UpdatedSlots,
                result.UpdatedMasters,
                result.ReassignedSlides,
                result.DeletedMasters,
                result.ReplacedObjects,
                result.SkippedObjects,
                result.ConflictingMappings
            });
            // The leading existence checks make the call a no-op when the page has not defined the
            // bridge or this function.
            ExecuteThemeUiScript($"window.SolveriaBridge && window.SolveriaBridge.setThemeApplyResult && window.SolveriaBridge.setThemeApplyResult({resultPayload});");
            // Queued after the result so the panel can re-read the theme now in the presentation.
            QueueThemeState();
        }

        /// <summary>
        /// Opens a screen colour picker for one theme slot and returns immediately; the picked
        /// colour reaches the panel later through the picker's events.
        /// </summary>
        private void HandleThemePick(string slotKey)
        {
            if (!EnsurePowerPointReady("主题吸管", markReady: true))
            {
                return;
            }
            // The slot key is matched ignoring case, but the picked result is sent back with the
            // slot's own Key spelling.
            var slot = ThemeSlots.FirstOrDefault(item => string.Equals(item.Key, slotKey, StringComparison.OrdinalIgnoreCase));
            if (slot == null)
            {
                SetStatus("主题吸管：颜色槽无效");
                return;
            }

            try
            {
                // While a picker is open, a second request only brings it forward; its handlers
                // still report to the slot captured when it was first opened, not to the newly
                // requested slot.
                if (_screenColorPickerValue is { IsDisposed: false })
                {
                    _screenColorPickerValue.Activate();
                    return;
                }
                var picker = new ScreenColorPickerForm();
                // Stored before the handlers are attached so that the catch block and FormClosed
                // can both find this instance.
                _screenColorPickerValue = picker;
                picker.ColorPicked += color =>
                {
                    // Formats the colour as upper-case #RRGGBB; R 255, G 128, B 0 becomes
                    // "#FF8000". Alpha is dropped.
                    var value = $"#{color.R:X2}{color.G:X2}{color.B:X2}";
                    var js = System.Text.Json.JsonSerializer.Serialize(new { slotKey = slot.Key, color = value });
                    ExecuteThemeUiScript($"window.SolveriaBridge && window.SolveriaBridge.setThemePicked && window.SolveriaBridge.setThemePicked({js});");
                    SetStatus($"主题吸管：已为 {slot.Label} 读取 {value}");
                };
                picker.Canceled += () =>
                {
                    SetStatus("主题吸管：已取消");
                    ExecuteThemeUiScript("window.SolveriaBridge && window.SolveriaBridge.setThemePickState && window.SolveriaBridge.setThemePickState({active:false,message:'已取消取色'});");
                };
                picker.Failed += exception =>
                {
                    SessionDiagnostics.Write($"screenColorPicker=failed source=theme exception={exception.GetType().Name} hresult=0x{exception.HResult:X8}");
                    SetStatus("主题吸管：取色失败，已安全返回");
                    ExecuteThemeUiScript("window.SolveriaBridge && window.SolveriaBridge.setThemePickState && window.SolveriaBridge.setThemePickState({active:false,message:'取色失败，已安全返回'});");
                };
                // The field is cleared only if it still holds this picker, so closing an older
                // picker cannot clear a newer one.
                picker.FormClosed += (_, _) =>
                {
                    if (ReferenceEquals(_screenColorPickerValue, picker))
                    {
                        _screenColorPickerValue = null;
                    }
                };
                // The doubled braces produce literal braces for the JavaScript object, and the
                // slot label is placed inside a single-quoted JavaScript string.
                ExecuteThemeUiScript($"window.SolveriaBridge && window.SolveriaBridge.setThemePickState && window.SolveriaBridge.setThemePickState({{active:true,message:'正在为 {slot.Label} 取色；单击确认，Esc/右键取消'}});");
                picker.Show();
            }
            catch
            {
                // The dispose is wrapped on its own so that a failure while disposing a
                // half-started picker cannot stop the panel and status from being reset.
                try { _screenColorPickerValue?.Dispose(); } catch { }
                _screenColorPickerValue = null;
                ExecuteThemeUiScript("window.SolveriaBridge && window.SolveriaBridge.setThemePickState && window.SolveriaBridge.setThemePickState({active:false,message:'屏幕取色器启动失败'});");
                SetStatus("主题吸管：屏幕取色器启动失败");
            }
        }

        /// <summary>
        /// Makes every selected object match the size of the last selected one in both width and
        /// height, then reports the outcome.
        /// </summary>
        private void OpenUniformSize()
        {
            if (!EnsurePowerPointReady("统一大小", markReady: true))
            {
                return;
            }
            // The time is measured around the service call only and recorded before any status
            // branch, so even a selection of fewer than 2 objects produces a telemetry event.
            var timer = System.Diagnostics.Stopwatch.StartNew();
            var result = _pptFeatures.UniformSize("both");
            timer.Stop();
            RecordUniformSizeOperation(result, timer.ElapsedMilliseconds);
            // Checks run from most basic to least: too few objects, then nothing updated, then a
            // partial result; only a result that passes all three reaches the success message.
            if (result.SelectedObjects < 2)
            {
                SetStatus("统一大小：请至少选中 2 个对象，最后选中的对象作为标准");
                return;
            }
            if (result.UpdatedObjects == 0)
            {
                SetStatus("统一大小：所选对象未能调整尺寸，已记录兼容性诊断");
                return;
            }
            if (result.FailedObjects > 0)
            {
                SetStatus($"统一大小：已更新 {result.UpdatedObjects} 个，另有 {result.FailedObjects} 个对象未能调整尺寸，已记录兼容性诊断");
                return;
            }
            SetStatus($"统一大小：已按最后选中对象统一宽高，更新 {result.UpdatedObjects} 个，失败 {result.FailedObjects} 个");
        }

        /// <summary>
        /// Maps counts to an outcome: 0 updated with failures is "failure", 0 updated without
        /// failures is "noop", updates with failures is "partial", and updates without failures is
        /// "success"; for example, 3 updated and 1 failed is "partial".
        /// </summary>
        private void RecordUniformSizeOperation(UniformSizeResult result, long elapsedMilliseconds)
        {
            var outcome = result.UpdatedObjects == 0
                ? result.FailedObjects > 0 ? "failure" : "noop"
                : result.FailedObjects > 0 ? "partial" : "success";
            // DurationMs is capped at int.MaxValue before the cast, because an unchecked cast of a
            // larger long would wrap to a wrong value.
            _operationTelemetry.Record(new OperationDiagnosticEvent
            {
                Operation = "efficiency.uniformSize",
                Outcome = outcome,
                FailureCode = result.FailureCode,
                HostVersion = result.HostVersion,
                ClientVersion = "26.1003.1-bralefen-beta",
                BridgeMode = _pptFeatures.UsesRpc ? "addin_rpc" : "local_com",
                DurationMs = elapsedMilliseconds > int.MaxValue ? int.MaxValue : (int)elapsedMilliseconds,
                SelectedObjects = result.SelectedObjects,
                UpdatedObjects = result.UpdatedObjects,
                FailedObjects = result.FailedObjects
            });
        }

        private void CropExtra()
        {
            if (!EnsurePowerPointReady("裁剪多余", markReady: true))
            {
                return;
            }
            // The result separates objects inside the slide, objects cropped at the slide edge and
            // objects wholly outside, which are deleted.
            var result = _pptFeatures.CropSelectedShapesToSlide();
            if (result.SelectedObjects == 0)
            {
                SetStatus("裁剪多余：请先选中需要裁剪到页面内的对象");
                return;
            }
            // Selected objects that all lie inside the slide get their own message, so the crop
            // summary appears only when at least one object went past the edge.
            if (result.OutOfBoundsObjects == 0)
            {
                SetStatus($"裁剪多余：选中 {result.SelectedObjects} 个对象均未超出页面");
                return;
            }
            SetStatus($"裁剪多余：已裁剪 {result.CroppedObjects} 个，删除完全在页面外 {result.DeletedOutsideObjects} 个，忽略无法处理 {result.FailedObjects} 个");
        }

        private void CopyPageSnapshot()
        {
            if (!EnsurePowerPointReady("页面快照", markReady: true))
            {
                return;
            }
            // On success the result carries the image size in Width and Height; on failure an
            // Error text is added to the message when one is given.
            var result = _pptFeatures.CopyCurrentSlideSnapshotToClipboard();
            if (result.Success)
            {
                SetStatus($"页面快照：已复制页面预览图（{result.Width}×{result.Height}）");
                return;
            }
            SetStatus(string.IsNullOrWhiteSpace(result.Error) ? "页面快照：复制页面预览图失败" : $"页面快照：复制页面预览图失败，{result.Error}");
        }

        private void SwapSelection()
        {
            if (!EnsurePowerPointReady("对象置换", markReady: true))
            {
                return;
            }
            _pptFeatures.SwapObjects();
            SetStatus("对象置换：已交换位置和大小");
        }

        /// <summary>
        /// Splits the selected text boxes into one new box per line, paragraph or character
        /// according to mode, timing and recording the call like uniform size.
        /// </summary>
        private void SplitSelection(TextSplitMode mode)
        {
            if (!EnsurePowerPointReady("段落拆分", markReady: true))
            {
                return;
            }
            var timer = System.Diagnostics.Stopwatch.StartNew();
            var result = _pptFeatures.SplitSelectedTextBoxes(mode);
            timer.Stop();
            RecordTextSplitOperation(result, timer.ElapsedMilliseconds);
            // Any mode outside the three named ones is shown with the generic unit "文本" in the
            // messages.
            var unitName = mode switch
            {
                TextSplitMode.Line => "行",
                TextSplitMode.Paragraph => "段落",
                TextSplitMode.Character => "单字",
                _ => "文本",
            };
            if (result.SelectedObjects == 0)
            {
                SetStatus($"段落拆分：请先选中需要按{unitName}拆分的文本框");
                return;
            }
            // When nothing was created, a locked box is reported before failed objects, so a
            // selection with both shows only the protection message.
            if (result.CreatedObjects == 0)
            {
                if (result.LockedObjects > 0)
                {
                    SetStatus($"段落拆分：{result.LockedObjects} 个文本框受保护，无法修改");
                    return;
                }
                if (result.FailedObjects > 0)
                {
                    SetStatus($"段落拆分：{result.FailedObjects} 个对象未能处理，已记录兼容性诊断");
                    return;
                }
                SetStatus($"段落拆分：未找到可按{unitName}拆分的文本内容");
                return;
            }
            // The suffix about ignored objects is added only when some failed, so a clean split
            // ends after the removed-source count.
            var failedText = result.FailedObjects > 0 ? $"，忽略 {result.FailedObjects} 个无法处理对象" : string.Empty;
            SetStatus($"段落拆分：已按{unitName}拆分，生成 {result.CreatedObjects} 个文本框，移除原文本框 {result.DeletedSourceObjects} 个{failedText}");
        }

        private void RecordTextSplitOperation(TextSplitResult result, long elapsedMilliseconds)
        {
            // Uses the same outcome rules as uniform size but keys on CreatedObjects, so a run
            // that split 2 boxes and failed on 1 is "partial".
            var outcome = result.CreatedObjects == 0
                ? result.FailedObjects > 0 ? "failure" : "noop"
                : result.FailedObjects > 0 ? "partial" : "success";
            _operationTelemetry.Record(new OperationDiagnosticEvent
            {
                Operation = "efficiency.splitParagraphs",
                Outcome = outcome,
                FailureCode = result.FailureCode,
                HostVersion = result.HostVersion,
                ClientVersion = "26.1003.1-bralefen-beta",
                BridgeMode = _pptFeatures.UsesRpc ? "addin_rpc" : "local_com",
                DurationMs = elapsedMilliseconds > int.MaxValue ? int.MaxValue : (int)elapsedMilliseconds,
                SelectedObjects = result.SelectedObjects,
                CreatedObjects = result.CreatedObjects,
                FailedObjects = result.FailedObjects
            });
        }

        private void FontReplaceClick(bool ctrlKey, bool rightClick)
        {
            ShowFeaturePanel("font", false);
            SetStatus("字体替换：功能窗口已打开");
        }

        /// <summary>
        /// Builds a whole-presentation font replacement from the panel's four font choices and the
        /// protected font list, then runs it in the background.
        /// </summary>
        private void HandleFontApply(System.Text.Json.JsonElement root)
        {
            // NearestWeight is true unless "nearestWeight" is present as JSON false; a missing
            // member, true or the string "false" all leave it on.
            var request = new PresentationFontReplaceRequest
            {
                ZhTitle = GetString(root, "zhTitle").Trim(),
                ZhBody = GetString(root, "zhBody").Trim(),
                EnTitle = GetString(root, "enTitle").Trim(),
                EnBody = GetString(root, "enBody").Trim(),
                ProtectedFonts = GetStringList(root, "protectedFonts"),
                Scope = "presentation",
                NearestWeight = !root.TryGetProperty("nearestWeight", out var nearest) || nearest.ValueKind != System.Text.Json.JsonValueKind.False,
            };
            // The protected list is saved before the readiness and target checks, so the panel's
            // choice persists even when no replacement runs.
            _settings.ProtectedFonts = request.ProtectedFonts.ToList();
            _settings.Save();

            if (!EnsurePowerPointReady("字体替换", markReady: true))
            {
                return;
            }
            // A request without usable targets gets an error result sent straight to the panel,
            // and no background work or busy state starts.
            if (!request.HasUsableTargets())
            {
                SendFontApplyResult(new PresentationFontReplaceResult { Error = "四个主题字体均需选择后才能替换整份演示文稿" });
                return;
            }
            // Sets the flag from 0 to 1 atomically; while a run is active a second request returns
            // silently, with no message to the panel.
            if (Interlocked.CompareExchange(ref _fontApplyRunning, 1, 0) != 0)
            {
                return;
            }
            SendFontApplyBusy();
            SetStatus("字体替换：正在处理整份演示文稿");
            // Any exception from the service is turned into a failed result, so the UI-thread
            // completion always runs and always clears the running flag.
            RunStaBackground(() =>
            {
                PresentationFontReplaceResult result;
                try
                {
                    result = _pptFeatures.ApplyThemeFontsToPresentation(request);
                }
                catch (Exception exception)
                {
                    result = new PresentationFontReplaceResult { Error = "整份演示文稿字体替换失败", FailedObjects = 1 };
                    SessionDiagnostics.Write($"fontReplace=document_request_failed exception={exception.GetType().Name} hresult=0x{exception.HResult:X8}");
                }
                BeginOnUiThread(() => CompletePresentationFontApply(request, result));
            });
        }

        /// <summary>
        /// Runs on the UI thread after a replacement and clears the running flag first, so a new
        /// request is accepted even if a later step throws.
        /// </summary>
        private void CompletePresentationFontApply(PresentationFontReplaceRequest request, PresentationFontReplaceResult result)
        {
            Interlocked.Exchange(ref _fontApplyRunning, 0);
            // Only a successful run saves the four fonts as the new defaults; a failure keeps the
            // previous settings.
            if (result.Success)
            {
                _settings.ChineseTitleFont = request.ZhTitle;
                _settings.ChineseBodyFont = request.ZhBody;
                _settings.EnglishTitleFont = request.EnTitle;
                _settings.EnglishBodyFont = request.EnBody;
                _settings.Save();
                SetStatus(
                    $"字体替换完成：标题 {result.TitleRuns} 段，正文 {result.BodyRuns} 段，" +
                    $"替换 {result.ReplacedRuns} 段，保护 {result.ProtectedRuns} 段，失败 {result.FailedObjects} 个");
            }
            else
            {
                SetStatus(string.IsNullOrWhiteSpace(result.Error)
                    ? "字体替换：未能处理当前演示文稿"
                    : $"字体替换：{result.Error}");
            }
            // The panel receives the result on success and failure alike, which ends the busy
            // state started by SendFontApplyBusy.
            SendFontApplyResult(result);
            SendUiState();
            if (result.Success)
            {
                // A rescan after success lets the panel lists reflect the fonts now used in the
                // presentation.
                QueueFontScan();
            }
        }

        private void SendFontApplyBusy()
        {
            ExecuteUiScript("window.SolveriaBridge && window.SolveriaBridge.setFontApplyBusy && window.SolveriaBridge.setFontApplyBusy(true);");
        }

        private void SendFontApplyResult(PresentationFontReplaceResult result)
        {
            // Serialized with default options, so the page sees the result's property names
            // exactly as declared.
            var payload = System.Text.Json.JsonSerializer.Serialize(result);
            ExecuteUiScript($"window.SolveriaBridge && window.SolveriaBridge.setFontApplyResult && window.SolveriaBridge.setFontApplyResult({payload});");
        }

        /// <summary>
        /// Reads theme fonts from the open presentation without creating a host instance; in
        /// preview mode or without a connection, a new ThemeFontDefaults is applied instead.
        /// </summary>
        private ThemeFontDefaults ApplyThemeFontDefaultsToSettings(bool save)
        {
            var themeFonts = !_previewMode && _pptFeatures.Connect(createIfMissing: false)
                ? _pptFeatures.GetThemeFontDefaults()
                : new ThemeFontDefaults();
            ApplyThemeFontDefaultsToSettings(themeFonts, save);
            return themeFonts;
        }

        private void ApplyThemeFontDefaultsToSettings(ThemeFontDefaults themeFonts, bool save)
        {
            // The comparison is ordinal, so a change only in letter case, such as "arial" to
            // "Arial", counts as a change and leads to a save.
            var changed = !string.Equals(_settings.ChineseTitleFont, themeFonts.ChineseTitleFont, StringComparison.Ordinal) ||
                !string.Equals(_settings.ChineseBodyFont, themeFonts.ChineseBodyFont, StringComparison.Ordinal) ||
                !string.Equals(_settings.EnglishTitleFont, themeFonts.EnglishTitleFont, StringComparison.Ordinal) ||
                !string.Equals(_settings.EnglishBodyFont, themeFonts.EnglishBodyFont, StringComparison.Ordinal);
            // The four fields are always overwritten; the save flag only controls whether the
            // settings file is written.
            _settings.ChineseTitleFont = themeFonts.ChineseTitleFont;
            _settings.ChineseBodyFont = themeFonts.ChineseBodyFont;
            _settings.EnglishTitleFont = themeFonts.EnglishTitleFont;
            _settings.EnglishBodyFont = themeFonts.EnglishBodyFont;
            if (changed && save)
            {
                _settings.Save();
            }
        }

        private void QueueFontScan()
        {
            // Only one scan runs at a time; a request made while one is running is dropped rather
            // than queued.
            if (Interlocked.CompareExchange(ref _fontScanRunning, 1, 0) != 0)
            {
                return;
            }
            // Each accepted scan gets a new id, and CompleteFontScan discards any result whose id
            // is no longer the latest.
            var requestId = Interlocked.Increment(ref _fontScanRequestId);
            SetStatus("字体替换：正在读取当前 PPT 字体");
            RunStaBackground(() =>
            {
                var fontUsage = new List<FontUsageInfo>();
                var themeFonts = new ThemeFontDefaults();
                var error = string.Empty;
                try
                {
                    // In preview mode nothing is read, and the empty usage list and default theme
                    // fonts are published as they are.
                    if (!_previewMode)
                    {
                        // A failure to read the theme fonts is only logged and does not set error,
                        // so the font list can still be published with default theme fonts.
                        if (_pptFeatures.TryGetThemeFontDefaults(out var themeFontDefaults, out var themeError))
                        {
                            themeFonts = themeFontDefaults;
                        }
                        else if (!string.IsNullOrWhiteSpace(themeError))
                        {
                            // Line breaks in the error are replaced with spaces so the log entry
                            // stays on a single line.
                            SessionDiagnostics.Write($"fontScan=theme_fonts_failed error={themeError.Replace(Environment.NewLine, " ")}");
                        }
                        if (_pptFeatures.TryScanFontUsage(out var presentationFonts, out error))
                        {
                            fontUsage.AddRange(presentationFonts);
                        }
                    }
                }
                catch (Exception exception)
                {
                    // An exception replaces any error text set by the scan with a fixed message,
                    // and the lists keep whatever was gathered before the throw.
                    error = "读取当前演示文稿字体失败";
                    SessionDiagnostics.Write($"fontScan=failed exception={exception.GetType().Name} hresult=0x{exception.HResult:X8}");
                }
                BeginOnUiThread(() => CompleteFontScan(requestId, themeFonts, fontUsage, error));
            });
        }

        private void CompleteFontScan(int requestId, ThemeFontDefaults themeFonts, IEnumerable<FontUsageInfo> fontUsage, string error)
        {
            // The flag is cleared before the id check so that a discarded stale result still frees
            // the scan for the next request.
            Interlocked.Exchange(ref _fontScanRunning, 0);
            if (requestId != _fontScanRequestId)
            {
                return;
            }
            // Theme fonts are applied and saved even when the scan reported an error, which the
            // status message below tells the user.
            ApplyThemeFontDefaultsToSettings(themeFonts, save: true);
            if (!string.IsNullOrWhiteSpace(error))
            {
                SetStatus($"字体替换：{error}，已保留可读取的主题字体");
                SessionDiagnostics.Write($"fontScan=read_failed error={error.Replace(Environment.NewLine, " ")}");
            }
            else
            {
                SetStatus("字体替换：字体列表已更新");
            }
            SendUiState();
            SendFontScanPayload(themeFonts, fontUsage, error);
        }

        private void SendFontScanPayload(ThemeFontDefaults themeFonts, IEnumerable<FontUsageInfo> fontUsage, string error = "")
        {
            // The panel receives three parts: used, holding distinct used font names; choices,
            // holding every selectable font with an estimated weight and use count; and theme,
            // holding the four theme fonts.
            var (used, choices) = BuildFontScanLists(themeFonts, fontUsage);
            var payload = System.Text.Json.JsonSerializer.Serialize(new
            {
                used,
                choices = choices.Select(choice => new
                {
                    value = choice.Value,
                    name = choice.Name,
                    displayName = choice.DisplayName,
                    weight = choice.Weight,
                    bold = choice.Bold,
                    count = choice.Occurrences
                }).ToArray(),
                theme = new
                {
                    zhTitle = themeFonts.ChineseTitleFont,
                    zhBody = themeFonts.ChineseBodyFont,
                    enTitle = themeFonts.EnglishTitleFont,
                    enBody = themeFonts.EnglishBodyFont
                },
                error
            });
            ExecuteUiScript($"window.SolveriaBridge && window.SolveriaBridge.setFontScan && window.SolveriaBridge.setFontScan({payload});");
            // The log lists every choice's display name joined by "|", so its length grows with
            // the number of fonts in the presentation.
            SessionDiagnostics.Write($"fontScan=published usedCount={used.Length} choiceCount={choices.Length} " +
                $"theme=zhTitle:{themeFonts.ChineseTitleFont}|zhBody:{themeFonts.ChineseBodyFont}|" +
                $"enTitle:{themeFonts.EnglishTitleFont}|enBody:{themeFonts.EnglishBodyFont} " +
                $"fonts={string.Join("|", choices.Select(choice => choice.DisplayName))}");
        }

        /// <summary>
        /// Returns used, the sorted distinct names found in the presentation, and choices, one
        /// entry per name ignoring case, covering both used fonts and theme fonts.
        /// </summary>
        internal static (string[] Used, FontUsageInfo[] Choices) BuildFontScanLists(
            ThemeFontDefaults? themeFonts,
            IEnumerable<FontUsageInfo> fontUsage)
        {
            // Sorting by name ignoring case, then weight, then ordinal name gives a stable order,
            // so names that differ only by case always meet the dictionary below in the same
            // sequence.
            var orderedUsed = DistinctUsableFontUsage(fontUsage)
                .OrderBy(item => item.Name, StringComparer.CurrentCultureIgnoreCase)
                .ThenBy(item => item.Weight)
                .ThenBy(item => item.Name, StringComparer.Ordinal)
                .ToArray();
            var used = DistinctUsableFontNames(orderedUsed.Select(choice => choice.Name))
                .OrderBy(name => name, StringComparer.CurrentCultureIgnoreCase)
                .ThenBy(name => name, StringComparer.Ordinal)
                .ToArray();
            // The dictionary ignores case, so "Arial" and "arial" become one choice, keeping the
            // spelling that came first in the sorted order.
            var all = new Dictionary<string, FontUsageInfo>(StringComparer.OrdinalIgnoreCase);
            foreach (var item in orderedUsed)
            {
                // A later item whose name matches an existing key ignoring case adds its
                // Occurrences through existing rather than creating a second choice.
                if (all.TryGetValue(item.Name, out var existing))
                {
                    existing.Occurrences += item.Occurrences;
                }
                else
                {
                    // Weight is re-estimated from the name alone rather than copied from the
                    // scanned item, and Bold is set when that estimate is 600 or more.
                    var weight = FontWeightMatcher.EstimateWeight(new[] { item.Name }, false);
                    all[item.Name] = new FontUsageInfo
                    {
                        Name = item.Name,
                        Weight = weight,
                        Bold = weight >= 600,
                        DisplayName = item.Name,
                        Value = item.Name,
                        Occurrences = item.Occurrences
                    };
                }
            }
            // A null themeFonts is treated as defaults; theme fonts not already present are added
            // with Occurrences 0, so they can be chosen without appearing in used.
            foreach (var name in DistinctUsableFontNames((themeFonts ?? new ThemeFontDefaults()).AllFonts()))
            {
                if (!all.ContainsKey(name))
                {
                    var weight = FontWeightMatcher.EstimateWeight(new[] { name }, false);
                    all[name] = new FontUsageInfo { Name = name, Weight = weight, Bold = weight >= 600, DisplayName = name, Value = name, Occurrences = 0 };
                }
            }
            // The final sort ignores case and breaks ties by ordinal order, matching the order
            // used for the used list.
            var choices = all.Values
                .OrderBy(item => item.Name, StringComparer.CurrentCultureIgnoreCase)
                .ThenBy(item => item.Name, StringComparer.Ordinal)
                .ToArray();
            return (used, choices);
        }
    }
}
