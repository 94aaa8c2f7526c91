/*
 * Loads a theme font scheme from an XML string by writing it to a uniquely named temporary file,
 * passing that path to the scheme's Load, and deleting the file afterward.
 */
using System;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;
using Microsoft.Office.Core;
using Microsoft.Office.Interop.PowerPoint;
using SyvaRix.Forms;
using SyvaRix.Models;
using Application = Microsoft.Office.Interop.PowerPoint.Application;
using Shape = Microsoft.Office.Interop.PowerPoint.Shape;
using Point = System.Drawing.Point;
using RectangleF = System.Drawing.RectangleF;
using Size = System.Drawing.Size;

namespace SyvaRix.Services
{
    public sealed partial class PowerPointService
    {
        private static void LoadThemeFontSchemeXml(object schemeObject, string xml)
        {
            dynamic scheme = schemeObject;
            // Format N gives 32 hex digits without hyphens, so concurrent calls do not share a
            // file.
            string tempPath = Path.Combine(Path.GetTempPath(), string.Format("AlvoMex.ThemeFonts.{0:N}.xml", Guid.NewGuid()));
            try
            {
                // Null XML is written as an empty file, with no byte-order mark.
                File.WriteAllText(tempPath, xml ?? string.Empty, new UTF8Encoding(false));
                scheme.Load(tempPath);
            }
            finally
            {
                try
                {
                    // Delete failures are swallowed so they cannot mask an exception thrown by
                    // Load.
                    if (File.Exists(tempPath)) File.Delete(tempPath);
                }
                catch { }
            }
        }
    }
}
