// Stand-in for Microsoft.Office.Core: the objects the add-in uses typed (text frame 2, command bars).
namespace Microsoft.Office.Core;

public interface TextFrame2
{
    MsoTriState HasText { get; }
    MsoTriState WordWrap { get; set; }
    TextRange2 TextRange { get; }
}

public interface TextRange2
{
    string Text { get; set; }
    Font2 Font { get; }
}

public interface Font2
{
    float Size { get; set; }
}

public interface CommandBars
{
    void ExecuteMso(string idMso);
}

/// <summary>Implemented by a COM add-in that hosts custom task panes; the host hands it the factory after connection.</summary>
public interface ICustomTaskPaneConsumer
{
    void CTPFactoryAvailable(ICTPFactory CTPFactoryInst);
}

public interface ICTPFactory
{
    CustomTaskPane CreateCTP(string CTPAxID, string CTPTitle, object CTPParentWindow);
}

public interface CustomTaskPane
{
    object ContentControl { get; }
    bool Visible { get; set; }
    void Delete();
}
