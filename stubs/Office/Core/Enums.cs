// Stand-in for Microsoft.Office.Core (Office's shared type library): the enums the code uses, with Office's values.
namespace Microsoft.Office.Core;

public enum MsoTriState
{
    msoTrue = -1,
    msoFalse = 0,
    msoCTrue = 1,
    msoTriStateMixed = -2,
    msoTriStateToggle = -3
}

public enum MsoAutoShapeType
{
    msoShapeMixed = -2,
    msoShapeRectangle = 1,
    msoShapeRoundedRectangle = 5,
    msoShapeOval = 9
}

public enum MsoZOrderCmd
{
    msoBringToFront = 0,
    msoSendToBack = 1,
    msoBringForward = 2,
    msoSendBackward = 3
}

public enum MsoFlipCmd
{
    msoFlipHorizontal = 0,
    msoFlipVertical = 1
}

public enum MsoThemeColorIndex
{
    msoNotThemeColor = 0,
    msoThemeColorDark1 = 1,
    msoThemeColorLight1 = 2,
    msoThemeColorDark2 = 3,
    msoThemeColorLight2 = 4,
    msoThemeColorAccent1 = 5,
    msoThemeColorAccent2 = 6,
    msoThemeColorAccent3 = 7,
    msoThemeColorAccent4 = 8,
    msoThemeColorAccent5 = 9,
    msoThemeColorAccent6 = 10
}

/// <summary>
/// Office's MsoShapeType has more members (callouts, charts, freeforms and others); only these are
/// defined here, with Office's values.
/// </summary>
public enum MsoShapeType
{
    msoAutoShape = 1,
    msoGroup = 6,
    msoLine = 9,
    msoPicture = 13,
    msoPlaceholder = 14,
    msoMedia = 16,
    msoTextBox = 17,
    msoTable = 19
}
