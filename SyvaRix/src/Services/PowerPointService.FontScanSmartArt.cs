/*
 * Gathers the fonts in every SmartArt node's text by passing each text range to
 * ScanTextRangeForFonts; a failing node is skipped, while a failure on the shape or node list ends
 * the scan silently.
 */
using SyvaRix.Models;

namespace SyvaRix.Services;

public sealed partial class PowerPointService
{
    private static void ScanSmartArtForFonts(dynamic shape, FontUsageCollector fonts)
    {
        dynamic smartArt = null;
        dynamic nodes = null;
        try
        {
            smartArt     = shape.SmartArt;
            nodes        = smartArt.AllNodes;
            var nodeCount = Convert.ToInt32(nodes.Count);
            // The COM node collection is 1-based, so indexes run from 1 through Count inclusive.
            for (int ni = 1; ni <= nodeCount; ni++)
            {
                dynamic node    = null;
                dynamic textFrame = null;
                dynamic textRange = null;
                try
                {
                    node = nodes.Item(ni);
                    textFrame = node.TextFrame2;
                    // Zero means no text; continue still passes through finally, so the node and
                    // frame get released.
                    if (Convert.ToInt32(textFrame.HasText) == 0) continue;
                    textRange = textFrame.TextRange;
                    ScanTextRangeForFonts(textRange, fonts);
                }
                catch { }
                finally
                {
                    // Released in reverse order of acquisition on every iteration.
                    ReleaseComReference(textRange);
                    ReleaseComReference(textFrame);
                    ReleaseComReference(node);
                }
            }
        }
        catch { }
        finally
        {
            // These outer references are held across the whole loop and freed once at the end.
            ReleaseComReference(nodes);
            ReleaseComReference(smartArt);
        }
    }
}
