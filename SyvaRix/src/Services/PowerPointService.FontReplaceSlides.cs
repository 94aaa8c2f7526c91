/*
 * Walks every slide of a PowerPoint presentation through late-bound COM and passes each slide's
 * shapes to ProcessFontShapes in Slide scope, with a role context built from those shapes and the
 * slide size. It then passes the slide's notes-page shapes in Notes scope. A failing slide adds
 * one to FailedObjects and the loop moves on to the next slide. Each COM object obtained is
 * released in a finally block.
 */
using System;
using System.Collections.Generic;
using SyvaRix.Models;

namespace SyvaRix.Services;

public sealed partial class PowerPointService
{
    private void ProcessPresentationSlides(dynamic presentation, PresentationFontReplaceRequest request, ISet<string> protectedFonts, double slideWidth, double slideHeight, PresentationFontReplaceResult result)
    {
        dynamic slides = null;
        try
        {
            slides = presentation.Slides;
            var count = Convert.ToInt32(slides.Count);
            // COM collections are 1-based, so the index runs from 1 through Count inclusive.
            for (var index = 1; index <= count; index++)
            {
                dynamic slide = null;
                dynamic shapes = null;
                try
                {
                    slide = slides.Item(index);
                    shapes = slide.Shapes;
                    var context = BuildFontRoleContext(shapes, slideWidth, slideHeight);
                    ProcessFontShapes(shapes, FontObjectScope.Slide, null, context, request, protectedFonts, result);
                    ProcessNotesPage(slide, request, protectedFonts, slideWidth, slideHeight, result);
                }
                catch
                {
                    // Notes errors are caught inside ProcessNotesPage, so only failures in the
                    // slide pass reach this counter.
                    result.FailedObjects++;
                }
                finally
                {
                    // Released in reverse order of acquisition: shapes, then their slide.
                    ReleaseComReference(shapes);
                    ReleaseComReference(slide);
                }
            }
        }
        finally
        {
            ReleaseComReference(slides);
        }
    }

    private void ProcessNotesPage(dynamic slide, PresentationFontReplaceRequest request, ISet<string> protectedFonts, double slideWidth, double slideHeight, PresentationFontReplaceResult result)
    {
        dynamic notesPage = null;
        dynamic shapes = null;
        try
        {
            notesPage = slide.NotesPage;
            shapes = notesPage.Shapes;
            // Notes text is forced to the Body role, with a directly built context instead of one
            // derived from the notes shapes.
            ProcessFontShapes(shapes, FontObjectScope.Notes, PresentationTextRole.Body, new FontRoleContext(slideWidth, slideHeight, 18d), request, protectedFonts, result);
        }
        catch
        {
            // 备注页缺失属于正常情况；正文替换失败也不应中断整页演示文稿。
        }
        finally
        {
            ReleaseComReference(shapes);
            ReleaseComReference(notesPage);
        }
    }
}
