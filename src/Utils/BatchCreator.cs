/*
 * Writes a Windows batch script that swaps the running launcher for freshly extracted files, and
 * returns an unstarted cmd.exe process that runs it. The script waits, deletes the old executable
 * and UnityPlayer.dll, moves the modules folder aside, removes the old data folder, xcopies the
 * extracted tree over the launcher folder, and deletes the extraction's grandparent folder. It
 * then puts modules back, relaunches with the current arguments and deletes itself. It reads
 * Extractor.LastExtractDestination, so an extraction must have run first, and the caller must
 * start the returned process.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using Launcher.Data;

namespace Launcher.Utils
{
    public static class BatchCreator
    {
        public static Process CreateLauncherPatcher()
        {
            // The grandparent of the extraction destination is the folder the script removes with
            // rd after the copy.
            var dataDirectory = Paths.GetGrandParent(Extractor.LastExtractDestination);
            var systemPath = Environment.GetFolderPath(Environment.SpecialFolder.System);
            // Full System32 paths let the script run these tools without resolving them through
            // PATH.
            var chcpPath = Path.Combine(systemPath, "chcp.com");
            var pingPath = Path.Combine(systemPath, "ping.exe");
            var xcopyPath = Path.Combine(systemPath, "xcopy.exe");
            // Each command is echoed and then run, both appending to upgrade_log.txt. chcp 1252
            // matches the encoding the file is written in, and ping -n 5 gives a pause of about
            // four seconds before the old files are deleted. The final (goto) line deletes the
            // batch file itself. In {6}, & becomes ^& and % becomes %% so cmd passes them
            // literally: a&b% turns into a^&b%%.
            var batchFileContents = string.Format(
@"echo ""{0}"" 1252 > upgrade_log.txt
""{0}"" 1252 >> upgrade_log.txt
echo, >> upgrade_log.txt
echo,
echo Updating Garrilia Launcher. Please wait...
echo,
echo ""{1}"" -n 5 localhost >> upgrade_log.txt
""{1}"" -n 5 localhost >> upgrade_log.txt
echo, >> upgrade_log.txt
echo del GarriliaLauncher.exe >> upgrade_log.txt
del GarriliaLauncher.exe >> upgrade_log.txt
echo, >> upgrade_log.txt
echo del UnityPlayer.dll >> upgrade_log.txt
del UnityPlayer.dll >> upgrade_log.txt
echo, >> upgrade_log.txt
echo copy .\GarriliaLauncher_Data\modules modules >> upgrade_log.txt
copy .\GarriliaLauncher_Data\modules modules >> upgrade_log.txt
echo, >> upgrade_log.txt
echo rd GarriliaLauncher_Data /S /Q >> upgrade_log.txt
rd GarriliaLauncher_Data /S /Q >> upgrade_log.txt
echo, >> upgrade_log.txt
echo ""{2}"" ""{3}"" ""{4}"" /E /C /Q /R /K /Y >> upgrade_log.txt
""{2}"" ""{3}"" ""{4}"" /E /C /Q /R /K /Y >> upgrade_log.txt
echo, >> upgrade_log.txt
echo rd ""{5}"" /S /Q >> upgrade_log.txt
rd ""{5}"" /S /Q >> upgrade_log.txt
echo, >> upgrade_log.txt
echo copy modules .\GarriliaLauncher_Data\modules >> upgrade_log.txt
copy modules .\GarriliaLauncher_Data\modules >> upgrade_log.txt
echo, >> upgrade_log.txt
echo del modules >> upgrade_log.txt
del modules >> upgrade_log.txt
echo, >> upgrade_log.txt
echo start """" ""{4}\GarriliaLauncher.exe"" {6} >> upgrade_log.txt
start """" ""{4}\GarriliaLauncher.exe"" {6} >> upgrade_log.txt
(goto) 2>nul & del ""%~f0""",
                chcpPath,
                pingPath,
                xcopyPath,
                SlashesToPlatformSeparator(Extractor.LastExtractDestination),
                SlashesToPlatformSeparator(Paths.LauncherPath),
                dataDirectory,
                CommandLineArguments.LauncherArgumentsString.Replace("&", "^&").Replace("%", "%%"));

            var filePath = SlashesToPlatformSeparator(Path.Combine(Paths.LauncherPath, "patch.bat"));
            // Code page 1252 here must stay in step with the chcp 1252 call at the top of the
            // script.
            File.WriteAllText(filePath, batchFileContents, Encoding.GetEncoding(1252));

            var cmdPath = Path.Combine(systemPath, "cmd.exe");
            // The process is returned unstarted. /Q turns echo off and /C exits when the script
            // ends. The working directory makes the relative del, rd and copy commands act inside
            // the launcher folder.
            return new Process
            {
                StartInfo =
                {
                    FileName = cmdPath,
                    Arguments = $"/Q /C \"{filePath}\"",
                    UseShellExecute = true,
                    CreateNoWindow = true,
                    WorkingDirectory = Paths.LauncherPath
                }
            };
        }

        /// <summary>
        /// Turns forward slashes into the platform separator, so on Windows C:/a/b becomes C:\a\b.
        /// </summary>
        private static string SlashesToPlatformSeparator(string path)
        {
            return path.Replace("/", Path.DirectorySeparatorChar.ToString(CultureInfo.InvariantCulture));
        }
    }
}
