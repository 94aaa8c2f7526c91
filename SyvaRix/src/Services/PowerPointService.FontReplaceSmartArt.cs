/*
 * Applies the requested font replacement to the text of each SmartArt node in one shape by walking
 * the shape's AllNodes collection and handing each node's text range to
 * ApplyPresentationFontsToRange. A node that throws is counted as a failed object and the walk
 * moves on. A failure reading the SmartArt or its node list counts the whole shape as skipped. COM
 * references are released in finally blocks, innermost first.
 */
using System;
using System.Collections.Generic;

namespace SyvaRix.Services
{
    public sealed partial class PowerPointService
    {
        private void ProcessSmartArtFonts(object shape, FontObjectScope scope, PresentationTextRole role, PresentationFontReplaceRequest request, ISet<string> protectedFonts, PresentationFontReplaceResult result)
        {
            dynamic smartArt = null;
            dynamic nodes = null;
            try
            {
                smartArt = ((dynamic)shape).SmartArt;
                nodes = smartArt.AllNodes;
                var count = Convert.ToInt32(nodes.Count);

                // COM collections are 1-based, so the loop runs from 1 through Count inclusive; a
                // count of zero does no work.
                for (int index = 1; index <= count; index++)
                {
                    dynamic node = null;
                    dynamic textFrame = null;
                    dynamic textRange = null;
                    try
                    {
                        node = nodes.Item(index);
                        textFrame = node.TextFrame2;
                        // Nodes whose HasText reads as 0 are skipped before IncrementObjectScope,
                        // so only nodes with text are counted in the scope and passed on for
                        // replacement.
                        if (ReadInt(() => textFrame.HasText, 0) == 0)
                        {
                            continue;
                        }

                        textRange = textFrame.TextRange;
                        IncrementObjectScope(scope, result);
                        ApplyPresentationFontsToRange(textRange, role, request, protectedFonts, result);
                    }
                    catch
                    {
                        // A failing node is counted and the loop continues with the next node.
                        result.FailedObjects++;
                    }
                    finally
                    {
                        // These releases also run on the continue path, so an empty node still has
                        // its frame and node released.
                        ReleaseComReference(textRange);
                        ReleaseComReference(textFrame);
                        ReleaseComReference(node);
                    }
                }
            }
            catch
            {
                result.SkippedObjects++;
            }
            finally
            {
                ReleaseComReference(nodes);
                ReleaseComReference(smartArt);
            }
        }
    }
}
