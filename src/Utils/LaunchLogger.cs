using System;
using System.IO;
using UnityEngine;

namespace Launcher.Utils
{
    public static class LaunchLogger
    {
        /// <summary>
        /// The player log is started anew on each start; a copy beside the launcher keeps the last run's.
        /// </summary>
        public static void Backup()
        {
            try
            {
                File.Copy(Application.consoleLogPath, Path.Combine(Paths.LauncherPath, "launcher_log.txt"), true);
            }
            catch (Exception e)
            {
                Debug.LogWarning("Could not back up the launcher log: " + e.Message);
            }
        }
    }
}
