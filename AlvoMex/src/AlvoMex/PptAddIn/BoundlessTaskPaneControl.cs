using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using AlvoMex.PptAddIn.Bridge;

namespace AlvoMex.PptAddIn
{
    /// <summary>
    /// A docked user control that owns its runtime client, timer, attachment thumbnails and current
    /// reference preview, and releases all of them in its Disposed handler.
    /// </summary>
    internal sealed class BoundlessTaskPaneControl : UserControl
    {
        /// <summary>
        /// Font family for bold text. LabelFor picks it whenever the style is Bold, and the tab and
        /// action buttons always use it.
        /// </summary>
        private const string TitleFont = "Microsoft YaHei UI";
        /// <summary>
        /// Font family for regular body text, used by LabelFor for every non-bold label and by the
        /// prompt box.
        /// </summary>
        private const string BodyFont = "Microsoft YaHei UI Light";
        /// <summary>
        /// Default instruction, used both as the prompt's cue banner and as the text of the "refine
        /// current page" suggestion.
        /// </summary>
        private const string DefaultPrompt = "让当前页层级更清晰，并统一品牌网格与对齐方式";
        /// <summary>
        /// Rebuild instruction. It becomes the cue banner whenever attachments exist, and the
        /// rebuild chip and suggestion row fill the prompt with it.
        /// </summary>
        private const string RebuildPrompt = "按参考文件逐页复刻为可编辑 PPT：先创建目录和页面骨架，再流式重建每一页";
        /// <summary>
        /// Win32 edit-control message that sets the grey placeholder text, sent through the
        /// SendMessage import in ApplyPromptCueBanner.
        /// </summary>
        private const int EmSetCueBanner = 0x1501;
        private readonly BoundlessRuntimeClient runtime = new BoundlessRuntimeClient();
        private readonly BoundlessExperimentalEntitlementGate entitlementGate;
        private readonly Action entitlementRevokedCallback;
        /// <summary>
        /// Status poll period of 1600 ms. Each tick checks the lease before it refreshes, so a
        /// revoked lease stops polling on the next tick.
        /// </summary>
        private readonly System.Windows.Forms.Timer statusTimer = new System.Windows.Forms.Timer { Interval = 1600 };
        private readonly Label documentLabel = LabelFor("等待连接 PowerPoint", 9F, FontStyle.Regular, TextSecondary);
        private readonly Label connectionLabel = LabelFor("● 正在连接", 9F, FontStyle.Bold, TextSecondary);
        private readonly Label pageLabel = LabelFor("第 -- / -- 页", 8.5F, FontStyle.Regular, TextSecondary);
        private readonly Label elapsedLabel = LabelFor("就绪", 8.5F, FontStyle.Regular, TextSecondary);
        private readonly FlowLayoutPanel contentFlow = new FlowLayoutPanel();
        private readonly TextBox prompt = new TextBox();
        private readonly Button executeButton = new Button();
        private readonly Button cancelButton = new Button();
        private readonly Button chatTab = new Button();
        private readonly Button createTab = new Button();
        private readonly Button historyTab = new Button();
        private readonly Button testingTab = new Button();
        private readonly Button preserveButton = new Button();
        private readonly Button quickActionButton = new Button();
        private readonly Button attachmentActionButton = new Button();
        private readonly FlowLayoutPanel promptAttachmentStrip = new FlowLayoutPanel();
        private readonly FlowLayoutPanel quickPromptStrip = new FlowLayoutPanel();
        /// <summary>
        /// Attachments owned by the pane. At most eight are accepted, each one disposes its own
        /// thumbnail, and the first one feeds the reference cards when the runtime has not sent a
        /// preview yet.
        /// </summary>
        private readonly List<AttachmentItem> attachments = new List<AttachmentItem>();
        private readonly List<HistoryItem> history = new List<HistoryItem>();
        /// <summary>
        /// Source of truth for the chat bubbles. SyncConversation replaces it wholesale from
        /// runtime data, while local placeholder edits only ever overwrite or append its last
        /// items.
        /// </summary>
        private readonly List<ConversationItem> conversation = new List<ConversationItem>();
        private TableLayoutPanel rootLayout;
        private TableLayoutPanel headerLayout;
        private TableLayoutPanel tabsLayout;
        private TableLayoutPanel contextLayout;
        private TableLayoutPanel actionLayout;
        private TableLayoutPanel statusLayout;
        private Panel contentHost;
        private Panel promptHost;
        private Label headerTitleLabel;
        private Button menuButton;
        private Button currentPageButton;
        private TableLayoutPanel promptLayout;
        /// <summary>
        /// Current section key. The code compares it with "chat", "create" and "testing"; the cue
        /// text and the in-place bubble reconciliation depend on it.
        /// </summary>
        private string activeSection = "chat";
        /// <summary>
        /// Non-null exactly while a run is in flight. Setting it before the first await in
        /// SendPromptAsync is what keeps a second run from starting, and status polling skips while
        /// it is set.
        /// </summary>
        private CancellationTokenSource activeRun;
        private DateTime runStartedAt;
        private bool preserveSettings = true;
        /// <summary>
        /// Re-entrancy guard for ShowRuntimeStatusAsync, so that timer ticks overlapping a slow
        /// runtime call are dropped rather than queued.
        /// </summary>
        private bool refreshing;
        private bool quickPromptsVisible;
        /// <summary>
        /// Run progress from 0 to 1. InferProgress only ever raises it, and completion sets it to
        /// exactly 1.
        /// </summary>
        private double progressValue;
        private string progressMessage = "准备读取参考文件";
        /// <summary>
        /// The rendered* fields are a snapshot of the reference state the progress card last drew.
        /// ReferenceCardStateChanged compares incoming updates against this snapshot so the card is
        /// rewritten only when something visible changes.
        /// </summary>
        private string renderedReferenceName = string.Empty;
        private string renderedReferenceStage = string.Empty;
        private int renderedReferencePageIndex;
        private int renderedReferencePageCount;
        private string renderedReferencePreviewPath = string.Empty;
        /// <summary>
        /// The active* fields hold the latest merged reference state from the runtime. Blank or
        /// zero values in an update leave them unchanged, and ResetReferenceProgress clears them at
        /// the start of each run.
        /// </summary>
        private string activeReferenceName = string.Empty;
        private string activeReferenceStage = string.Empty;
        private int activeReferencePageIndex;
        private int activeReferencePageCount;
        private string activeReferencePreviewPath = string.Empty;
        /// <summary>
        /// Bitmap copied from the runtime's preview file and owned by this control. The progress
        /// card shows it by reference, so a replacement disposes the old one only after the field
        /// has been swapped.
        /// </summary>
        private Image activeReferencePreview;
        private bool diagnosticWindowVisible;
        /// <summary>
        /// Blocks the diagnostic toggle while a request is pending. Revocation also sets it and
        /// nothing clears it afterwards, so the toggle stays locked.
        /// </summary>
        private bool diagnosticToggleBusy;
        private string diagnosticStatus = "Runtime 默认仅在后台运行";
        /// <summary>
        /// Set only around the worker-thread lease refresh, so concurrent callers fall back to the
        /// current lease instead of starting a second refresh.
        /// </summary>
        private bool entitlementRefreshInProgress;
        /// <summary>
        /// One-way flag. Once true, CanMutateUi returns false and every UI update path exits early.
        /// </summary>
        private bool entitlementRevoked;

        /// <summary>
        /// Both dependencies are required. The order after the null checks matters: the layout must
        /// exist before the resize handler, the file-drop wiring and the first
        /// ShowConversationSection can run.
        /// </summary>
        public BoundlessTaskPaneControl(BoundlessExperimentalEntitlementGate entitlementGate, Action entitlementRevokedCallback)
        {
            this.entitlementGate = entitlementGate
                ?? throw new ArgumentNullException("entitlementGate");
            this.entitlementRevokedCallback = entitlementRevokedCallback
                ?? throw new ArgumentNullException("entitlementRevokedCallback");
            AutoScaleMode = AutoScaleMode.Dpi;
            BackColor = Color.White;
            MinimumSize = Size.Empty;
            Dock = DockStyle.Fill;
            AllowDrop = true;
            // Double buffering with all painting in WM_PAINT reduces flicker when the content flow
            // is cleared and rebuilt.
            SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            BuildUi();
            // Layout is applied immediately and again through BeginInvoke after the current
            // message is handled. BeginInvoke needs a window handle, so the second pass is skipped
            // before the handle exists or after disposal.
            SizeChanged += delegate
            {
                ApplyResponsiveLayout();
                if (IsHandleCreated && !IsDisposed)
                {
                    BeginInvoke((Action)ApplyResponsiveLayout);
                }
            };
            // Seeds a greeting bubble so the pane is not empty before the first status sync.
            // SyncConversation replaces it once the runtime returns any turns.
            conversation.Add(new ConversationItem("无界 OS", "当前页面已就绪。你可以让我优化版式、重构信息层级，或按参考图创建可编辑设计。", DateTime.Now, false));
            ShowConversationSection();
            // Runs after BuildUi so every existing child gets the drag handlers. EnableFileDrop
            // also hooks ControlAdded, so the cards rebuilt later accept drops too.
            EnableFileDrop(this);
            // Periodic refresh uses GetStatusAsync (sync is false). The lease check comes first,
            // so a lapsed lease triggers revocation instead of a status call.
            statusTimer.Tick += async delegate
            {
                if (await EnsureEntitlementLeaseAsync())
                {
                    await RefreshStatusAsync(false);
                }
            };
            // Polling starts on Load, and an immediate full sync follows so the first status
            // appears without waiting 1.6 seconds for the timer.
            Load += async delegate
            {
                statusTimer.Start();
                if (await EnsureEntitlementLeaseAsync())
                {
                    await RefreshStatusAsync(true);
                }
            };
            // Tear-down order: stop polling, cancel any run through its token, then free the
            // attachment thumbnails, the preview bitmap and the runtime client. After this,
            // CanMutateUi makes in-flight continuations exit.
            Disposed += delegate
            {
                statusTimer.Stop();
                if (activeRun != null)
                {
                    activeRun.Cancel();
                }
                foreach (var item in attachments)
                {
                    item.Dispose();
                }
                if (activeReferencePreview != null)
                {
                    activeReferencePreview.Dispose();
                }
                runtime.Dispose();
            };
        }

        /// <summary>
        /// Six rows: header 58 px, tabs 42, context bar 40, content filling the remainder, prompt
        /// dock 194 and status bar 34. ApplyResponsiveLayout runs last because it reads the layout
        /// fields that the Build* methods assign.
        /// </summary>
        private void BuildUi()
        {
            rootLayout = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                BackColor = Color.White,
                ColumnCount = 1,
                RowCount = 6,
                Padding = Padding.Empty,
            };
            rootLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 58));
            rootLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 42));
            rootLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 40));
            rootLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            rootLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 194));
            rootLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 34));
            Controls.Add(rootLayout);
            rootLayout.Controls.Add(BuildHeader(), 0, 0);
            rootLayout.Controls.Add(BuildTabs(), 0, 1);
            rootLayout.Controls.Add(BuildContextBar(), 0, 2);
            rootLayout.Controls.Add(BuildContent(), 0, 3);
            rootLayout.Controls.Add(BuildPromptDock(), 0, 4);
            rootLayout.Controls.Add(BuildStatusBar(), 0, 5);
            ApplyResponsiveLayout();
        }

        /// <summary>
        /// Three columns: the title takes the free width, the connection label sits in the middle
        /// and the menu button sits at the right. ApplyResponsiveLayout later turns the auto-sized
        /// middle column into a fixed width chosen by breakpoint.
        /// </summary>
        private Control BuildHeader()
        {
            var table = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 3,
                RowCount = 1,
                BackColor = Color.White,
                Padding = new Padding(18, 8, 12, 4),
                Margin = Padding.Empty,
            };
            headerLayout = table;
            table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            table.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            table.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 34));

            var title = LabelFor("AI 设计助手", 12F, FontStyle.Bold, TextPrimary);
            headerTitleLabel = title;
            title.Dock = DockStyle.Fill;
            title.TextAlign = ContentAlignment.MiddleLeft;
            title.Margin = Padding.Empty;
            table.Controls.Add(title, 0, 0);
            connectionLabel.AutoSize = false;
            connectionLabel.Dock = DockStyle.Fill;
            connectionLabel.TextAlign = ContentAlignment.MiddleRight;
            connectionLabel.Margin = new Padding(0, 9, 6, 0);
            table.Controls.Add(connectionLabel, 1, 0);

            var menu = new Button { Text = "···", Dock = DockStyle.Fill, Margin = Padding.Empty };
            menuButton = menu;
            StyleTab(menu, "···", false);
            menu.Font = new Font(TitleFont, 10F, FontStyle.Bold);
            menu.AccessibleName = "对话菜单";
            // A new context menu and font are built on every click. They are disposed through
            // BeginInvoke after Closed, so neither is freed inside the strip's own event dispatch.
            menu.Click += delegate
            {
                var menuFont = new Font(TitleFont, 9F);
                var actions = new ContextMenuStrip { Font = menuFont };
                // Only a confirmed new conversation clears the prompt. If the status fetch that
                // follows returns null, the local bubble list is left as it was.
                actions.Items.Add("开始新对话", null, async delegate
                {
                    if (await runtime.StartNewConversationAsync())
                    {
                        var status = await runtime.GetStatusAsync();
                        if (status != null)
                        {
                            SyncConversation(status.Conversation);
                        }

                        prompt.Clear();
                        ShowConversationSection();
                        prompt.Focus();
                    }
                });
                // Thumbnails are disposed before the list is cleared. The conversation section is
                // then rebuilt, so no card is left showing a disposed thumbnail.
                actions.Items.Add("清空参考文件", null, delegate
                {
                    foreach (AttachmentItem attachment in attachments)
                    {
                        attachment.Dispose();
                    }
                    attachments.Clear();
                    RefreshPromptAttachmentStrip();
                    ApplyPromptCueBanner();
                    ShowConversationSection();
                });
                actions.Closed += delegate
                {
                    BeginInvoke((Action)delegate
                    {
                        actions.Dispose();
                        menuFont.Dispose();
                    });
                };
                actions.Show(menu, new Point(0, menu.Height));
            };
            table.Controls.Add(menu, 2, 0);
            return table;
        }

        /// <summary>
        /// Copies the embedded image into a new Bitmap so the resource stream can close; a GDI+
        /// image loaded from a stream otherwise needs that stream kept open. The copy is disposed
        /// along with its PictureBox, and any failure, including a missing resource, falls back to
        /// a drawn BrandMark.
        /// </summary>
        private static Control CreateBrandMark()
        {
            try
            {
                using (var stream = typeof(BoundlessTaskPaneControl).Assembly.GetManifestResourceStream(
                    "AlvoMex.PptAddIn.Assets.BoundlessMark.png"))
                {
                    if (stream == null)
                    {
                        throw new FileNotFoundException("内嵌品牌图形不存在。");
                    }

                    using (var loaded = Image.FromStream(stream, true, true))
                    {
                        Image copy = new Bitmap(loaded);
                        var picture = new PictureBox
                        {
                            Size = new Size(36, 36),
                            BackColor = Color.White,
                            SizeMode = PictureBoxSizeMode.Zoom,
                            Image = copy,
                        };
                        picture.Disposed += delegate { copy.Dispose(); };
                        return picture;
                    }
                }
            }
            catch
            {
                return new BrandMark
                {
                    Size = new Size(36, 36),
                    BackColor = Accent
                };
            }
        }

        /// <summary>
        /// Two equal-width tabs. The selected one gets a white background and the other the canvas
        /// colour, and SwitchSection keeps that pairing.
        /// </summary>
        private Control BuildTabs()
        {
            var table = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 2,
                RowCount = 1,
                BackColor = Color.White,
                Padding = new Padding(18, 0, 18, 0),
            };
            tabsLayout = table;
            table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            StyleTab(chatTab, "对话", true);
            StyleTab(createTab, "创作", false);
            chatTab.BackColor = Color.White;
            createTab.BackColor = Canvas;
            chatTab.Click += delegate
            {
                SwitchSection("chat");
            };
            createTab.Click += delegate
            {
                SwitchSection("create");
            };
            table.Controls.Add(chatTab, 0, 0);
            table.Controls.Add(createTab, 1, 0);
            return table;
        }

        /// <summary>
        /// The page button forces a full sync refresh on demand. The preserve button flips
        /// preserveSettings, which decides whether SendPromptAsync appends the preservation clause
        /// to the instruction.
        /// </summary>
        private Control BuildContextBar()
        {
            var table = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 2,
                RowCount = 1,
                BackColor = Color.White,
                Padding = new Padding(18, 0, 18, 2),
                Margin = Padding.Empty,
            };
            contextLayout = table;
            table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            table.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            var pageButton = new Button { Text = "当前页", Dock = DockStyle.Left, Width = 86, Margin = Padding.Empty };
            currentPageButton = pageButton;
            StyleTab(pageButton, "当前页", false);
            pageButton.TextAlign = ContentAlignment.MiddleLeft;
            pageButton.Click += async delegate { await RefreshStatusAsync(true); };
            table.Controls.Add(pageButton, 0, 0);

            preserveButton.Text = "保留设置";
            preserveButton.Width = 88;
            preserveButton.Margin = Padding.Empty;
            StyleTab(preserveButton, "保留设置", true);
            preserveButton.Click += delegate
            {
                preserveSettings = !preserveSettings;
                // In narrow panes ApplyResponsiveLayout overwrites this text with the short form,
                // computed from the same flag.
                preserveButton.Text = preserveSettings ? "保留设置" : "允许重构";
                preserveButton.ForeColor = preserveSettings ? Accent : TextSecondary;
            };
            table.Controls.Add(preserveButton, 1, 0);
            return table;
        }

        /// <summary>
        /// The flow panel stacks children top-down without wrapping. FlowLayoutPanel does not
        /// stretch children, so ResizeFlowChildren sets every child's width whenever the flow
        /// resizes.
        /// </summary>
        private Control BuildContent()
        {
            var host = new Panel
            {
                Dock = DockStyle.Fill,
                BackColor = Color.White,
                Padding = new Padding(18, 8, 12, 6),
            };
            contentHost = host;
            contentFlow.Dock = DockStyle.Fill;
            contentFlow.FlowDirection = FlowDirection.TopDown;
            contentFlow.WrapContents = false;
            contentFlow.AutoScroll = true;
            contentFlow.BackColor = Color.White;
            contentFlow.Padding = new Padding(2, 0, 4, 8);
            contentFlow.SizeChanged += delegate { ResizeFlowChildren(); };
            host.Controls.Add(contentFlow);
            return host;
        }

        /// <summary>
        /// A rounded card holds four rows: the attachment strip (34 px, collapsed to 0 when there
        /// are no attachments), the prompt filling the rest, the quick-prompt strip (30) and the
        /// action row (40).
        /// </summary>
        private Control BuildPromptDock()
        {
            var host = new Panel
            {
                Dock = DockStyle.Fill,
                BackColor = Color.White,
                Padding = new Padding(14, 4, 14, 8),
            };
            promptHost = host;

            var card = new RoundedPanel
            {
                Dock = DockStyle.Fill,
                BackColor = Color.White,
                BorderColor = Border,
                BorderWidth = 1,
                Radius = 14,
                Padding = new Padding(12, 7, 12, 8),
            };
            host.Controls.Add(card);

            var layout = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 4,
            };
            promptLayout = layout;
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 34));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 30));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 40));
            card.Controls.Add(layout);

            promptAttachmentStrip.Dock = DockStyle.Fill;
            promptAttachmentStrip.FlowDirection = FlowDirection.LeftToRight;
            promptAttachmentStrip.WrapContents = false;
            promptAttachmentStrip.AutoScroll = true;
            promptAttachmentStrip.BackColor = Color.White;
            promptAttachmentStrip.Padding = Padding.Empty;
            layout.Controls.Add(promptAttachmentStrip, 0, 0);
            // Runs after promptLayout is assigned, so the empty-list case can already collapse row
            // 0.
            RefreshPromptAttachmentStrip();

            prompt.BorderStyle = BorderStyle.None;
            prompt.Multiline = true;
            prompt.ScrollBars = ScrollBars.Vertical;
            prompt.Font = new Font(BodyFont, 10.2F);
            prompt.ForeColor = TextPrimary;
            prompt.BackColor = Color.White;
            prompt.Dock = DockStyle.Fill;
            prompt.Clear();
            // The cue banner can only be sent to an existing edit window, so it is applied when
            // the handle is created and again whenever attachments or the section change.
            prompt.HandleCreated += delegate { ApplyPromptCueBanner(); };
            // Enter sends the prompt and Shift+Enter inserts a newline; PromptOnKeyDown makes the
            // distinction.
            prompt.KeyDown += PromptOnKeyDown;
            layout.Controls.Add(prompt, 0, 1);

            quickPromptStrip.Dock = DockStyle.Fill;
            quickPromptStrip.WrapContents = false;
            quickPromptStrip.FlowDirection = FlowDirection.LeftToRight;
            quickPromptStrip.Padding = Padding.Empty;
            quickPromptStrip.BackColor = Color.White;
            quickPromptStrip.Visible = false;
            quickPromptStrip.Controls.Add(CreateChip("优化层级"));
            quickPromptStrip.Controls.Add(CreateChip("统一视觉"));
            quickPromptStrip.Controls.Add(CreateChip("参考图复刻"));
            layout.Controls.Add(quickPromptStrip, 0, 2);

            // The first column is a spacer that absorbs the free width, which keeps the three
            // buttons right-aligned.
            var actions = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 4,
                RowCount = 1,
                Margin = Padding.Empty,
                Padding = Padding.Empty,
            };
            actionLayout = actions;
            actions.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            actions.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 56));
            actions.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 56));
            actions.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 64));
            cancelButton.Text = "停止";
            cancelButton.Width = 54;
            StyleAction(cancelButton, false);
            cancelButton.Dock = DockStyle.None;
            cancelButton.Height = 34;
            cancelButton.Enabled = false;
            cancelButton.Visible = false;
            cancelButton.Click += async delegate
            {
                await CancelAsync();
            };
            executeButton.Text = "发送";
            executeButton.Width = 58;
            StyleAction(executeButton, true);
            executeButton.Dock = DockStyle.None;
            executeButton.Height = 34;
            executeButton.Click += async delegate
            {
                await ExecuteAsync();
            };
            quickActionButton.Text = "快捷";
            quickActionButton.Width = 56;
            StyleAction(quickActionButton, false);
            quickActionButton.Dock = DockStyle.None;
            quickActionButton.Height = 34;
            quickActionButton.Click += delegate
            {
                quickPromptsVisible = !quickPromptsVisible;
                quickPromptStrip.Visible = quickPromptsVisible;
            };
            attachmentActionButton.Text = "素材";
            attachmentActionButton.Width = 56;
            StyleAction(attachmentActionButton, false);
            attachmentActionButton.Dock = DockStyle.None;
            attachmentActionButton.Height = 34;
            attachmentActionButton.Click += delegate { SelectAttachments(); };
            actions.Controls.Add(attachmentActionButton, 1, 0);
            actions.Controls.Add(quickActionButton, 2, 0);
            actions.Controls.Add(executeButton, 3, 0);
            // Execute and cancel are both assigned to the last column. SendPromptAsync shows
            // exactly one of them at a time and swaps them back in its finally block.
            actions.Controls.Add(cancelButton, 3, 0);
            layout.Controls.Add(actions, 0, 3);
            return host;
        }

        /// <summary>
        /// Document name, page and elapsed time split 55/25/20 percent. ApplyResponsiveLayout
        /// switches to 48/30/22 in narrow panes, which also sums to 100.
        /// </summary>
        private Control BuildStatusBar()
        {
            var status = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 3,
                RowCount = 1,
                BackColor = Color.White,
                Padding = new Padding(14, 0, 14, 0),
            };
            statusLayout = status;
            status.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 55));
            status.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 25));
            status.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 20));
            documentLabel.Dock = DockStyle.Fill;
            documentLabel.AutoEllipsis = true;
            documentLabel.TextAlign = ContentAlignment.MiddleLeft;
            pageLabel.Dock = DockStyle.Fill;
            pageLabel.TextAlign = ContentAlignment.MiddleCenter;
            elapsedLabel.Dock = DockStyle.Fill;
            elapsedLabel.TextAlign = ContentAlignment.MiddleRight;
            status.Controls.Add(documentLabel, 0, 0);
            status.Controls.Add(pageLabel, 1, 0);
            status.Controls.Add(elapsedLabel, 2, 0);
            return status;
        }

        /// <summary>
        /// Both tabs end in the conversation view. The section only changes the tab styling and the
        /// cue text that ApplyPromptCueBanner picks.
        /// </summary>
        private void SwitchSection(string section)
        {
            activeSection = section;
            StyleTab(chatTab, "对话", section == "chat");
            StyleTab(createTab, "创作", section == "create");
            chatTab.BackColor = section == "chat" ? Color.White : Canvas;
            createTab.BackColor = section == "create" ? Color.White : Canvas;
            ApplyPromptCueBanner();
            ShowConversationSection();
        }

        /// <summary>
        /// Cue precedence: any attachment selects the rebuild prompt, then the create section
        /// selects its own text, otherwise the default prompt is used. A zero wParam means the
        /// banner hides while the box has focus.
        /// </summary>
        private void ApplyPromptCueBanner()
        {
            if (!prompt.IsHandleCreated)
            {
                return;
            }

            string cue = attachments.Count > 0
                ? RebuildPrompt
                : activeSection == "create"
                    ? "创建一页内容清晰、图文并茂且可编辑的演示页面"
                    : DefaultPrompt;
            SendMessage(prompt.Handle, EmSetCueBanner, IntPtr.Zero, cue);
        }

        /// <summary>
        /// Rebuilds the whole chat view from state. The progress card appears only when there is a
        /// preview or an attachment. Recording the rendered snapshot here keeps
        /// ReferenceCardStateChanged from reporting a change the card already shows.
        /// </summary>
        private void ShowConversationSection()
        {
            contentFlow.SuspendLayout();
            ClearContentFlow();
            if (activeReferencePreview != null || attachments.Count > 0)
            {
                contentFlow.Controls.Add(CreateReferenceProgressCard());
            }
            CaptureRenderedReferenceState();
            foreach (ConversationItem item in conversation)
            {
                contentFlow.Controls.Add(CreateConversationBubble(item));
            }
            contentFlow.ResumeLayout();
            ResizeFlowChildren();
            // The newest item is scrolled into view so streamed replies stay visible; an empty
            // flow is skipped.
            if (contentFlow.Controls.Count > 0)
            {
                contentFlow.ScrollControlIntoView(contentFlow.Controls[contentFlow.Controls.Count - 1]);
            }
        }

        /// <summary>
        /// The side is decided by matching Role against the user role string, and the same test is
        /// used in ReconcileConversationSection and SyncConversation. The starting height is a
        /// rough estimate that uses integer division: 40 characters give 40/18 = 2, so 50 + 50 =
        /// 100 px. ResizeFlowChildren later measures the real text height.
        /// </summary>
        private Control CreateConversationBubble(ConversationItem item)
        {
            bool user = string.Equals(item.Role, "你", StringComparison.Ordinal);
            bool narrow = ClientSize.Width < 400;
            var bubble = new RoundedPanel
            {
                Name = "ConversationBubble",
                Height = Math.Max(78, 50 + item.Message.Length / 18 * 25),
                Radius = 14,
                BorderWidth = 0,
                BackColor = user ? AccentSoft : Color.White,
                Padding = new Padding(14, 10, 14, 10),
                Margin = user
                    ? new Padding(narrow ? 20 : 36, 0, 0, 12)
                    : new Padding(0, 0, narrow ? 10 : 26, 12),
                Tag = user,
            };
            if (!user)
            {
                bubble.BorderWidth = 1;
                bubble.BorderColor = Border;
            }

            var layout = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 2,
                Margin = Padding.Empty,
            };
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 24));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            // The fixed names on the meta and message labels are what ReconcileConversationSection
            // searches for to update text in place.
            var meta = LabelFor(item.Role + " · " + item.At.ToString("HH:mm"), 8.5F, FontStyle.Regular, user ? TextSecondary : Accent);
            meta.Name = "ConversationMeta";
            meta.Dock = DockStyle.Fill;
            meta.TextAlign = ContentAlignment.MiddleLeft;
            meta.Margin = Padding.Empty;
            var message = LabelFor(item.Message, 10.2F, FontStyle.Regular, TextPrimary);
            message.Name = "ConversationMessage";
            message.Dock = DockStyle.Fill;
            message.TextAlign = ContentAlignment.TopLeft;
            message.Margin = Padding.Empty;
            message.AutoEllipsis = false;
            layout.Controls.Add(meta, 0, 0);
            layout.Controls.Add(message, 0, 1);
            bubble.Controls.Add(layout);
            return bubble;
        }

        /// <summary>
        /// The preview image is shared rather than copied, because PictureBox does not dispose its
        /// Image. Ownership stays with activeReferencePreview or the first attachment. The control
        /// names here are the keys UpdateReferenceProgressCard uses to find and rewrite the parts.
        /// </summary>
        private Control CreateReferenceProgressCard()
        {
            Image preview = activeReferencePreview
                ?? (attachments.Count > 0 ? attachments[0].Thumbnail : null);
            bool narrow = ClientSize.Width < 540;
            var card = new RoundedPanel
            {
                Name = "ReferenceProgressCard",
                Height = activeReferencePreview == null ? 78 : (narrow ? 84 : 136),
                Radius = 12,
                BackColor = Canvas,
                BorderColor = Border,
                BorderWidth = 1,
                Margin = new Padding(0, 0, 0, 12),
            };

            var thumb = new PictureBox
            {
                Name = "ReferenceProgressPreview",
                Location = new Point(10, 10),
                Size = activeReferencePreview == null ? new Size(58, 58) : (narrow ? new Size(92, 58) : new Size(174, 108)),
                BackColor = Color.FromArgb(241, 245, 249),
                SizeMode = PictureBoxSizeMode.Zoom,
                Image = preview,
            };
            card.Controls.Add(thumb);

            var title = LabelFor(
                !string.IsNullOrWhiteSpace(activeReferenceName)
                    ? activeReferenceName
                    : (attachments.Count > 0 ? attachments[0].Name : "正在读取参考文件"),
                9F,
                FontStyle.Bold,
                TextPrimary);
            title.Name = "ReferenceProgressTitle";
            title.Location = new Point(thumb.Right + 12, 14);
            title.AutoSize = false;
            title.Height = 24;
            title.AutoEllipsis = true;
            card.Controls.Add(title);

            // Detail text is the stage plus a page counter when the count is known: stage S, page
            // 3 of 10 gives "S · 3/10". UpdateReferenceProgressCard repeats this rule, so the two
            // must stay in step.
            var detail = LabelFor(
                !string.IsNullOrWhiteSpace(activeReferenceStage)
                    ? activeReferenceStage + (activeReferencePageCount > 0
                        ? string.Format(" · {0}/{1}", activeReferencePageIndex, activeReferencePageCount)
                        : string.Empty)
                    : "将在对话中持续显示当前处理页",
                8.5F,
                FontStyle.Regular,
                TextSecondary);
            detail.Name = "ReferenceProgressDetail";
            detail.Location = new Point(thumb.Right + 12, 44);
            detail.AutoSize = false;
            detail.Height = 48;
            card.Controls.Add(detail);

            // Labels are placed absolutely, so their widths follow the card on each resize, with a
            // 90 px minimum.
            card.Resize += delegate
            {
                title.Width = Math.Max(90, card.ClientSize.Width - title.Left - 12);
                detail.Width = Math.Max(90, card.ClientSize.Width - detail.Left - 12);
            };
            return card;
        }

        /// <summary>
        /// Design view: a heading, then either the first attachment's card or a drop zone, then
        /// three fixed suggestion rows whose Apply buttons run their instruction immediately.
        /// </summary>
        private void ShowDesignSection()
        {
            contentFlow.SuspendLayout();
            ClearContentFlow();
            AddSectionHeading("设计协作", "先看到正在处理什么，再持续看到写入结果");
            if (attachments.Count > 0)
            {
                contentFlow.Controls.Add(CreateActiveReferenceCard(attachments[0]));
            }
            else
            {
                contentFlow.Controls.Add(CreateDropZoneCard(false));
            }
            AddSubsectionLabel("可直接执行");
            contentFlow.Controls.Add(CreateSuggestionRow(
                "01",
                "复刻为可编辑 PPT",
                "读取 PDF、PPT 或图片，先建目录与页面骨架，再逐页重建。",
                RebuildPrompt));
            contentFlow.Controls.Add(CreateSuggestionRow(
                "02",
                "统一整套视觉语言",
                "保留内容关系，统一标题、网格、图像比例、LOGO 与字重。",
                "统一整套文稿的视觉语言和网格，但保留每页内容关系与构图创造力"));
            contentFlow.Controls.Add(CreateSuggestionRow(
                "03",
                "精修当前页面",
                "检查层级、水平线、留白、对齐和视觉重心。",
                DefaultPrompt));
            contentFlow.ResumeLayout();
            ResizeFlowChildren();
        }

        /// <summary>
        /// Assets view: a compact drop zone, then one row per attachment, or an explanatory row
        /// when the list is empty.
        /// </summary>
        private void ShowAssetsSection()
        {
            contentFlow.SuspendLayout();
            ClearContentFlow();
            AddSectionHeading("参考文件", "支持 PDF、PPT、PPTX、PNG、JPG、WEBP；也可直接拖入");
            contentFlow.Controls.Add(CreateDropZoneCard(true));
            if (attachments.Count == 0)
            {
                contentFlow.Controls.Add(CreateInfoRow("文件会如何处理", "图片保留视觉信息；PPT 与 PDF 按页面读取。执行时会显示当前目标页，并把结果写成可编辑对象。"));
            }
            else
            {
                foreach (AttachmentItem item in attachments)
                {
                    contentFlow.Controls.Add(CreateAttachmentRow(item));
                }
            }
            contentFlow.ResumeLayout();
            ResizeFlowChildren();
        }

        /// <summary>
        /// History view lists runs newest first by reversing the append-ordered list, without
        /// changing the list itself.
        /// </summary>
        private void ShowHistorySection()
        {
            contentFlow.SuspendLayout();
            ClearContentFlow();
            AddSectionHeading("执行历史", "当前 PowerPoint 会话中的后台任务");
            if (history.Count == 0)
            {
                contentFlow.Controls.Add(CreateInfoRow("还没有执行记录", "添加参考文件或输入设计要求后，演示无界会在后台流式写入当前文稿。"));
            }
            else
            {
                foreach (HistoryItem item in history.AsEnumerable().Reverse())
                {
                    contentFlow.Controls.Add(CreateHistoryRow(item));
                }
            }
            contentFlow.ResumeLayout();
            ResizeFlowChildren();
        }

        private void ShowTestingSection()
        {
            contentFlow.SuspendLayout();
            ClearContentFlow();
            AddSectionHeading("测试功能", "正式使用时保持关闭；只在排查 Runtime 或模型配置时临时开启");
            contentFlow.Controls.Add(CreateDiagnosticWindowCard());
            contentFlow.Controls.Add(CreateInfoRow(
                "内嵌模式",
                "关闭桌面诊断界面后，Runtime 不显示窗口、不占任务栏，也不提供托盘打开入口；PPT 内嵌面板和后台写入仍会继续工作。"));
            contentFlow.ResumeLayout();
            ResizeFlowChildren();
        }

        /// <summary>
        /// The toggle starts from diagnosticWindowVisible and is disabled while a request is
        /// pending. Its Checked value is set before the handler is attached, so building the card
        /// raises no request.
        /// </summary>
        private Control CreateDiagnosticWindowCard()
        {
            var card = new RoundedPanel
            {
                Height = 118,
                BackColor = Color.White,
                BorderColor = Border,
                BorderWidth = 1,
                Radius = 9,
                Margin = new Padding(0, 0, 0, 8),
            };

            var title = LabelFor("桌面诊断界面", 9.5F, FontStyle.Bold, TextPrimary);
            title.Location = new Point(14, 14);
            title.AutoSize = true;
            card.Controls.Add(title);
            var description = LabelFor(
                "临时显示完整 Runtime 工作台，用于查看日志、模型和连接状态。关闭后立即回到纯内嵌模式。",
                8.2F,
                FontStyle.Regular,
                TextSecondary);
            description.Location = new Point(14, 42);
            description.AutoSize = false;
            description.Height = 42;
            card.Controls.Add(description);
            var status = LabelFor(diagnosticStatus, 7.8F, FontStyle.Regular,
                diagnosticWindowVisible ? Accent : TextMuted);
            status.Location = new Point(14, 91);
            status.AutoSize = true;
            card.Controls.Add(status);

            var toggle = new ToggleSwitch
            {
                Checked = diagnosticWindowVisible,
                Enabled = !diagnosticToggleBusy,
                Size = new Size(46, 24),
                AccentColor = Accent,
                OffColor = Color.FromArgb(205, 211, 221),
                Cursor = Cursors.Hand,
            };
            toggle.CheckedChanged += async delegate
            {
                // Ignores changes that match the known state or arrive while busy, so only a real
                // user flip reaches SetDiagnosticWindowAsync.
                if (diagnosticToggleBusy || toggle.Checked == diagnosticWindowVisible)
                {
                    return;
                }
                await SetDiagnosticWindowAsync(toggle.Checked);
            };
            card.Controls.Add(toggle);

            card.Resize += delegate
            {
                description.Width = Math.Max(180, card.ClientSize.Width - 88);
                toggle.Location = new Point(card.ClientSize.Width - toggle.Width - 16, 17);
            };
            return card;
        }

        /// <summary>
        /// Reads the diagnostic window state with the toggle locked and redraws the testing view
        /// before and after the call. Every post-await step rechecks CanMutateUi because the lease
        /// may have been revoked meanwhile.
        /// </summary>
        private async Task RefreshTestingStateAsync()
        {
            if (!await EnsureEntitlementLeaseAsync())
            {
                return;
            }
            if (diagnosticToggleBusy)
            {
                return;
            }
            diagnosticToggleBusy = true;
            diagnosticStatus = "正在读取 Runtime 状态…";
            if (activeSection == "testing")
            {
                ShowTestingSection();
            }

            try
            {
                var state = await runtime.GetRuntimeUiStateAsync();
                if (!CanMutateUi())
                {
                    return;
                }
                // A null state counts as "not connected" and forces the toggle off.
                if (state == null)
                {
                    diagnosticWindowVisible = false;
                    diagnosticStatus = "Runtime 尚未连接";
                    return;
                }

                diagnosticWindowVisible = state.DiagnosticWindowVisible;
                diagnosticStatus = string.IsNullOrWhiteSpace(state.Message)
                    ? (diagnosticWindowVisible ? "桌面诊断界面已开启" : "Runtime 默认仅在后台运行")
                    : state.Message;
            }
            catch
            {
                if (!CanMutateUi())
                {
                    return;
                }
                diagnosticWindowVisible = false;
                diagnosticStatus = "无法读取 Runtime 测试状态";
            }
            finally
            {
                if (CanMutateUi())
                {
                    diagnosticToggleBusy = false;
                    if (activeSection == "testing")
                    {
                        ShowTestingSection();
                    }
                }
            }
        }

        /// <summary>
        /// Asks the runtime to show or hide the diagnostic window. A null reply counts as hidden.
        /// An exception keeps the previous visibility, so the rebuilt toggle snaps back, and shows
        /// the first 27 characters of the error plus an ellipsis.
        /// </summary>
        private async Task SetDiagnosticWindowAsync(bool enabled)
        {
            if (!await EnsureEntitlementLeaseAsync())
            {
                return;
            }
            if (diagnosticToggleBusy)
            {
                return;
            }

            diagnosticToggleBusy = true;
            diagnosticStatus = enabled ? "正在开启桌面诊断界面…" : "正在关闭桌面诊断界面…";
            if (activeSection == "testing")
            {
                ShowTestingSection();
            }

            try
            {
                var state = await runtime.SetDiagnosticWindowAsync(enabled);
                if (!CanMutateUi())
                {
                    return;
                }
                diagnosticWindowVisible = state != null && state.DiagnosticWindowVisible;
                diagnosticStatus = state == null || string.IsNullOrWhiteSpace(state.Message)
                    ? (diagnosticWindowVisible ? "桌面诊断界面已开启" : "Runtime 继续在后台运行")
                    : state.Message;
            }
            catch (Exception exception)
            {
                if (!CanMutateUi())
                {
                    return;
                }
                diagnosticStatus = "切换失败：" + Limit(exception.Message, 28);
            }
            finally
            {
                if (CanMutateUi())
                {
                    diagnosticToggleBusy = false;
                    if (activeSection == "testing")
                    {
                        ShowTestingSection();
                    }
                }
            }
        }

        /// <summary>
        /// Each child is removed before it is disposed, so the loop keeps taking index 0 until the
        /// flow is empty.
        /// </summary>
        private void ClearContentFlow()
        {
            while (contentFlow.Controls.Count > 0)
            {
                Control control = contentFlow.Controls[0];
                contentFlow.Controls.RemoveAt(0);
                control.Dispose();
            }
        }

        /// <summary>
        /// The hint label has a fixed height and an ellipsis, and its width tracks the heading on
        /// resize so long hints cut off rather than wrap.
        /// </summary>
        private void AddSectionHeading(string title, string hint)
        {
            var heading = new Panel { Height = 54, Margin = new Padding(0, 0, 0, 8), BackColor = Canvas };
            var titleLabel = LabelFor(title, 12F, FontStyle.Bold, TextPrimary);
            titleLabel.Location = new Point(2, 0);
            titleLabel.AutoSize = true;
            var hintLabel = LabelFor(hint, 8F, FontStyle.Regular, TextSecondary);
            hintLabel.Location = new Point(2, 28);
            hintLabel.AutoSize = false;
            hintLabel.Height = 20;
            hintLabel.AutoEllipsis = true;
            heading.Controls.Add(titleLabel);
            heading.Controls.Add(hintLabel);
            heading.Resize += delegate { hintLabel.Width = heading.ClientSize.Width - 4; };
            contentFlow.Controls.Add(heading);
        }

        private void AddSubsectionLabel(string text)
        {
            var label = LabelFor(text, 8F, FontStyle.Bold, TextMuted);
            label.Height = 24;
            label.Margin = new Padding(2, 4, 0, 6);
            label.TextAlign = ContentAlignment.BottomLeft;
            contentFlow.Controls.Add(label);
        }

        /// <summary>
        /// Unlike the progress card, this card copies its image into its own Bitmap and disposes it
        /// along with the PictureBox. While a run has a preview it shows that preview; otherwise it
        /// shows the attachment thumbnail.
        /// </summary>
        private Control CreateActiveReferenceCard(AttachmentItem item)
        {
            var card = new RoundedPanel
            {
                Height = 176,
                BackColor = Color.White,
                BorderColor = Border,
                BorderWidth = 1,
                Radius = 10,
                Margin = new Padding(0, 0, 0, 10),
            };
            Image cardPreview = activeRun != null && activeReferencePreview != null
                ? new Bitmap(activeReferencePreview)
                : (item.Thumbnail == null ? null : new Bitmap(item.Thumbnail));
            var thumb = new PictureBox
            {
                Location = new Point(12, 12),
                Size = new Size(118, 92),
                BackColor = Color.FromArgb(235, 238, 243),
                SizeMode = PictureBoxSizeMode.Zoom,
                Image = cardPreview,
            };
            thumb.Disposed += delegate
            {
                if (cardPreview != null)
                {
                    cardPreview.Dispose();
                }
            };
            card.Controls.Add(thumb);

            var state = LabelFor(activeRun == null ? "当前参考" : "正在处理", 7.5F, FontStyle.Bold,
                activeRun == null ? TextMuted : Accent);
            state.Location = new Point(144, 14);
            state.AutoSize = true;
            card.Controls.Add(state);
            // The runtime's reference name replaces the file name only while a run is active and
            // has reported one.
            string referenceTitle = activeRun != null && !string.IsNullOrWhiteSpace(activeReferenceName)
                ? activeReferenceName
                : item.Name;
            var title = LabelFor(referenceTitle, 9.5F, FontStyle.Bold, TextPrimary);
            title.Location = new Point(144, 37);
            title.AutoEllipsis = true;
            title.AutoSize = false;
            title.Height = 24;
            card.Controls.Add(title);
            // The page counter appears only during a run with a known page. Math.Max keeps the
            // total from reading lower than the index: page 5 with count 0 shows "5/5".
            string pageText = activeRun != null && activeReferencePageIndex > 0
                ? string.Format("  ·  第 {0}/{1} 页", activeReferencePageIndex,
                    Math.Max(activeReferencePageIndex, activeReferencePageCount))
                : string.Empty;
            var meta = LabelFor(item.KindLabel + "  ·  " + FormatBytes(item.Length) + pageText, 8F, FontStyle.Regular, TextSecondary);
            meta.Location = new Point(144, 68);
            meta.AutoSize = true;
            card.Controls.Add(meta);
            var phase = LabelFor(activeRun == null ? "执行后将逐页读取并重建为可编辑对象" : progressMessage, 8F, FontStyle.Regular, TextSecondary);
            phase.Location = new Point(12, 119);
            phase.AutoEllipsis = true;
            phase.AutoSize = false;
            phase.Height = 20;
            card.Controls.Add(phase);
            var bar = new ThinProgressBar
            {
                Location = new Point(12, 148),
                Height = 4,
                Value = activeRun == null ? 0 : progressValue,
                AccentColor = Accent,
            };
            card.Controls.Add(bar);
            card.Resize += delegate
            {
                title.Width = Math.Max(100, card.ClientSize.Width - 158);
                phase.Width = Math.Max(160, card.ClientSize.Width - 24);
                bar.Width = Math.Max(160, card.ClientSize.Width - 24);
            };
            return card;
        }

        /// <summary>
        /// The full card adds a description line and more vertical space. Clicking the card or its
        /// button both open the file picker, and the button is kept right-aligned on resize.
        /// </summary>
        private Control CreateDropZoneCard(bool compact)
        {
            var card = new DashedDropPanel
            {
                Height = compact ? 92 : 126,
                BackColor = Color.White,
                BorderColor = Color.FromArgb(195, 204, 217),
                Radius = 10,
                Margin = new Padding(0, 0, 0, 10),
                Cursor = Cursors.Hand,
            };
            var title = LabelFor(compact ? "拖入或选择文件" : "把要复刻的页面拖到这里", compact ? 10F : 11F, FontStyle.Bold, TextPrimary);
            title.Location = new Point(16, compact ? 15 : 22);
            title.AutoSize = true;
            card.Controls.Add(title);
            var hint = LabelFor("PDF / PPT / PPTX / PNG / JPG / WEBP", 8F, FontStyle.Regular, TextSecondary);
            hint.Location = new Point(16, compact ? 43 : 53);
            hint.AutoSize = true;
            card.Controls.Add(hint);
            if (!compact)
            {
                var description = LabelFor("演示无界会先理解目录和页面关系，再流式写入可编辑对象", 8F, FontStyle.Regular, TextMuted);
                description.Location = new Point(16, 80);
                description.AutoSize = false;
                description.Height = 22;
                card.Controls.Add(description);
                card.Resize += delegate { description.Width = card.ClientSize.Width - 32; };
            }
            var choose = new Button
            {
                Text = "选择文件",
                Size = new Size(78, 30),
                FlatStyle = FlatStyle.Flat,
                BackColor = AccentSoft,
                ForeColor = Accent,
                Cursor = Cursors.Hand,
            };
            choose.FlatAppearance.BorderSize = 0;
            choose.Font = new Font(TitleFont, 8.5F, FontStyle.Bold);
            choose.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            choose.Click += delegate { SelectAttachments(); };
            card.Controls.Add(choose);
            card.Click += delegate { SelectAttachments(); };
            card.Resize += delegate
            {
                choose.Location = new Point(card.ClientSize.Width - choose.Width - 14, compact ? 29 : 38);
            };
            return card;
        }

        /// <summary>
        /// Apply copies the instruction into the prompt and then calls ExecuteAsync, which still
        /// refuses while a run is active or the lease check fails.
        /// </summary>
        private Control CreateSuggestionRow(string index, string titleText, string description, string instruction)
        {
            var row = new RoundedPanel
            {
                Height = 94,
                BackColor = Color.White,
                BorderColor = Border,
                BorderWidth = 1,
                Radius = 9,
                Margin = new Padding(0, 0, 0, 8),
            };
            var number = LabelFor(index, 8F, FontStyle.Bold, Accent);
            number.Location = new Point(13, 14);
            number.Size = new Size(28, 20);
            row.Controls.Add(number);
            var title = LabelFor(titleText, 9.5F, FontStyle.Bold, TextPrimary);
            title.Location = new Point(49, 12);
            title.AutoSize = true;
            row.Controls.Add(title);
            var body = LabelFor(description, 8F, FontStyle.Regular, TextSecondary);
            body.Location = new Point(49, 38);
            body.AutoSize = false;
            body.Height = 42;
            body.AutoEllipsis = true;
            row.Controls.Add(body);
            var apply = new Button
            {
                Text = "应用",
                Size = new Size(56, 28),
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.White,
                ForeColor = Accent,
                Cursor = Cursors.Hand,
            };
            apply.FlatAppearance.BorderColor = Color.FromArgb(187, 204, 236);
            apply.Font = new Font(TitleFont, 8F, FontStyle.Bold);
            apply.Click += async delegate
            {
                prompt.Text = instruction;
                await ExecuteAsync();
            };
            row.Controls.Add(apply);
            row.Resize += delegate
            {
                apply.Location = new Point(row.ClientSize.Width - apply.Width - 12, 12);
                body.Width = Math.Max(120, row.ClientSize.Width - 65);
            };
            return row;
        }

        /// <summary>
        /// The thumbnail is shared with the attachment rather than copied. Remove goes through
        /// RemoveAttachment, which disposes it and rebuilds the views.
        /// </summary>
        private Control CreateAttachmentRow(AttachmentItem item)
        {
            var row = new RoundedPanel
            {
                Height = 82,
                BackColor = Color.White,
                BorderColor = Border,
                BorderWidth = 1,
                Radius = 9,
                Margin = new Padding(0, 0, 0, 8),
            };
            var thumb = new PictureBox
            {
                Location = new Point(10, 10),
                Size = new Size(76, 60),
                BackColor = Color.FromArgb(237, 240, 244),
                SizeMode = PictureBoxSizeMode.Zoom,
                Image = item.Thumbnail,
            };
            row.Controls.Add(thumb);
            var title = LabelFor(item.Name, 9F, FontStyle.Bold, TextPrimary);
            title.Location = new Point(98, 13);
            title.AutoSize = false;
            title.Height = 22;
            title.AutoEllipsis = true;
            row.Controls.Add(title);
            var meta = LabelFor(item.KindLabel + "  ·  " + FormatBytes(item.Length), 8F, FontStyle.Regular, TextSecondary);
            meta.Location = new Point(98, 42);
            meta.AutoSize = true;
            row.Controls.Add(meta);
            var remove = new Button
            {
                Text = "移除",
                Size = new Size(54, 26),
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.White,
                ForeColor = TextSecondary,
                Cursor = Cursors.Hand,
            };
            remove.FlatAppearance.BorderColor = Border;
            remove.Font = new Font(BodyFont, 8F);
            remove.Click += delegate { RemoveAttachment(item); };
            row.Controls.Add(remove);
            row.Resize += delegate
            {
                remove.Location = new Point(row.ClientSize.Width - remove.Width - 12, 28);
                title.Width = Math.Max(90, row.ClientSize.Width - 174);
            };
            return row;
        }

        private Control CreateInfoRow(string titleText, string description)
        {
            var row = new RoundedPanel { Height = 106, BackColor = Color.White, BorderColor = Border, BorderWidth = 1, Radius = 9, Margin = new Padding(0, 0, 0, 8) };
            var title = LabelFor(titleText, 9.5F, FontStyle.Bold, TextPrimary);
            title.Location = new Point(14, 13);
            title.AutoSize = true;
            row.Controls.Add(title);
            var message = LabelFor(description, 8.5F, FontStyle.Regular, TextSecondary);
            message.Location = new Point(14, 42);
            message.AutoSize = false;
            message.Height = 52;
            row.Controls.Add(message);
            row.Resize += delegate { message.Width = Math.Max(160, row.ClientSize.Width - 28); };
            return row;
        }

        /// <summary>
        /// The time label is auto-sized, so it is placed from its measured width on each resize to
        /// stay right-aligned.
        /// </summary>
        private Control CreateHistoryRow(HistoryItem item)
        {
            var row = new RoundedPanel { Height = 98, BackColor = Color.White, BorderColor = Border, BorderWidth = 1, Radius = 9, Margin = new Padding(0, 0, 0, 8) };
            var status = LabelFor(item.Success ? "已完成" : "执行失败", 8F, FontStyle.Bold, item.Success ? Success : Danger);
            status.Location = new Point(14, 12);
            status.AutoSize = true;
            row.Controls.Add(status);
            var time = LabelFor(item.At.ToString("HH:mm"), 8F, FontStyle.Regular, TextMuted);
            time.AutoSize = true;
            row.Controls.Add(time);
            var text = LabelFor(item.Instruction, 8.5F, FontStyle.Regular, TextPrimary);
            text.Location = new Point(14, 39);
            text.AutoSize = false;
            text.Height = 42;
            text.AutoEllipsis = true;
            row.Controls.Add(text);
            row.Resize += delegate
            {
                time.Location = new Point(row.ClientSize.Width - time.Width - 14, 13);
                text.Width = Math.Max(150, row.ClientSize.Width - 28);
            };
            return row;
        }

        /// <summary>
        /// Rebuilds the strip above the prompt: an add button followed by chips for at most the
        /// first three attachments. Clicking a chip removes its attachment. With no attachments the
        /// strip is hidden and its row height is set to 0.
        /// </summary>
        private void RefreshPromptAttachmentStrip()
        {
            while (promptAttachmentStrip.Controls.Count > 0)
            {
                Control control = promptAttachmentStrip.Controls[0];
                promptAttachmentStrip.Controls.RemoveAt(0);
                control.Dispose();
            }
            if (promptLayout != null)
            {
                promptLayout.RowStyles[0].Height = attachments.Count == 0 ? 0 : 34;
            }
            promptAttachmentStrip.Visible = attachments.Count > 0;
            if (attachments.Count == 0)
            {
                return;
            }

            var addButton = new Button
            {
                Text = "继续添加",
                AutoSize = false,
                Size = new Size(78, 28),
                Margin = new Padding(0, 3, 6, 3),
                FlatStyle = FlatStyle.Flat,
                BackColor = AccentSoft,
                ForeColor = Accent,
                Cursor = Cursors.Hand,
                Font = new Font(TitleFont, 8F, FontStyle.Bold),
            };
            addButton.FlatAppearance.BorderSize = 0;
            addButton.Click += delegate { SelectAttachments(); };
            promptAttachmentStrip.Controls.Add(addButton);
            foreach (AttachmentItem attachment in attachments.Take(3))
            {
                var chip = new Button
                {
                    Text = Trim(attachment.Name, 13),
                    AutoSize = false,
                    Size = new Size(106, 32),
                    Margin = new Padding(0, 3, 6, 3),
                    FlatStyle = FlatStyle.Flat,
                    BackColor = Color.White,
                    ForeColor = TextSecondary,
                    Cursor = Cursors.Hand,
                    Font = new Font(BodyFont, 8F),
                    Tag = attachment,
                };
                chip.FlatAppearance.BorderColor = Border;
                // The attachment is taken back from the clicked button's Tag rather than the loop
                // variable.
                chip.Click += delegate(object sender, EventArgs e)
                {
                    Button button = sender as Button;
                    AttachmentItem target = button == null ? null : button.Tag as AttachmentItem;
                    if (target != null)
                    {
                        RemoveAttachment(target);
                    }
                };
                promptAttachmentStrip.Controls.Add(chip);
            }
        }

        /// <summary>
        /// Chips of five or more characters get 78 px, shorter ones 68 px. A click maps the label
        /// to a full instruction; any label that matches neither named case gets the hierarchy
        /// instruction. The caret is then placed at the end of the text.
        /// </summary>
        private Button CreateChip(string text)
        {
            int width = text.Length >= 5 ? 78 : 68;
            var button = new Button
            {
                Text = text,
                AutoSize = false,
                Size = new Size(width, 25),
                Margin = new Padding(0, 2, 6, 2),
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(248, 249, 251),
                ForeColor = TextSecondary,
                Font = new Font(BodyFont, 8F),
                Cursor = Cursors.Hand,
                FlatAppearance = { BorderColor = Border },
            };
            button.Click += delegate
            {
                prompt.Text = text == "参考图复刻"
                    ? RebuildPrompt
                    : text == "统一视觉"
                    ? "统一整套文稿的视觉语言、字体层级、网格和 LOGO 规则"
                    : "增强当前页的信息层级与网格，使标题、正文和关键数据更清晰";
                prompt.Focus();
                prompt.SelectionStart = prompt.TextLength;
            };
            return button;
        }

        /// <summary>
        /// The filter lists the same extensions IsSupportedAttachment accepts. AddAttachments
        /// validates the chosen paths again anyway.
        /// </summary>
        private void SelectAttachments()
        {
            using (var dialog = new OpenFileDialog())
            {
                dialog.Title = "选择要读取或复刻的文件";
                dialog.Multiselect = true;
                dialog.CheckFileExists = true;
                dialog.Filter = "支持的参考文件|*.pdf;*.ppt;*.pptx;*.pptm;*.png;*.jpg;*.jpeg;*.webp;*.bmp;*.gif;*.tif;*.tiff|PDF|*.pdf|PowerPoint|*.ppt;*.pptx;*.pptm|图片|*.png;*.jpg;*.jpeg;*.webp;*.bmp;*.gif;*.tif;*.tiff";
                if (dialog.ShowDialog(this) == DialogResult.OK)
                {
                    AddAttachments(dialog.FileNames);
                }
            }
        }

        /// <summary>
        /// Wires drag and drop on a control and, recursively, on all its children. The ControlAdded
        /// hook extends this to controls added later, which covers the cards rebuilt in the content
        /// flow.
        /// </summary>
        private void EnableFileDrop(Control control)
        {
            control.AllowDrop = true;
            control.DragEnter += FileDragEnter;
            control.DragDrop += FileDragDrop;
            foreach (Control child in control.Controls)
            {
                EnableFileDrop(child);
            }
            control.ControlAdded += delegate(object sender, ControlEventArgs e) { EnableFileDrop(e.Control); };
        }

        /// <summary>
        /// The drag shows Copy if at least one dropped path has a supported extension; otherwise it
        /// shows None.
        /// </summary>
        private void FileDragEnter(object sender, DragEventArgs e)
        {
            string[] paths = e.Data == null ? null : e.Data.GetData(DataFormats.FileDrop) as string[];
            e.Effect = paths != null && paths.Any(IsSupportedAttachment) ? DragDropEffects.Copy : DragDropEffects.None;
        }

        private void FileDragDrop(object sender, DragEventArgs e)
        {
            string[] paths = e.Data == null ? null : e.Data.GetData(DataFormats.FileDrop) as string[];
            if (paths != null)
            {
                AddAttachments(paths);
            }
        }

        /// <summary>
        /// Each path is checked in turn: stop at eight attachments, skip paths that cannot be
        /// resolved to a full path, skip missing or unsupported files, skip case-insensitive
        /// duplicates, and reject files over 50 MiB (52,428,800 bytes) with a notice. The views are
        /// refreshed once, after the loop.
        /// </summary>
        private void AddAttachments(IEnumerable<string> paths)
        {
            foreach (string candidate in paths)
            {
                if (attachments.Count >= 8)
                {
                    break;
                }
                string path;
                try
                {
                    path = Path.GetFullPath(candidate);
                }
                catch
                {
                    continue;
                }
                if (!File.Exists(path) || !IsSupportedAttachment(path))
                {
                    continue;
                }
                if (attachments.Any(item => string.Equals(item.Path, path, StringComparison.OrdinalIgnoreCase)))
                {
                    continue;
                }

                var info = new FileInfo(path);
                if (info.Length > 50L * 1024L * 1024L)
                {
                    MessageBox.Show(this, "文件超过 50 MB：" + info.Name, "文件过大", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    continue;
                }

                // ThumbnailProvider.TryCreate supplies a 320x200 thumbnail. The views treat a null
                // thumbnail as "no preview".
                attachments.Add(new AttachmentItem(path, info.Name, info.Length, ThumbnailProvider.TryCreate(path, new Size(320, 200))));
            }
            RefreshPromptAttachmentStrip();
            ApplyPromptCueBanner();
            ShowConversationSection();
        }

        /// <summary>
        /// A false result from Remove means the item is already gone, so a second click does not
        /// dispose the thumbnail twice.
        /// </summary>
        private void RemoveAttachment(AttachmentItem item)
        {
            if (!attachments.Remove(item))
            {
                return;
            }
            item.Dispose();
            RefreshPromptAttachmentStrip();
            ApplyPromptCueBanner();
            ShowConversationSection();
        }

        /// <summary>
        /// The extension check is case-insensitive because of ToLowerInvariant. A path with no
        /// extension is rejected.
        /// </summary>
        private static bool IsSupportedAttachment(string path)
        {
            string extension = Path.GetExtension(path).ToLowerInvariant();
            return extension == ".pdf"
                || extension == ".ppt" || extension == ".pptx" || extension == ".pptm"
                || extension == ".png" || extension == ".jpg" || extension == ".jpeg"
                || extension == ".webp" || extension == ".bmp" || extension == ".gif"
                || extension == ".tif" || extension == ".tiff";
        }

        /// <summary>
        /// Entry point shared by the send button, the Enter key and the suggestion rows. It returns
        /// quietly on an empty prompt.
        /// </summary>
        private async Task ExecuteAsync()
        {
            // activeRun is checked before and again after the lease await, so a double click or a
            // repeated Enter cannot start two runs.
            if (activeRun != null || string.IsNullOrWhiteSpace(prompt.Text))
            {
                return;
            }
            if (!await EnsureEntitlementLeaseAsync() || activeRun != null)
            {
                return;
            }
            await SendPromptAsync();
        }

        /// <summary>
        /// The run itself, behind ExecuteAsync's checks of the active run, the prompt and the lease.
        /// </summary>
        private async Task SendPromptAsync()
        {
            // The clause sent to the runtime is appended only while preserveSettings is on; the
            // user's bubble shows just the trimmed instruction.
            string instruction = prompt.Text.Trim();
            string payload = preserveSettings
                ? instruction + "\r\n\r\n保留设置：保留当前页已有事实、品牌标识和用户未要求删除的内容；允许重排版式与增强视觉层级。"
                : instruction;
            // The attachment paths are captured before the run starts, so attachments added or
            // removed while it runs do not affect what was sent.
            string[] paths = attachments.Select(item => item.Path).ToArray();
            // activeRun is assigned before the first await, which closes the window ExecuteAsync
            // guards against and pauses status polling.
            activeRun = new CancellationTokenSource();
            runStartedAt = DateTime.Now;
            progressValue = 0.08;
            progressMessage = paths.Length == 0 ? "正在读取当前页" : "正在读取参考文件";
            // Clears the previous run's reference name, pages and preview so the card does not
            // show stale pages.
            ResetReferenceProgress();
            executeButton.Enabled = false;
            cancelButton.Enabled = true;
            cancelButton.Visible = true;
            executeButton.Visible = false;
            // Adds the user's bubble and a placeholder reply. Updates without conversation data
            // overwrite that last placeholder in place.
            conversation.Add(new ConversationItem("你", instruction, DateTime.Now, true));
            conversation.Add(new ConversationItem("无界 OS", progressMessage + "…", DateTime.Now, false));
            ShowConversationSection();

            try
            {
                // The runtime callback can arrive on another thread, so Ui marshals each update to
                // the UI thread and drops it once the control is unusable.
                await runtime.RunInstructionAsync(payload, paths, update => Ui(delegate
                {
                    string message = string.IsNullOrWhiteSpace(update.Message) ? update.Phase : update.Message;
                    progressMessage = string.IsNullOrWhiteSpace(message) ? "后台执行中" : message;
                    progressValue = InferProgress(progressMessage, update.Seconds, progressValue);
                    // The change test compares the merged values with the snapshot the card last
                    // drew. It runs before ApplyReferenceProgress so it sees the state before this
                    // update.
                    bool referenceChanged = ReferenceCardStateChanged(
                        update.ReferenceName,
                        update.ReferenceStage,
                        update.ReferencePageIndex,
                        update.ReferencePageCount,
                        update.ReferencePreviewPath);
                    ApplyReferenceProgress(
                        update.ReferenceName,
                        update.ReferenceStage,
                        update.ReferencePageIndex,
                        update.ReferencePageCount,
                        update.ReferencePreviewPath);
                    // Elapsed time is the larger of the runtime's count and local wall-clock time,
                    // formatted minutes:seconds: 75 seconds shows "01:15".
                    elapsedLabel.Text = TimeSpan.FromSeconds(Math.Max(update.Seconds, (int)(DateTime.Now - runStartedAt).TotalSeconds)).ToString("mm\\:ss");
                    bool conversationChanged = false;
                    // Runtime conversation data takes priority. Without it, the last bubble is
                    // replaced with the current progress message.
                    if (update.Conversation != null && update.Conversation.Length > 0)
                    {
                        conversationChanged = SyncConversation(update.Conversation);
                    }
                    else if (conversation.Count > 0)
                    {
                        conversation[conversation.Count - 1] = new ConversationItem("无界 OS", progressMessage, DateTime.Now, false);
                        conversationChanged = true;
                    }
                    // Bubbles and the card are updated in place rather than rebuilt, which avoids
                    // the flow flicker and scroll jumps a full rebuild would cause on every
                    // update.
                    if (conversationChanged)
                    {
                        ReconcileConversationSection();
                    }
                    if (referenceChanged)
                    {
                        UpdateReferenceProgressCard();
                    }
                }), activeRun.Token);
                // The run may finish after revocation or disposal; in that case nothing is
                // recorded or redrawn.
                if (!CanMutateUi())
                {
                    return;
                }
                progressValue = 1;
                progressMessage = "已完成可编辑写入";
                history.Add(new HistoryItem(DateTime.Now, instruction, true));
                // A failing final status fetch is swallowed on purpose. The fallback then writes
                // the completion message into the last bubble.
                BoundlessRuntimeStatus done = null;
                try
                {
                    done = await runtime.GetStatusAsync();
                }
                catch
                {
                }
                if (done != null)
                {
                    SyncConversation(done.Conversation);
                }
                else if (conversation.Count > 0)
                {
                    conversation[conversation.Count - 1] = new ConversationItem("无界 OS", progressMessage, DateTime.Now, false);
                }
            }
            catch (OperationCanceledException)
            {
                if (!entitlementRevoked && !IsDisposed && !Disposing)
                {
                    progressMessage = "已安全取消";
                    conversation.Add(new ConversationItem("无界 OS", "已安全取消；不会继续写入后续内容。", DateTime.Now, false));
                }
            }
            catch (Exception exception)
            {
                // Failures are recorded in history. The error text is cut to 44 characters for the
                // progress line and 90 for the bubble.
                if (!entitlementRevoked && !IsDisposed && !Disposing)
                {
                    history.Add(new HistoryItem(DateTime.Now, instruction, false));
                    progressMessage = Limit(exception.Message, 44);
                    conversation.Add(new ConversationItem("无界 OS", "执行失败：" + Limit(exception.Message, 90), DateTime.Now, false));
                }
            }
            finally
            {
                // The token source is disposed and cleared whatever the outcome, so the next
                // ExecuteAsync can start.
                if (activeRun != null)
                {
                    activeRun.Dispose();
                }
                activeRun = null;
                if (!entitlementRevoked && !IsDisposed && !Disposing)
                {
                    executeButton.Enabled = true;
                    executeButton.Visible = true;
                    cancelButton.Enabled = false;
                    cancelButton.Visible = false;
                    // After the buttons are restored, a full sync pulls the final document and
                    // conversation state, and the view is rebuilt if the control is still usable.
                    if (await EnsureEntitlementLeaseAsync())
                    {
                        await RefreshStatusAsync(true);
                    }
                    if (!entitlementRevoked && !IsDisposed && !Disposing)
                    {
                        ShowConversationSection();
                    }
                }
            }
        }

        /// <summary>
        /// Disables the stop button at once, shows a cancelling message and cancels the token. It
        /// then asks the runtime to cancel but waits at most 1.5 seconds. The run's own finally
        /// block restores the buttons.
        /// </summary>
        private async Task CancelAsync()
        {
            if (activeRun == null)
            {
                return;
            }
            cancelButton.Enabled = false;
            if (conversation.Count > 0)
            {
                conversation[conversation.Count - 1] = new ConversationItem("无界 OS", "正在安全取消…", DateTime.Now, false);
            }
            ShowConversationSection();
            activeRun.Cancel();
            try
            {
                Task cancel = runtime.CancelAsync();
                await Task.WhenAny(cancel, Task.Delay(1500));
            }
            catch
            {
            }
        }

        /// <summary>
        /// Checks the lease without refreshing it; a missing lease leads straight to revocation.
        /// </summary>
        private async Task RefreshStatusAsync(bool sync)
        {
            if (entitlementRevoked || !entitlementGate.HasCurrentLease())
            {
                await RevokeEntitlementAsync();
                return;
            }
            await ShowRuntimeStatusAsync(sync);
        }

        /// <summary>
        /// The refresh itself, behind RefreshStatusAsync's lease check.
        /// </summary>
        private async Task ShowRuntimeStatusAsync(bool sync)
        {
            // Skips while another refresh is pending or a run is active. During a run, status
            // arrives only through streamed updates.
            if (refreshing || activeRun != null)
            {
                return;
            }
            refreshing = true;
            try
            {
                // sync true asks the runtime to resynchronise with the document; false only reads
                // its cached status.
                BoundlessRuntimeStatus status = sync ? await runtime.SyncAsync() : await runtime.GetStatusAsync();
                if (!CanMutateUi())
                {
                    return;
                }
                // A null status counts as disconnected: placeholders are shown and sending is
                // disabled until a later poll succeeds.
                if (status == null)
                {
                    connectionLabel.Text = "● Runtime 未连接";
                    connectionLabel.ForeColor = TextSecondary;
                    documentLabel.Text = "正在自动恢复连接";
                    pageLabel.Text = "第 -- / -- 页";
                    executeButton.Enabled = false;
                    return;
                }

                // Sending is allowed only while the runtime reports it is not busy.
                executeButton.Enabled = !status.Busy;
                documentLabel.Text = string.IsNullOrWhiteSpace(status.Presentation) ? "请打开或新建 PPT" : status.Presentation;
                pageLabel.Text = string.Format("第 {0} / {1} 页", status.SlideIndex.HasValue ? status.SlideIndex.Value.ToString() : "--", status.SlideCount.HasValue ? status.SlideCount.Value.ToString() : "--");
                ApplyReferenceProgress(
                    status.ReferenceName,
                    status.ReferenceStage,
                    status.ReferencePageIndex,
                    status.ReferencePageCount,
                    status.ReferencePreviewPath);
                UpdateReferenceProgressCard();
                bool conversationChanged = SyncConversation(status.Conversation);
                // The full connection text is set before ApplyResponsiveLayout, which shortens it
                // for compact widths.
                connectionLabel.Text = status.CodexReady ? "● " + NormalizeProviderLabel(status.ActiveProvider) + " 已连接" : "● 模型未连接";
                connectionLabel.ForeColor = status.CodexReady ? Success : TextSecondary;
                if (status.Busy)
                {
                    elapsedLabel.Text = TimeSpan.FromSeconds(status.ActivitySeconds).ToString("mm\\:ss");
                }
                else
                {
                    elapsedLabel.Text = "就绪";
                }
                ApplyResponsiveLayout();
                if (conversationChanged)
                {
                    ReconcileConversationSection();
                }
            }
            catch
            {
                if (!CanMutateUi())
                {
                    return;
                }
                connectionLabel.Text = "● Runtime 未连接";
                connectionLabel.ForeColor = TextSecondary;
                executeButton.Enabled = false;
            }
            finally
            {
                refreshing = false;
            }
        }

        /// <summary>
        /// Returns true only when the control is usable and a lease is current. A lease that is not
        /// due for refresh passes directly. If a refresh is already running, a still-current lease
        /// is enough. Otherwise the refresh runs on a worker thread, and any failure, exception or
        /// post-await unusability ends in revocation or false.
        /// </summary>
        private async Task<bool> EnsureEntitlementLeaseAsync()
        {
            if (entitlementRevoked || IsDisposed || Disposing)
            {
                return false;
            }
            if (!entitlementGate.HasCurrentLease())
            {
                await RevokeEntitlementAsync();
                return false;
            }
            if (!entitlementGate.ShouldRefreshLease())
            {
                return CanMutateUi();
            }
            if (entitlementRefreshInProgress)
            {
                if (entitlementGate.HasCurrentLease())
                {
                    return CanMutateUi();
                }
                await RevokeEntitlementAsync();
                return false;
            }

            entitlementRefreshInProgress = true;
            bool refreshed = false;
            try
            {
                refreshed = await Task.Run(delegate
                {
                    string failure;
                    // The failure text is not used; only the boolean decides between keeping
                    // access and revoking it.
                    return entitlementGate.TryRefresh(out failure);
                });
            }
            catch
            {
                refreshed = false;
            }
            finally
            {
                entitlementRefreshInProgress = false;
            }

            // The control may have been disposed or revoked during the worker-thread refresh, so
            // usability is checked before the result is trusted.
            if (!CanMutateUi())
            {
                return false;
            }
            if (refreshed && entitlementGate.HasCurrentLease() && CanMutateUi())
            {
                return true;
            }

            await RevokeEntitlementAsync();
            return false;
        }

        /// <summary>
        /// Idempotent one-way shutdown. The flag is set first so every other path stops. Then
        /// polling stops, the buttons and toggle lock and any run is cancelled. The runtime is told
        /// with a 1.5-second timeout, and finally the owner's callback runs.
        /// </summary>
        private async Task RevokeEntitlementAsync()
        {
            if (entitlementRevoked)
            {
                return;
            }
            // During disposal only the flag is set; the UI and the runtime client are being torn
            // down anyway.
            if (IsDisposed || Disposing)
            {
                entitlementRevoked = true;
                return;
            }

            entitlementRevoked = true;
            statusTimer.Stop();
            executeButton.Enabled = false;
            cancelButton.Enabled = false;
            diagnosticToggleBusy = true;
            CancellationTokenSource run = activeRun;
            if (run != null)
            {
                try
                {
                    run.Cancel();
                }
                catch
                {
                }
            }
            try
            {
                using (var timeout = new CancellationTokenSource(1500))
                {
                    await runtime.RevokeExperimentalAccessAsync(timeout.Token);
                }
            }
            catch
            {
            }
            if (IsDisposed || Disposing)
            {
                return;
            }
            // The callback is posted so it runs after the current handler. BeginInvoke throws
            // InvalidOperationException without a window handle, and in that case the callback is
            // called directly.
            try
            {
                BeginInvoke(entitlementRevokedCallback);
            }
            catch
            {
                entitlementRevokedCallback();
            }
        }

        /// <summary>
        /// Progress only rises. Four keyword groups set floors of 0.16, 0.38, 0.58 and 0.72, and a
        /// time floor of 0.12 + seconds/240 is capped at 0.94. At 60 seconds the time floor is
        /// 0.37; a writing keyword at 10 seconds gives 0.72. Only completion sets 1.
        /// </summary>
        private static double InferProgress(string message, int seconds, double current)
        {
            double value = current;
            if (ContainsAny(message, "读取", "附件", "同步", "素材")) value = Math.Max(value, 0.16);
            if (ContainsAny(message, "分析", "理解", "解析", "规划")) value = Math.Max(value, 0.38);
            if (ContainsAny(message, "验证", "审查", "修正")) value = Math.Max(value, 0.58);
            if (ContainsAny(message, "执行", "写入", "PowerPoint")) value = Math.Max(value, 0.72);
            value = Math.Max(value, Math.Min(0.94, 0.12 + seconds / 240.0));
            return value;
        }

        /// <summary>
        /// Merges an update into the active fields: blank names or stages and non-positive page
        /// numbers keep the previous values. A preview is loaded only for a new existing path,
        /// compared case-insensitively.
        /// </summary>
        private void ApplyReferenceProgress(string name, string stage, int pageIndex, int pageCount, string previewPath)
        {
            if (!string.IsNullOrWhiteSpace(name))
            {
                activeReferenceName = name;
            }
            if (!string.IsNullOrWhiteSpace(stage))
            {
                activeReferenceStage = stage;
            }
            if (pageIndex > 0)
            {
                activeReferencePageIndex = pageIndex;
            }
            if (pageCount > 0)
            {
                activeReferencePageCount = pageCount;
            }
            if (string.IsNullOrWhiteSpace(previewPath)
                || string.Equals(previewPath, activeReferencePreviewPath, StringComparison.OrdinalIgnoreCase)
                || !File.Exists(previewPath))
            {
                return;
            }
            try
            {
                Image replacement;
                // The file is opened with read-write and delete sharing so the runtime can keep
                // writing or remove it. Copying into a new Bitmap releases the file once the using
                // blocks end.
                using (var stream = new FileStream(previewPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                using (Image image = Image.FromStream(stream, true, true))
                {
                    replacement = new Bitmap(image);
                }
                // The field is swapped before the old image is disposed. A load failure leaves the
                // old preview and path untouched, so a later update with the same path retries.
                Image old = activeReferencePreview;
                activeReferencePreview = replacement;
                activeReferencePreviewPath = previewPath;
                if (old != null)
                {
                    old.Dispose();
                }
            }
            catch
            {
            }
        }

        private void ResetReferenceProgress()
        {
            activeReferenceName = string.Empty;
            activeReferenceStage = string.Empty;
            activeReferencePageIndex = 0;
            activeReferencePageCount = 0;
            activeReferencePreviewPath = string.Empty;
            if (activeReferencePreview != null)
            {
                activeReferencePreview.Dispose();
                activeReferencePreview = null;
            }
        }

        /// <summary>
        /// Rewrites the existing card in place, using the control names set by
        /// CreateReferenceProgressCard and the same fallback rules. It returns quietly when the
        /// card is not shown, for example outside the chat view.
        /// </summary>
        private void UpdateReferenceProgressCard()
        {
            Control card = contentFlow.Controls.Find("ReferenceProgressCard", false).FirstOrDefault();
            if (card == null)
            {
                return;
            }

            var preview = card.Controls.Find("ReferenceProgressPreview", true).FirstOrDefault() as PictureBox;
            var title = card.Controls.Find("ReferenceProgressTitle", true).FirstOrDefault() as Label;
            var detail = card.Controls.Find("ReferenceProgressDetail", true).FirstOrDefault() as Label;
            if (preview != null)
            {
                preview.Image = activeReferencePreview
                    ?? (attachments.Count > 0 ? attachments[0].Thumbnail : null);
            }
            if (title != null)
            {
                title.Text = !string.IsNullOrWhiteSpace(activeReferenceName)
                    ? activeReferenceName
                    : (attachments.Count > 0 ? attachments[0].Name : "正在读取参考文件");
            }
            if (detail != null)
            {
                detail.Text = !string.IsNullOrWhiteSpace(activeReferenceStage)
                    ? activeReferenceStage + (activeReferencePageCount > 0
                        ? string.Format(" · {0}/{1}", activeReferencePageIndex, activeReferencePageCount)
                        : string.Empty)
                    : "将在对话中持续显示当前处理页";
            }
            // After the rewrite the snapshot matches the card, so identical later updates report
            // no change.
            CaptureRenderedReferenceState();
            card.Invalidate();
        }

        /// <summary>
        /// Predicts the state ApplyReferenceProgress would produce, without loading any image, and
        /// compares it with the rendered snapshot. Example: an update with page 0 keeps the current
        /// page 3, so if the card already shows 3 there is no change.
        /// </summary>
        private bool ReferenceCardStateChanged(string name, string stage, int pageIndex, int pageCount, string previewPath)
        {
            string nextName = string.IsNullOrWhiteSpace(name) ? activeReferenceName : name;
            string nextStage = string.IsNullOrWhiteSpace(stage) ? activeReferenceStage : stage;
            int nextPageIndex = pageIndex > 0 ? pageIndex : activeReferencePageIndex;
            int nextPageCount = pageCount > 0 ? pageCount : activeReferencePageCount;
            string nextPreviewPath = string.IsNullOrWhiteSpace(previewPath)
                ? activeReferencePreviewPath
                : previewPath;
            return !string.Equals(nextName, renderedReferenceName, StringComparison.Ordinal)
                || !string.Equals(nextStage, renderedReferenceStage, StringComparison.Ordinal)
                || nextPageIndex != renderedReferencePageIndex
                || nextPageCount != renderedReferencePageCount
                || !string.Equals(nextPreviewPath, renderedReferencePreviewPath, StringComparison.OrdinalIgnoreCase);
        }

        private void CaptureRenderedReferenceState()
        {
            renderedReferenceName = activeReferenceName;
            renderedReferenceStage = activeReferenceStage;
            renderedReferencePageIndex = activeReferencePageIndex;
            renderedReferencePageCount = activeReferencePageCount;
            renderedReferencePreviewPath = activeReferencePreviewPath;
        }

        /// <summary>
        /// Updates bubbles in place while their count and sides match the conversation. A different
        /// count or a flipped side triggers a full rebuild. Outside the chat view it does nothing.
        /// </summary>
        private void ReconcileConversationSection()
        {
            if (activeSection != "chat")
            {
                return;
            }
            List<Control> bubbles = contentFlow.Controls.Cast<Control>()
                .Where(control => string.Equals(control.Name, "ConversationBubble", StringComparison.Ordinal))
                .ToList();
            if (bubbles.Count != conversation.Count)
            {
                ShowConversationSection();
                return;
            }

            contentFlow.SuspendLayout();
            for (int index = 0; index < conversation.Count; index++)
            {
                ConversationItem item = conversation[index];
                Control bubble = bubbles[index];
                bool user = string.Equals(item.Role, "你", StringComparison.Ordinal);
                if (!(bubble.Tag is bool) || (bool)bubble.Tag != user)
                {
                    // The layout is resumed without an immediate pass before the full rebuild,
                    // which suspends and resumes on its own.
                    contentFlow.ResumeLayout(false);
                    ShowConversationSection();
                    return;
                }

                var meta = bubble.Controls.Find("ConversationMeta", true).FirstOrDefault() as Label;
                var message = bubble.Controls.Find("ConversationMessage", true).FirstOrDefault() as Label;
                if (meta != null)
                {
                    meta.Text = item.Role + " · " + item.At.ToString("HH:mm");
                }
                if (message != null && !string.Equals(message.Text, item.Message, StringComparison.Ordinal))
                {
                    message.Text = item.Message;
                }
                // Message text may have changed length, so each bubble is re-measured before it is
                // repainted.
                ResizeConversationBubble(bubble);
                bubble.Invalidate();
            }
            contentFlow.ResumeLayout(false);
            if (bubbles.Count > 0)
            {
                contentFlow.ScrollControlIntoView(bubbles[bubbles.Count - 1]);
            }
        }

        /// <summary>
        /// Case-insensitive substring test; a null or empty value never matches.
        /// </summary>
        private static bool ContainsAny(string value, params string[] terms)
        {
            return !string.IsNullOrEmpty(value) && terms.Any(term => value.IndexOf(term, StringComparison.OrdinalIgnoreCase) >= 0);
        }

        /// <summary>
        /// Content width comes from the host when it has a size, otherwise from the flow itself,
        /// minus paddings, a scroll bar and 2 px, with a 120 px minimum. Example: host 360, host
        /// padding 30, flow padding 6 and a 17 px scroll bar give 305, so a child with 12 px
        /// margins gets 293.
        /// </summary>
        private void ResizeFlowChildren()
        {
            int contentWidth = contentHost == null || contentHost.ClientSize.Width <= 0
                ? contentFlow.ClientSize.Width - contentFlow.Padding.Horizontal
                : contentHost.ClientSize.Width - contentHost.Padding.Horizontal - contentFlow.Padding.Horizontal;
            int width = Math.Max(120, contentWidth - SystemInformation.VerticalScrollBarWidth - 2);
            foreach (Control child in contentFlow.Controls)
            {
                child.Width = Math.Max(120, width - child.Margin.Horizontal);
                // Bubbles get their side margins recomputed for the current pane width before
                // their width is set, then their height is re-measured.
                if (child is RoundedPanel && child.Tag is bool)
                {
                    bool user = (bool)child.Tag;
                    child.Margin = user
                        ? new Padding(ClientSize.Width < 400 ? 20 : 36, 0, 0, 12)
                        : new Padding(0, 0, ClientSize.Width < 400 ? 10 : 26, 12);
                    child.Width = Math.Max(120, width - child.Margin.Horizontal);
                    ResizeConversationBubble(child);
                }
                // Forcing layout on panels with children runs their Resize handlers, which place
                // the absolutely positioned labels and buttons.
                if (child is RoundedPanel && child.Controls.Count > 0)
                {
                    child.PerformLayout();
                }
            }
        }

        /// <summary>
        /// Works only on the structure CreateConversationBubble builds (one two-row table with the
        /// message label in row 1); anything else is left unchanged.
        /// </summary>
        private static void ResizeConversationBubble(Control bubble)
        {
            if (bubble.Controls.Count != 1)
            {
                return;
            }
            var layout = bubble.Controls[0] as TableLayoutPanel;
            if (layout == null || layout.RowCount != 2 || layout.Controls.Count < 2)
            {
                return;
            }
            var message = layout.GetControlFromPosition(0, 1) as Label;
            if (message == null)
            {
                return;
            }
            int innerWidth = Math.Max(72, bubble.Width - bubble.Padding.Horizontal - 2);
            Size measured = TextRenderer.MeasureText(
                message.Text,
                message.Font,
                new Size(innerWidth, int.MaxValue),
                TextFormatFlags.WordBreak | TextFormatFlags.TextBoxControl | TextFormatFlags.NoPadding);
            // Height is the 24 px meta row, plus the measured text, plus 20 px vertical padding
            // and 8 px slack, with a 78 px minimum. A measured text height of 40 gives 92.
            bubble.Height = Math.Max(78, 24 + measured.Height + bubble.Padding.Vertical + 8);
        }

        /// <summary>
        /// Breakpoints: below 540 px is compact and below 400 px is narrow. Side padding is 10, 12
        /// or 18 px accordingly. It does nothing until BuildUi has created rootLayout.
        /// </summary>
        private void ApplyResponsiveLayout()
        {
            if (rootLayout == null)
            {
                return;
            }

            bool compact = ClientSize.Width < 540;
            bool narrow = ClientSize.Width < 400;
            int sidePadding = narrow ? 10 : compact ? 12 : 18;

            headerLayout.Padding = new Padding(sidePadding, 8, narrow ? 6 : 12, 4);
            headerLayout.ColumnStyles[0].SizeType = SizeType.Percent;
            headerLayout.ColumnStyles[0].Width = 100F;
            headerLayout.ColumnStyles[1].SizeType = SizeType.Absolute;
            headerLayout.ColumnStyles[1].Width = narrow ? 60F : compact ? 94F : 112F;
            headerLayout.ColumnStyles[2].SizeType = SizeType.Absolute;
            headerLayout.ColumnStyles[2].Width = narrow ? 28F : 34F;
            SetFont(headerTitleLabel, TitleFont, narrow ? 11F : 12F, FontStyle.Bold);
            SetFont(connectionLabel, TitleFont, narrow ? 8.2F : 9F, FontStyle.Bold);
            // Shortening happens in place, so widening the pane restores the long form only when
            // ShowRuntimeStatusAsync next writes the text.
            connectionLabel.Text = compact ? CompactConnectionText(connectionLabel.Text) : connectionLabel.Text;
            connectionLabel.Margin = new Padding(0, narrow ? 10 : 9, narrow ? 2 : 6, 0);
            SetFont(menuButton, TitleFont, narrow ? 9F : 10F, FontStyle.Bold);

            tabsLayout.Padding = new Padding(sidePadding, 0, sidePadding, 0);
            contextLayout.Padding = new Padding(sidePadding, 0, sidePadding, 2);
            currentPageButton.Width = narrow ? 68 : 86;
            preserveButton.Width = narrow ? 72 : 88;
            // Recomputed from the flag on every pass so the short or long label always matches the
            // current mode.
            preserveButton.Text = narrow
                ? (preserveSettings ? "保留" : "重构")
                : (preserveSettings ? "保留设置" : "允许重构");

            contentHost.Padding = new Padding(sidePadding, compact ? 6 : 8, narrow ? 6 : 12, 6);
            promptHost.Padding = new Padding(narrow ? 8 : 14, 4, narrow ? 8 : 14, 8);
            // The three action columns shrink together: 46/46/54 px when narrow, 60/60/66 when
            // compact, and 68/68/74 otherwise.
            actionLayout.ColumnStyles[1].Width = narrow ? 46F : compact ? 60F : 68F;
            actionLayout.ColumnStyles[2].Width = narrow ? 46F : compact ? 60F : 68F;
            actionLayout.ColumnStyles[3].Width = narrow ? 54F : compact ? 66F : 74F;
            attachmentActionButton.Text = narrow ? "+" : "素材";
            attachmentActionButton.AccessibleName = "添加素材";
            quickActionButton.Text = narrow ? "快捷" : "快捷";
            executeButton.Text = narrow ? "发送" : "发送";
            cancelButton.Text = narrow ? "停止" : "停止";
            SetFont(attachmentActionButton,
                TitleFont, narrow ? 9.2F : 8.8F, FontStyle.Regular);
            SetFont(quickActionButton,
                TitleFont, narrow ? 8.2F : 8.8F, FontStyle.Regular);
            SetFont(executeButton,
                TitleFont, narrow ? 8.4F : 8.8F, FontStyle.Bold);

            statusLayout.Padding = new Padding(narrow ? 8 : 14, 0, narrow ? 8 : 14, 0);
            statusLayout.ColumnStyles[0].Width = narrow ? 48F : 55F;
            statusLayout.ColumnStyles[1].Width = narrow ? 30F : 25F;
            statusLayout.ColumnStyles[2].Width = narrow ? 22F : 20F;
            SetFont(documentLabel, BodyFont, narrow ? 8.2F : 9F, FontStyle.Regular);
            SetFont(pageLabel, BodyFont, narrow ? 8F : 8.5F, FontStyle.Regular);
            SetFont(elapsedLabel, BodyFont, narrow ? 8F : 8.5F, FontStyle.Regular);
            ResizeFlowChildren();
        }

        /// <summary>
        /// Each call creates a new font and disposes the replaced one, so repeated layout passes do
        /// not pile up fonts.
        /// </summary>
        private static void SetFont(Control control, string family, float size, FontStyle style)
        {
            Font old = control.Font;
            Font font = new Font(family, size, style);
            // The Font setter keeps the current font when the new one equals it (a substituted
            // family never matches by name), so that font stays in use and the new one goes.
            if (font.Equals(old))
            {
                font.Dispose();
                return;
            }
            control.Font = font;
            old.Dispose();
        }

        /// <summary>
        /// Order matters: a known provider name in the text wins, then the connected marker, then
        /// any text of at most 8 characters as it is, else a generic connecting label. Blank text
        /// also gets the connecting label.
        /// </summary>
        private static string CompactConnectionText(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return "● 连接中";
            }
            if (text.IndexOf("DeepSeek", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return "● DeepSeek";
            }
            if (text.IndexOf("Codex", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return "● Codex";
            }
            if (text.IndexOf("已连接", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return "● 已连接";
            }
            if (text.Length <= 8)
            {
                return text;
            }
            return "● 连接中";
        }

        /// <summary>
        /// Enter without Shift suppresses the newline and starts a send without waiting for it.
        /// Shift+Enter falls through to the text box.
        /// </summary>
        private void PromptOnKeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Return && !e.Shift)
            {
                e.SuppressKeyPress = true;
                ExecuteAsync();
            }
        }

        /// <summary>
        /// The usability check runs both before posting and again inside the posted delegate,
        /// because revocation or disposal can happen while the message is queued. BeginInvoke's
        /// InvalidOperationException when no handle exists is swallowed.
        /// </summary>
        private void Ui(Action action)
        {
            if (!CanMutateUi())
            {
                return;
            }
            Action guarded = delegate
            {
                if (CanMutateUi())
                {
                    action();
                }
            };
            try
            {
                if (InvokeRequired)
                {
                    BeginInvoke(guarded);
                }
                else
                {
                    guarded();
                }
            }
            catch (InvalidOperationException)
            {
            }
        }

        /// <summary>
        /// The single test for UI access used after every await: not revoked, not disposed and not
        /// disposing.
        /// </summary>
        private bool CanMutateUi()
        {
            return !entitlementRevoked && !IsDisposed && !Disposing;
        }

        /// <summary>
        /// Blank input gives the generic "running" text. Longer input is cut to length-1 characters
        /// plus an ellipsis: "abcdef" with 4 gives "abc…".
        /// </summary>
        private static string Limit(string value, int length)
        {
            if (string.IsNullOrWhiteSpace(value)) return "后台执行中";
            return value.Length <= length ? value : value.Substring(0, length - 1) + "…";
        }

        /// <summary>
        /// Like Limit, but null or empty input is returned as it is, and at least one character
        /// survives: length 1 gives one character plus an ellipsis.
        /// </summary>
        private static string Trim(string value, int length)
        {
            return string.IsNullOrEmpty(value) || value.Length <= length ? value : value.Substring(0, Math.Max(1, length - 1)) + "…";
        }

        /// <summary>
        /// From 1 MiB up the size is shown in MB with one decimal (1,572,864 bytes give "1.5 MB");
        /// smaller sizes show whole KB with a minimum of 1. The format follows the current
        /// culture's decimal separator.
        /// </summary>
        private static string FormatBytes(long bytes)
        {
            if (bytes >= 1024L * 1024L) return (bytes / 1048576.0).ToString("0.0") + " MB";
            return Math.Max(1, bytes / 1024.0).ToString("0") + " KB";
        }

        /// <summary>
        /// Blank input falls back to the first known provider label. Either known provider name
        /// found anywhere wins; other names are shortened to 16 characters.
        /// </summary>
        private static string NormalizeProviderLabel(string provider)
        {
            if (string.IsNullOrWhiteSpace(provider)) return "Codex";
            if (provider.IndexOf("Codex", StringComparison.OrdinalIgnoreCase) >= 0) return "Codex";
            if (provider.IndexOf("DeepSeek", StringComparison.OrdinalIgnoreCase) >= 0) return "DeepSeek";
            return Limit(provider, 16);
        }
        /// <summary>
        /// Converts runtime turns to items and replaces the local list only when the role, message
        /// or time of any item differs. A null or empty array keeps local placeholders and returns
        /// false. The return value tells callers whether to reconcile the view.
        /// </summary>
        private bool SyncConversation(BoundlessConversationTurn[] turns)
        {
            if (turns == null || turns.Length == 0)
            {
                return false;
            }

            var next = new List<ConversationItem>(turns.Length);
            foreach (BoundlessConversationTurn turn in turns)
            {
                DateTime at;
                // A timestamp that cannot be parsed becomes the current time.
                if (!DateTime.TryParse(turn.CreatedAt, out at))
                {
                    at = DateTime.Now;
                }
                next.Add(new ConversationItem(
                    string.IsNullOrWhiteSpace(turn.Role) ? "无界 OS" : turn.Role,
                    turn.Message ?? string.Empty,
                    at,
                    string.Equals(turn.Role, "你", StringComparison.Ordinal)));
            }
            var changed = next.Count != conversation.Count;
            if (!changed)
            {
                for (int index = 0; index < next.Count; index++)
                {
                    if (!string.Equals(next[index].Role, conversation[index].Role, StringComparison.Ordinal)
                        || !string.Equals(next[index].Message, conversation[index].Message, StringComparison.Ordinal)
                        || next[index].At != conversation[index].At)
                    {
                        changed = true;
                        break;
                    }
                }
            }
            if (!changed)
            {
                return false;
            }
            conversation.Clear();
            conversation.AddRange(next);
            return true;
        }

        /// <summary>
        /// Every label gets its own font: the bold family when the style is Bold, the body family
        /// otherwise. The back colour is transparent so cards show through, and text is drawn with
        /// GDI.
        /// </summary>
        private static Label LabelFor(string text, float size, FontStyle style, Color color)
        {
            return new Label { Text = text, Font = new Font(style == FontStyle.Bold ? TitleFont : BodyFont, size, style), ForeColor = color, BackColor = Color.Transparent, UseCompatibleTextRendering = false };
        }

        /// <summary>
        /// Used for both tabs and plain buttons. The selected state only changes colour and weight;
        /// the callers set background colours.
        /// </summary>
        private static void StyleTab(Button button, string text, bool selected)
        {
            button.Text = text;
            button.Dock = DockStyle.Fill;
            button.FlatStyle = FlatStyle.Flat;
            button.FlatAppearance.BorderSize = 0;
            button.BackColor = Color.White;
            button.ForeColor = selected ? Accent : TextSecondary;
            button.Font = new Font(TitleFont, 8.8F, selected ? FontStyle.Bold : FontStyle.Regular);
            button.Cursor = Cursors.Hand;
            button.Padding = new Padding(0, 0, 0, 2);
        }

        /// <summary>
        /// The primary style is a filled accent button without a border; secondary buttons are
        /// white with a thin border.
        /// </summary>
        private static void StyleAction(Button button, bool primary)
        {
            button.Dock = DockStyle.Fill;
            button.Margin = primary ? new Padding(6, 3, 0, 2) : new Padding(0, 3, 0, 2);
            button.FlatStyle = FlatStyle.Flat;
            button.FlatAppearance.BorderSize = primary ? 0 : 1;
            button.FlatAppearance.BorderColor = Border;
            button.BackColor = primary ? Accent : Color.White;
            button.ForeColor = primary ? Color.White : TextSecondary;
            button.Font = new Font(TitleFont, 8.8F, primary ? FontStyle.Bold : FontStyle.Regular);
            button.Cursor = Cursors.Hand;
        }

        /// <summary>
        /// Shared palette. Accent marks selection and progress, the Canvas colour marks inactive
        /// tabs and section headings, and Success and Danger colour the history results.
        /// </summary>
        private static readonly Color Accent = Color.FromArgb(37, 99, 235);
        private static readonly Color AccentSoft = Color.FromArgb(231, 238, 255);
        private static readonly Color TextPrimary = Color.FromArgb(15, 23, 42);
        private static readonly Color TextSecondary = Color.FromArgb(71, 85, 105);
        private static readonly Color TextMuted = Color.FromArgb(100, 116, 139);
        private static readonly Color Canvas = Color.FromArgb(248, 250, 252);
        private static readonly Color Border = Color.FromArgb(226, 232, 240);
        private static readonly Color Success = Color.FromArgb(22, 163, 74);
        private static readonly Color Danger = Color.FromArgb(202, 55, 55);

        /// <summary>
        /// Unicode marshalling passes lParam as a wide string, which the cue-banner message
        /// expects.
        /// </summary>
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr SendMessage(IntPtr hWnd, int message, IntPtr wParam, string lParam);

        /// <summary>
        /// Owns the thumbnail. Dispose frees it and sets it to null, so views treat an item as
        /// having no preview afterwards.
        /// </summary>
        private sealed class AttachmentItem : IDisposable
        {
            public AttachmentItem(string path, string name, long length, Image thumbnail) { Path = path; Name = name; Length = length; Thumbnail = thumbnail; }
            public string Path { get; private set; }
            public string Name { get; private set; }
            public long Length { get; private set; }
            public Image Thumbnail { get; private set; }
            /// <summary>
            /// Upper-cased extension without the dot: "report.pdf" gives "PDF". Files without an
            /// extension get a generic label.
            /// </summary>
            public string KindLabel { get { string extension = System.IO.Path.GetExtension(Path).ToUpperInvariant().TrimStart('.'); return string.IsNullOrWhiteSpace(extension) ? "文件" : extension; } }
            public void Dispose() { if (Thumbnail != null) Thumbnail.Dispose(); Thumbnail = null; }
        }

        /// <summary>
        /// Immutable record of one finished or failed run; cancelled runs are not recorded.
        /// </summary>
        private sealed class HistoryItem
        {
            public HistoryItem(DateTime at, string instruction, bool success) { At = at; Instruction = instruction; Success = success; }
            public DateTime At { get; private set; }
            public string Instruction { get; private set; }
            public bool Success { get; private set; }
        }

        /// <summary>
        /// Immutable chat entry. Edits replace the whole item in the list, which lets
        /// ReconcileConversationSection compare items with plain equality checks.
        /// </summary>
        private sealed class ConversationItem
        {
            public ConversationItem(string role, string message, DateTime at, bool isUser)
            {
                Role = role;
                Message = message;
                At = at;
                IsUser = isUser;
            }

            public string Role { get; private set; }
            public string Message { get; private set; }
            public DateTime At { get; private set; }
            public bool IsUser { get; private set; }
        }
    }
}
