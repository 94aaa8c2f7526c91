/*
 * Lists the criteria for selecting shapes similar to a reference: a Smart mode, plus modes that
 * each match one trait, such as type, colour, size, stroke, font or text level.
 */
using AlvoMex.Shared;
using Microsoft.Office.Interop.PowerPoint;
using SyvaRix.Session;
using SMsoShapeType = Microsoft.Office.Core.MsoShapeType;

namespace SyvaRix.Services
{
    public enum SimilarSelectMode
    {
        Smart,
        SameType,
        SameStyle,
        SameColor,
        SameSize,
        SameWidth,
        SameHeight,
        SameRadius,
        SameStroke,
        SameShadow,
        SameOpacity,
        SameFont,
        SameTextLevel,
        SamePositionPattern,
        SameStructure
    }
}
