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
