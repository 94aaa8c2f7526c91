using System;

namespace AlvoMex.PptAddIn.Core
{
    internal sealed partial class PowerPointCommandExecutor
    {
        private bool roundedRectangleSelectionSubscribed;

        /// <summary>
        /// Starts PowerPoint's own rectangle tool and waits, up to the initialization timeout, for
        /// the shape the user draws on this slide: the selection change that brings it turns it into
        /// a zero-radius rounded rectangle (HandleRoundedRectangleSelectionChange).
        /// </summary>
        private bool BeginRoundedRectangleDrawing()
        {
            CancelRoundedRectangleInitialization();
            if (!ExecuteNativeDrawingTool("rectangle"))
                return false;
            int slideId;
            int shapeCount;
            if (!TryReadActiveSlideShapeState(out slideId, out shapeCount))
                return true;

            pendingRoundedRectangleSlideId = slideId;
            pendingRoundedRectangleShapeCount = shapeCount;
            awaitingRoundedRectangleInitialization = true;
            app.WindowSelectionChange += HandleRoundedRectangleSelectionChange;
            roundedRectangleSelectionSubscribed = true;
            roundedRectangleInitializationTimer.Start();
            return true;
        }

        private void CancelRoundedRectangleInitialization()
        {
            awaitingRoundedRectangleInitialization = false;
            roundedRectangleInitializationTimer.Stop();
            if (!roundedRectangleSelectionSubscribed)
                return;
            roundedRectangleSelectionSubscribed = false;
            try { app.WindowSelectionChange -= HandleRoundedRectangleSelectionChange; } catch { }
        }
    }
}
