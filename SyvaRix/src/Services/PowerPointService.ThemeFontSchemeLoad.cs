/*
 * Loads a theme font scheme from an XML string by writing it to a uniquely named temp file,
 * calling the late-bound Load on that path, then deleting the file.
 */
using System;
using System.IO;
using System.Text;

namespace SyvaRix.Services;

public sealed partial class PowerPointService
{
    private static void LoadThemeFontSchemeXml(object schemeObject, string xml)
    {
        dynamic scheme = schemeObject;
        string tempPath = Path.Combine(Path.GetTempPath(), $"AlvoMex.ThemeFonts.{Guid.NewGuid():N}.xml");
        try
        {
            // Null XML becomes an empty file, and no byte-order mark is written.
            File.WriteAllText(tempPath, xml ?? string.Empty, new UTF8Encoding(false));
            scheme.Load(tempPath);
        }
        finally
        {
            // Delete errors are swallowed so that cleanup never replaces an exception thrown by
            // Load.
            try
            {
                if (File.Exists(tempPath))
                {
                    File.Delete(tempPath);
                }
            }
            catch
            {
            }
        }
    }
}
