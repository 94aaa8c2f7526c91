// Stand-in for Office's custom task panes (ICTPFactory, CustomTaskPane): CreateCTP creates the control
// registered under the ProgID, as COM would, and hosts it in a tool window that Visible shows or hides.
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Microsoft.Office.Core;

namespace Microsoft.Office.Interop.PowerPoint.InMemory;

public sealed class PptTaskPaneFactory : ICTPFactory
{
    private const int ClassNotRegistered = unchecked((int)0x80040154);

    public CustomTaskPane CreateCTP(string CTPAxID, string CTPTitle, object CTPParentWindow)
    {
        // Mono has no COM class registry: the ProgID is looked up among the loaded assemblies' classes.
        Type type = AppDomain.CurrentDomain.GetAssemblies()
            .SelectMany(LoadableTypes)
            .FirstOrDefault(candidate => candidate.GetCustomAttribute<ProgIdAttribute>()?.Value == CTPAxID
                && typeof(Control).IsAssignableFrom(candidate));
        if (type == null) throw new COMException("Class not registered: " + CTPAxID, ClassNotRegistered);
        return new PptCustomTaskPane(CTPTitle, (Control)Activator.CreateInstance(type));
    }

    private static IEnumerable<Type> LoadableTypes(Assembly assembly)
    {
        try
        {
            return assembly.GetTypes();
        }
        catch (ReflectionTypeLoadException ex)
        {
            return ex.Types.Where(type => type != null);
        }
    }
}

public sealed class PptCustomTaskPane : CustomTaskPane
{
    private readonly Form window;

    internal PptCustomTaskPane(string title, Control content)
    {
        window = new Form { Text = title, FormBorderStyle = FormBorderStyle.SizableToolWindow, ShowInTaskbar = false, Width = 400, Height = 720 };
        content.Dock = DockStyle.Fill;
        window.Controls.Add(content);
        // Closing the pane's window hides it, as the close button of an Office task pane does.
        window.FormClosing += (sender, args) =>
        {
            if (args.CloseReason != CloseReason.UserClosing) return;
            args.Cancel = true;
            window.Hide();
        };
        ContentControl = content;
    }

    public object ContentControl { get; }

    public bool Visible
    {
        get => !window.IsDisposed && window.Visible;
        set
        {
            if (window.IsDisposed) throw new COMException("The task pane has been deleted.");
            window.Visible = value;
        }
    }

    /// <summary>Removes the pane: its window and the control in it are destroyed.</summary>
    public void Delete() => window.Dispose();
}
