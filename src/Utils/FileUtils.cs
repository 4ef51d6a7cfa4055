/*
 * Small file helpers: reading a text file that may not exist, and clearing read-only flags under a
 * folder.
 */
using System.IO;

namespace Launcher.Utils
{
    public static class FileUtils
    {
        /// <summary>
        /// The file's text, or null when there is no such file.
        /// </summary>
        public static string GetTextFileContents(string path)
        {
            return File.Exists(path) ? File.ReadAllText(path) : null;
        }

        public static void RemoveReadOnlyFromDirectoryContents(string path)
        {
            // AllDirectories walks every subfolder, and a missing folder throws; only the ReadOnly
            // bit is cleared and other attributes are kept.
            foreach (var file in Directory.GetFiles(path, "*", SearchOption.AllDirectories))
            {
                var attributes = File.GetAttributes(file);
                if ((attributes & FileAttributes.ReadOnly) != 0)
                    File.SetAttributes(file, attributes & ~FileAttributes.ReadOnly);
            }
        }
    }
}
