/*
 * Partial-class state for working against a running PowerPoint instance: its application handle,
 * numeric selection and shape type codes, and a remembered sample slide and shape id.
 */
using System.Web.Script.Serialization;

namespace AlvoMex.PptAddIn.Core
{
    internal sealed partial class SimilarSelectEngine
    {
        /// <summary>
        /// Values equal PowerPoint's selection-type enumeration.
        /// </summary>
        private const int SelectionShapes = 2;
        private const int SelectionText = 3;
        /// <summary>
        /// Values equal the Office shape-type enumeration.
        /// </summary>
        private const int TypeAutoShape = 1;
        private const int TypeChart = 3;
        private const int TypeFreeform = 5;
        private const int TypeGroup = 6;
        private const int TypeLine = 9;
        private const int TypeLinkedPicture = 11;
        private const int TypePicture = 13;
        private const int TypePlaceholder = 14;
        private const int TypeTextBox = 17;
        private const int TypeTable = 19;
        private const int TypeGraphic = 28;

        private readonly Microsoft.Office.Interop.PowerPoint.Application app;
        /// <summary>
        /// Both ids start at -1, which PowerPoint never assigns as a slide or shape id.
        /// </summary>
        private int sampleSlideId = -1;
        private int sampleShapeId = -1;

        public SimilarSelectEngine(Microsoft.Office.Interop.PowerPoint.Application app)
        {
            this.app = app;
        }
    }
}
