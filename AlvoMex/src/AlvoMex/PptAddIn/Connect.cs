using System;
using System.Runtime.InteropServices;
using AlvoMex.PptAddIn.Bridge;
using AlvoMex.PptAddIn.Core;
using Extensibility;
using Microsoft.Office.Core;
using Application = Microsoft.Office.Interop.PowerPoint.Application;

namespace AlvoMex.PptAddIn
{
    /// <summary>
    /// The COM add-in PowerPoint loads (ProgID AlvoMex.PptAddIn). On connection, on PowerPoint's UI
    /// thread, it builds the add-in in dependency order: the UI-thread dispatcher, the command
    /// executor, the state and shortcut services, the task-pane entitlement gate, the bridge the
    /// shell talks to, and then the shell itself and its watchdog. Disconnection takes them down in
    /// reverse. As a task-pane consumer it receives Office's task-pane factory after connection and
    /// creates the 演示无界 pane with it on first request.
    /// </summary>
    [ComVisible(true)]
    [ProgId("AlvoMex.PptAddIn")]
    [ClassInterface(ClassInterfaceType.None)]
    public sealed class Connect : IDTExtensibility2, ICustomTaskPaneConsumer
    {
        private OfficeStaDispatcher dispatcher;
        private PowerPointCommandExecutor executor;
        private PptStateService stateService;
        private InProcessShortcutService shortcutService;
        private BoundlessExperimentalEntitlementGate entitlementGate;
        private BraleFenBridgeServer bridge;
        private ShellSessionWatchdog watchdog;
        private ICTPFactory taskPaneFactory;
        private CustomTaskPane boundlessTaskPane;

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
            DeleteBoundlessTaskPane();
            taskPaneFactory = null;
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

        public void CTPFactoryAvailable(ICTPFactory CTPFactoryInst)
        {
            taskPaneFactory = CTPFactoryInst;
        }

        /// <summary>
        /// Shows or hides the 演示无界 task pane, on PowerPoint's UI thread. Only reached behind the
        /// entitlement gate. The first show creates the pane through Office's task-pane factory and
        /// puts the pane's control into it; hiding keeps the pane and its conversation.
        /// </summary>
        private void SetBoundlessTaskPaneVisibility(bool visible)
        {
            if (boundlessTaskPane == null)
            {
                if (!visible)
                {
                    return;
                }
                if (taskPaneFactory == null)
                {
                    throw new InvalidOperationException("PowerPoint has not provided the task pane factory.");
                }
                boundlessTaskPane = taskPaneFactory.CreateCTP(BoundlessTaskPaneHost.ComProgId, "演示无界", Type.Missing);
                var host = (BoundlessTaskPaneHost)boundlessTaskPane.ContentControl;
                host.Controls.Add(new BoundlessTaskPaneControl(entitlementGate, DeleteBoundlessTaskPane));
            }
            boundlessTaskPane.Visible = visible;
            AddInLog.Write("boundless task pane " + (visible ? "shown." : "hidden."));
        }

        /// <summary>
        /// Tears the pane down: on disconnection, and when the pane reports that its entitlement
        /// lease was revoked. The next show creates a new one.
        /// </summary>
        private void DeleteBoundlessTaskPane()
        {
            CustomTaskPane pane = boundlessTaskPane;
            boundlessTaskPane = null;
            if (pane != null)
            {
                pane.Delete();
                AddInLog.Write("boundless task pane deleted.");
            }
        }
    }
}
