using System;
using System.IO;
using AlvoMex.Diagnostics;

namespace AlvoMex.PptAddIn
{
    /// <summary>
    /// The add-in's diagnostic log: callers only queue a line; a background writer appends it to
    /// %LOCALAPPDATA%\AlvoMex\Logs\addin.log, which rolls over to addin.previous.log past 2 MB.
    /// </summary>
    internal static class AddInLog
    {
        private const long MaxBytes = 2 * 1024 * 1024;
        private static readonly BoundedBackgroundLog Writer = new BoundedBackgroundLog(WriteBatch, true, 256);

        public static void Write(string message)
        {
            Writer.Write(message);
        }

        private static void WriteBatch(string batch)
        {
            string directory = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "AlvoMex", "Logs");
            Directory.CreateDirectory(directory);
            string path = Path.Combine(directory, "addin.log");
            if (File.Exists(path) && new FileInfo(path).Length > MaxBytes)
            {
                File.Copy(path, Path.Combine(directory, "addin.previous.log"), true);
                File.Delete(path);
            }
            File.AppendAllText(path, batch);
        }
    }
}
