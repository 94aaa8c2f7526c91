/*
 * Chooses whether alignment is measured against the selection or against the slide.
 */
using Microsoft.Office.Interop.PowerPoint;

namespace SyvaRix.Services
{
    public enum AlignMode { Selection, Slide }
}
