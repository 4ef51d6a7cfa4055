using System.IO;
using System.Linq;
using Launcher.Data;
using UnityEngine;

namespace Launcher.Utils
{
    /// <summary>
    /// The launcher's file locations. Unity's Application paths can only be read on the main thread,
    /// so CachePaths (from Awake) keeps them for the extraction thread.
    /// </summary>
    public static class Paths
    {
        private static string s_dataPath;
        private static string s_persistentDataPath;

        /// <summary>
        /// The launcher's install folder, the parent of its data folder.
        /// </summary>
        public static string LauncherPath { get; private set; }

        public static string TemporaryCache { get; private set; }

        /// <summary>
        /// The list of installed modules; the patcher batch file copies it by this name.
        /// </summary>
        public static string ModulesFilePath => Path.Combine(s_dataPath, "modules");

        public static void CachePaths()
        {
            s_dataPath = Application.dataPath;
            s_persistentDataPath = Application.persistentDataPath;
            TemporaryCache = Application.temporaryCachePath;
            LauncherPath = Path.GetDirectoryName(s_dataPath);
        }

        public static string GetLauncherVersionFilePath()
        {
            return Path.Combine(s_dataPath, "version");
        }

        public static string GetModuleInstallPath(Module module)
        {
            return GetModuleInstallPath(module.Key);
        }

        public static string GetModuleInstallPath(string moduleKey)
        {
            return Path.Combine(s_persistentDataPath, moduleKey);
        }

        public static string GetModuleIconLocalPath(Module module)
        {
            return Path.Combine(TemporaryCache, module.Key, "icon.png");
        }

        /// <summary>
        /// The first .exe at the top of the last extracted folder, as offline mode looks for it.
        /// </summary>
        public static string FindExtractedModuleLocalPath()
        {
            return Directory.GetFiles(Extractor.LastExtractDestination).FirstOrDefault(f => f.EndsWith(".exe"));
        }

        public static string GetGrandParent(string path)
        {
            return Path.GetDirectoryName(Path.GetDirectoryName(path));
        }
    }
}
