// Stand-in for Microsoft.Office.Interop.PowerPoint: the objects the add-in uses typed. The in-memory
// classes under InMemory implement them; late-bound callers reach those classes' public members.
using Microsoft.Office.Core;

namespace Microsoft.Office.Interop.PowerPoint;

public delegate void EApplication_WindowSelectionChangeEventHandler(Selection Sel);

/// <summary>
/// These are plain interfaces that declare only a few members each. The real interop types are
/// COM-imported and expose many more members.
/// </summary>
public interface Application
{
    int HWND { get; }
    DocumentWindow ActiveWindow { get; }
    Presentation ActivePresentation { get; }
    Microsoft.Office.Core.CommandBars CommandBars { get; }
    MsoTriState DisplayGuides { get; set; }
    event EApplication_WindowSelectionChangeEventHandler WindowSelectionChange;
}

public interface Presentation
{
    PageSetup PageSetup { get; }
}

public interface PageSetup
{
    float SlideWidth { get; set; }
    float SlideHeight { get; set; }
}

public interface DocumentWindow
{
    Selection Selection { get; }
    View View { get; }
    PpViewType ViewType { get; set; }
    Pane ActivePane { get; }
}

public interface Pane
{
    PpViewType ViewType { get; }
}

public interface View
{
    object Slide { get; }
    void PasteSpecial(PpPasteDataType DataType = PpPasteDataType.ppPasteDefault, MsoTriState DisplayAsIcon = MsoTriState.msoFalse,
        string IconFileName = "", int IconIndex = 0, string IconLabel = "", MsoTriState Link = MsoTriState.msoFalse);
}

public interface Slide
{
    int SlideID { get; }
}

public interface Selection
{
    PpSelectionType Type { get; }
    ShapeRange ShapeRange { get; }
    TextRange TextRange { get; }
}

public interface ShapeRange : System.Collections.IEnumerable
{
    int Count { get; }
    Shape this[object Index] { get; }
    void Select(MsoTriState Replace = MsoTriState.msoTrue);
    void Flip(MsoFlipCmd FlipCmd);
}

public interface GroupShapes : System.Collections.IEnumerable
{
    int Count { get; }
    Shape this[object Index] { get; }
}

/// <summary>
/// The real Shape also has Rotation, Visible, Line and Tags, among others. Code typed against this
/// interface can't reach them.
/// </summary>
public interface Shape
{
    float Left { get; set; }
    float Top { get; set; }
    float Width { get; set; }
    float Height { get; set; }
    MsoShapeType Type { get; }
    MsoAutoShapeType AutoShapeType { get; set; }
    string Name { get; set; }
    Adjustments Adjustments { get; }
    GroupShapes GroupItems { get; }
    FillFormat Fill { get; }
    TextFrame TextFrame { get; }
    Microsoft.Office.Core.TextFrame2 TextFrame2 { get; }
    int ZOrderPosition { get; }
    void ZOrder(MsoZOrderCmd ZOrderCmd);
    ShapeRange Duplicate();
    void Select(MsoTriState Replace = MsoTriState.msoTrue);
    void PickUp();
    void Apply();
}

public interface Adjustments
{
    float this[int Index] { get; set; }
}

public interface FillFormat
{
    MsoTriState Visible { get; set; }
    float Transparency { get; set; }
    ColorFormat ForeColor { get; }
}

public interface ColorFormat
{
    int RGB { get; set; }
    MsoThemeColorIndex ObjectThemeColor { get; set; }
    float Brightness { get; set; }
}

public interface TextFrame
{
    MsoTriState WordWrap { get; set; }
    TextRange TextRange { get; }
}

public interface TextRange
{
    string Text { get; set; }
    Font Font { get; }
}

public interface Font
{
    float Size { get; set; }
}
