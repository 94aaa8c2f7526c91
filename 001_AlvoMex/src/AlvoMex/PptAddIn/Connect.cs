using System;
using System.Runtime.InteropServices;
using AlvoMex.PptAddIn.Bridge;
using AlvoMex.PptAddIn.Core;
using Extensibility;
using Application = Microsoft.Office.Interop.PowerPoint.Application;

namespace AlvoMex.PptAddIn
{
    /// <summary>
    /// The COM add-in PowerPoint loads (ProgID AlvoMex.PptAddIn). On connection, on PowerPoint's UI
    /// thread, it builds the add-in in dependency order: the UI-thread dispatcher, the command
    /// executor, the state and shortcut services, the task-pane entitlement gate, the bridge the
    /// shell talks to, and then the shell itself and its watchdog. Disconnection takes them down in
    /// reverse.
    /// </summary>
    [ComVisible(true)]
    [ProgId("AlvoMex.PptAddIn")]
    [ClassInterface(ClassInterfaceType.None)]
    public sealed class Connect : IDTExtensibility2
    {
        private OfficeStaDispatcher dispatcher;
        private PowerPointCommandExecutor executor;
        private PptStateService stateService;
        private InProcessShortcutService shortcutService;
        private BoundlessExperimentalEntitlementGate entitlementGate;
        private BraleFenBridgeServer bridge;
        private ShellSessionWatchdog watchdog;

        public void OnConnection(object Application, ext_ConnectMode ConnectMode, object AddInInst, ref Array custom)
        {
            Application app = (Application)Application;
            AddInLog.Write("add-in connecting. mode=" + ConnectMode);
            dispatcher = new OfficeStaDispatcher();
            executor = new PowerPointCommandExecutor(app);
            stateService = new PptStateService(app);
            shortcutService = new InProcessShortcutService(app, executor, stateService);
            entitlementGate = new BoundlessExperimentalEntitlementGate();
            bridge = new BraleFenBridgeServer(executor, stateService, dispatcher, shortcutService, app, SetBoundlessTaskPaneVisibility, entitlementGate);
            bridge.Start();
            // The bridge listens before the shell is asked to start, because the shell binds to
            // this process's pipe as soon as it runs.
            ShellProcessLauncher.EnsureShellRunning();
            watchdog = new ShellSessionWatchdog(
                () => ShellProcessLauncher.IsShellResponsive(),
                ShellProcessLauncher.EnsureShellRunning,
                () => ShellProcessLauncher.RecoverUnresponsiveShell("tray", string.Empty),
                ShellProcessLauncher.IsRuntimeIdentityRejected);
            watchdog.Start();
            AddInLog.Write("add-in connected. pipe=" + BraleFenBridgeServer.PipeName);
        }

        public void OnDisconnection(ext_DisconnectMode RemoveMode, ref Array custom)
        {
            AddInLog.Write("add-in disconnecting. mode=" + RemoveMode);
            watchdog?.Dispose();
            watchdog = null;
            bridge?.Dispose();
            bridge = null;
            entitlementGate = null;
            shortcutService?.Dispose();
            shortcutService = null;
            stateService = null;
            executor?.Dispose();
            executor = null;
            dispatcher?.Dispose();
            dispatcher = null;
        }

        public void OnAddInsUpdate(ref Array custom)
        {
        }

        public void OnStartupComplete(ref Array custom)
        {
        }

        public void OnBeginShutdown(ref Array custom)
        {
        }

        /// <summary>
        /// Shows or hides the 演示无界 task pane. Only reached behind the entitlement gate. This build
        /// has no task pane host (BoundlessTaskPaneControl is out of the build), so the request is
        /// logged and nothing is shown.
        /// </summary>
        private static void SetBoundlessTaskPaneVisibility(bool visible)
        {
            AddInLog.Write("boundless task pane " + (visible ? "show" : "hide") + " requested; no task pane host in this build.");
        }
    }
}
