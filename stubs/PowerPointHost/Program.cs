// Stand-in for PowerPoint (the program): opens a presentation description, shows its active slide,
// loads the add-in's start class as PowerPoint loads a COM add-in, and writes the presentation's state
// after each change. It runs under the copy of mono named POWERPNT that its build makes, so its process is named POWERPNT.
using System.Reflection;
using System.Windows.Forms;
using Extensibility;
using Microsoft.Office.Interop.PowerPoint.InMemory;

namespace PowerPointHost;

internal static class Program
{
    internal const string AddInStartClass = "AlvoMex.PptAddIn.Connect";

    [STAThread]
    private static int Main(string[] args)
    {
        string presentationPath = null, statePath = null, addInPath = null;
        for (int i = 0; i < args.Length; i++)
        {
            switch (args[i])
            {
                case "--state" when i + 1 < args.Length: statePath = args[++i]; break;
                case "--addin" when i + 1 < args.Length: addInPath = args[++i]; break;
                default: presentationPath = args[i]; break;
            }
        }
        if (presentationPath == null)
        {
            Console.Error.WriteLine("usage: POWERPNT PowerPointHost.exe <presentation.json> [--state <file>] [--addin <SyvaRix.exe>]");
            return 2;
        }

        Application.EnableVisualStyles();
        var application = new PptApplication();
        PresentationFile.Open(application, presentationPath);
        using var form = new HostForm(application, statePath, LoadAddIn(addInPath));
        Application.Run(form);
        return 0;
    }

    /// <summary>The add-in's start class, or null when no add-in is named or its assembly lacks the class.</summary>
    private static IDTExtensibility2 LoadAddIn(string path)
    {
        if (path == null)
        {
            return null;
        }
        var type = Assembly.LoadFrom(Path.GetFullPath(path)).GetType(AddInStartClass);
        if (type == null)
        {
            Console.Error.WriteLine(AddInStartClass + " is not in " + path + "; starting without the add-in.");
            return null;
        }
        return (IDTExtensibility2)Activator.CreateInstance(type);
    }
}
