using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Launcher.Data;
using Xunit;

namespace Launcher.Tests
{
    /// <summary>
    /// One test a job, run the way a user runs the launcher (README), and the failures where its code branches.
    /// </summary>
    public class JobTests
    {
        /// <summary>
        /// This is the server folder of company c1, module m1 and the standalone build. The tests
        /// serve config.xml and win/ files under it.
        /// </summary>
        private const string ModuleFiles = LauncherSetup.Prod + "c1/m1/standalone/";
        /// <summary>
        /// {0} takes extra elements, such as IconMD5 or LocalizedTitle, and is empty when a test
        /// needs none.
        /// </summary>
        private const string Config = "<Config><Version>2</Version><Title>Fire safety</Title><Description>Leave the building.</Description>{0}</Config>";

        // A PNG's signature and the start of its header: 2 x 3 pixels.
        private static readonly byte[] Icon = { 0x89, 0x50, 0x4E, 0x47, 13, 10, 26, 10, 0, 0, 0, 13, 0x49, 0x48, 0x44, 0x52, 0, 0, 0, 2, 0, 0, 0, 3 };

        [Fact]
        public void LaunchInstallsTheNewestVersionAndStartsIt()
        {
            using var setup = new LauncherSetup();
            setup.Serve(ModuleFiles + "config.xml", string.Format(Config, ""));
            File.WriteAllBytes(Path.Combine(setup.Cdn, ModuleFiles, "icon.png"), Icon);
            setup.ServeModule("1.2.0", filler: 500_000); // half a second, so the icon is in before the module starts
            // The query string passes through unchanged as the module's arguments, as the Started
            // entry below shows.
            using var run = new Run(setup, new[] { "c1", "m1", "a=1&b=2" }, "1000000", null);

            var output = run.WaitForExit();

            Assert.Contains("[ModuleTitle] Fire safety", output);
            Assert.Contains("[ModuleDescription] Leave the building.", output);
            // LoadImage reads the width and height big-endian from bytes 16 to 23 of Icon, which
            // gives 2 and 3.
            Assert.Contains("[ModuleIcon] 2x3 texture", output);
            // The icon is cached under the stub's temporaryCachePath, Temp/Company/Launcher,
            // followed by company and module.
            Assert.Equal(Icon, File.ReadAllBytes(Path.Combine(setup.InstallFolder, "Temp/Company/Launcher/c1/m1/icon.png")));
            Assert.Equal(new[] { LauncherSetup.Prod + "c1/m1 1.2.0 a=1&b=2" }, setup.Started());
            var module = Assert.Single(setup.ReadModules());
            Assert.Equal(("c1/m1", "1.2.0", "Fire safety"), (module.Key, module.VersionString, module.Metadata.Title));
            Assert.Equal(Path.Combine(setup.InstallFolder, "PersistentData/c1/m1/Sim.exe"), module.LocalPath);
        }

        [Fact]
        public void TheNewestInstalledModuleStartsWithoutDownloadAndTakesTheServersMetadata()
        {
            using var setup = new LauncherSetup();
            setup.Install(new Module("c1", "m1") { VersionString = "1.2.0", Metadata = new ModuleMetadata(1, "Old", "Old", "") });
            // This is the MD5 of the icon cached just below. Because the hashes match, the icon
            // comes from disk, and no DownloadModuleIcon line is expected.
            setup.Serve(ModuleFiles + "config.xml", string.Format(Config, "<IconMD5>" + System.Convert.ToHexString(System.Security.Cryptography.MD5.HashData(Icon)) + "</IconMD5>"));
            var iconPath = Path.Combine(setup.InstallFolder, "Temp/Company/Launcher/c1/m1/icon.png");
            Directory.CreateDirectory(Path.GetDirectoryName(iconPath));
            File.WriteAllBytes(iconPath, Icon);
            // Half a second of padding, so the metadata is in before the module starts.
            setup.Serve(ModuleFiles + "win/Versions.xml", "<Versions>" + new string(' ', 500_000) + "<Version Type=\"standalone\">1.2.0</Version></Versions>");
            using var run = new Run(setup, new[] { "c1", "m1" }, "1000000", null);

            var output = run.WaitForExit();

            Assert.Contains("No module update found.", output);
            Assert.DoesNotContain("DownloadModule:", output);
            Assert.Contains("[ModuleIcon] 2x3 texture", output);
            Assert.DoesNotContain("DownloadModuleIcon:", output);
            // A Started entry names where the exe came from: "installed" for the copy put in by
            // Install, and the Prod folder for a download. The trailing space is the empty
            // argument string.
            Assert.Equal(new[] { "installed c1/m1 1.2.0 " }, setup.Started());
            Assert.Equal("Fire safety", Assert.Single(setup.ReadModules()).Metadata.Title);
        }

        [Fact]
        public void AnInstalledModuleWhoseExeIsGoneIsDownloadedAgain()
        {
            using var setup = new LauncherSetup();
            setup.Install(new Module("c1", "m1") { VersionString = "1.2.0" });
            // The module record stays, but its exe is gone, so the version alone must not count as
            // installed.
            File.Delete(Assert.Single(setup.ReadModules()).LocalPath);
            setup.ServeModule("1.2.0");

            setup.Run("c1", "m1");

            Assert.Equal(new[] { LauncherSetup.Prod + "c1/m1 1.2.0 " }, setup.Started());
        }

        [Fact]
        public void WithNothingServedTheErrorShowsAndTheExitButtonQuits()
        {
            using var setup = new LauncherSetup();
            using var run = setup.Start("c1", "m1");

            run.WaitFor("[ExitButton] enabled");
            run.Type();
            var output = run.WaitForExit();

            Assert.Contains("[ModuleTitle] " + Texts.DefaultModuleTitle, output);
            Assert.Contains("[ModuleTitle] " + Texts.DownloadFailed + " (error code 1)", output);
            Assert.Contains("Error: (404) HTTP/1.1 404 Not Found", output);
        }

        [Theory]
        [InlineData("<html><body>Sign in</body></html>", "HTML detected")]
        [InlineData("<Error><Code>BlobNotFound</Code></Error>", "The specified blob does not exist.")]
        public void AnHtmlOrBlobNotFoundAnswerIsAFailedDownload(string answer, string error)
        {
            using var setup = new LauncherSetup();
            // The body is served in place of the versions file. The launcher has to tell from that
            // body alone that the download failed, which gives error code 1.
            setup.Serve(ModuleFiles + "win/Versions.xml", answer);
            using var run = setup.Start("c1", "m1");

            run.WaitFor("(error code 1)");

            Assert.Contains("Error: " + error, run.Output);
        }

        [Fact]
        public void AMissingModuleZipShowsErrorCode4()
        {
            using var setup = new LauncherSetup();
            // The versions file names 1.2.0, but no zip is served for it, which leads to error
            // code 4 instead of 1.
            setup.Serve(ModuleFiles + "win/Versions.xml", "<Versions><Version Type=\"standalone\">1.2.0</Version></Versions>");
            using var run = setup.Start("c1", "m1");

            run.WaitFor("(error code 4)");
            run.WaitFor("[ExitButton] enabled");
        }

        [Fact]
        public void AnInstalledOlderModuleStartsWhenTheVersionsFileIsUnavailable()
        {
            using var setup = new LauncherSetup();
            // Nothing is served, so the versions check fails, and the installed 1.0.0 starts
            // instead of an error.
            setup.Install(new Module("c1", "m1") { VersionString = "1.0.0" });

            setup.Run("c1", "m1", "x=1");

            Assert.Equal(new[] { "installed c1/m1 1.0.0 x=1" }, setup.Started());
        }

        [Fact]
        public void ABrokenModuleZipIsTriedThreeTimesThenShowsErrorCode6()
        {
            using var setup = new LauncherSetup();
            setup.ServeModule("1.2.0");
            // This is served after ServeModule at the same path, so the broken zip takes the place
            // of the good one.
            setup.Serve(ModuleFiles + "win/versions/1.2.0.zip", "not a zip");
            using var run = setup.Start("c1", "m1");

            run.WaitFor("(error code 6)");

            // There is one DownloadModule line for each attempt, so three lines means three tries
            // before code 6.
            Assert.Equal(3, Regex.Matches(run.Output, "DownloadModule:").Count);
        }

        [Fact]
        public void PatchModeUpdatesEveryInstalledModule()
        {
            using var setup = new LauncherSetup();
            setup.Install(new Module("c1", "m1") { VersionString = "1.0.0" }, new Module("c2", "m2") { VersionString = "1.0.0" });
            setup.ServeModule("1.1.0");
            setup.ServeModule("1.1.0", key: "c2/m2");
            // With no arguments the launcher runs in patch mode. It updates every installed module
            // and starts none of them.
            using var run = setup.Start();

            run.WaitFor("[ModuleTitle] " + Texts.PatchModeComplete);
            run.WaitFor("[ExitButton] enabled");
            run.Type();
            run.WaitForExit();

            Assert.Equal(new[] { "c1/m1 1.1.0", "c2/m2 1.1.0" }, setup.ReadModules().Select(m => m.Key + " " + m.VersionString).OrderBy(k => k));
            Assert.DoesNotContain("Launch process started", run.Output);
        }

        [Fact]
        public void OfflineStartsTheInstalledModuleWithoutNetwork()
        {
            using var setup = new LauncherSetup();
            setup.Install(new Module("c1", "m1") { VersionString = "1.0.0" });

            var output = setup.Run("c1", "m1", "offline");

            Assert.Equal(new[] { "installed c1/m1 1.0.0 offline" }, setup.Started());
            Assert.DoesNotContain("Download", output);
        }

        [Fact]
        public void OfflineWithoutTheModuleShowsErrorCode7()
        {
            using var setup = new LauncherSetup();
            using var run = setup.Start("c1", "m1", "offline");

            run.WaitFor("(error code 7)");
            run.WaitFor("[ExitButton] enabled");
        }

        [Fact]
        public void ACompanyLockedDowngradeSavesTheModulesAsJsonAndWritesThePatcher()
        {
            using var setup = new LauncherSetup();
            setup.Install(new Module("c1", "m1") { VersionString = "1.0.0" });
            // The lock pins company c1 to launcher 1.3.0 while 1.5.0 is the newest served, so the
            // launcher moves down to the locked version.
            setup.Serve("storage.vendor-launcher.example/data-prod/garrilia/launcher/standalone/win/VersionLocks.xml",
                "<CompanyLocks><CompanyLock Company=\"c1\" Version=\"1.3.0\"/></CompanyLocks>");
            setup.Serve(LauncherSetup.LauncherFiles + "Versions.xml", "<Versions><Version Type=\"launcher\">1.5.0</Version></Versions>");
            setup.ServeZip(LauncherSetup.LauncherFiles + "versions/1.3.0.zip", "launcher");

            setup.Run("c1", "m1", "a=1&b=2");

            var patcher = File.ReadAllText(Path.Combine(setup.InstallFolder, "patch.bat"));
            Assert.Contains(@"copy .\GarriliaLauncher_Data\modules modules", patcher);
            // In a batch file, ^ escapes the & that would otherwise split the command. The patcher
            // therefore restarts with the same arguments.
            Assert.Contains(@"\GarriliaLauncher.exe"" c1 m1 a=1^&b=2", patcher);
            Assert.True(File.Exists(Path.Combine(setup.InstallFolder, "Temp/Company/Launcher/update/Sim.exe")));
            // The installed modules are kept as JSON with short keys (c, m, v) so that they
            // survive the launcher being replaced.
            Assert.StartsWith("[{\"c\":\"c1\",\"m\":\"m1\",\"v\":\"1.0.0\"", File.ReadAllText(setup.ModulesFile));

            // On the run after patching, launcher=lock is passed, and the installed module starts.
            setup.Run("c1", "m1", "launcher=lock");

            Assert.Equal(new[] { "installed c1/m1 1.0.0 launcher=lock" }, setup.Started());
        }

        [Fact]
        public void AModuleFromTheTestSourceIsDownloadedAgainWhenRunNormally()
        {
            using var setup = new LauncherSetup();
            // The same version comes from two sources. The copy from the test source must not be
            // reused by a normal run.
            setup.ServeModule("1.2.0", "storage.vendor-launcher.example/data-test/");
            setup.ServeModule("1.2.0");

            setup.Run("c1", "m1", "test=true");
            setup.Run("c1", "m1");

            Assert.Equal(new[] { "storage.vendor-launcher.example/data-test/c1/m1 1.2.0 test=true", LauncherSetup.Prod + "c1/m1 1.2.0 " },
                setup.Started());
        }

        [Fact]
        public void TheHasStartedReportReachesTheLaunchService()
        {
            using var setup = new LauncherSetup();
            setup.ServeModule("1.2.0");

            // productId and launchAttemptId become the path of the PATCH request:
            // products/7/launch/9.
            var output = setup.Run("c1", "m1", "productId=7&launchAttemptId=9");

            Assert.Contains("PATCH https://api.launch-service.example/api/v1/products/7/launch/9", output);
            Assert.Contains("Response code: 204", output);
        }

        [Fact]
        public void DownloadAndExtractionProgressShow()
        {
            using var setup = new LauncherSetup();
            setup.ServeModule("1.2.0", filler: 300_000);
            // At the rate of the first test, the 300,000 bytes of filler take about half a second,
            // which is long enough for progress and speed lines to print.
            using var run = new Run(setup, new[] { "c1", "m1" }, "600000", null);

            var output = run.WaitForExit();

            Assert.Matches(@"\[Status\] " + Regex.Escape(Texts.DownloadingSim) + @".*\d+%", output);
            Assert.Matches(@"\[DownloadSpeed\] [\d.]+ [KM]B/s", output);
            Assert.Contains("[ExtractionProgress] 1/2", output);
            Assert.Contains("[ProgressBar] 100%", output);
        }

        [Fact]
        public void TheLauncherVersionComesFromTheVersionFile()
        {
            using var setup = new LauncherSetup();
            Directory.CreateDirectory(Path.Combine(setup.InstallFolder, "Launcher_Data"));
            File.WriteAllText(Path.Combine(setup.InstallFolder, "Launcher_Data", "version"), "1.5.2");
            using var run = setup.Start("c1", "m1");

            run.WaitFor("[ExitButton] enabled");

            Assert.Contains("[Version] v1.5.2", run.Output);
            Assert.Contains("LocalVersion: 1.5.2", run.Output);
        }

        [Fact]
        public void TheModuleTitleFollowsTheSystemLanguage()
        {
            using var setup = new LauncherSetup();
            setup.Serve(ModuleFiles + "config.xml", string.Format(Config,
                "<LocalizedTitle><Elements><Element><Language>english</Language><Value>Fire safety</Value></Element>" +
                "<Element><Language>norwegian</Language><Value>Brannsikkerhet</Value></Element></Elements></LocalizedTitle>"));
            // The stub's systemLanguage takes the first word of the culture's English name. For
            // nb-NO that is "Norwegian Bokmål (Norway)", which gives Norwegian and matches the
            // "norwegian" element.
            using var run = new Run(setup, new[] { "c1", "m1" }, null, "nb_NO.UTF-8");

            run.WaitFor("[ModuleTitle] Brannsikkerhet");
        }

        [Fact]
        public void ShiftAndLeftAltForceTheExitButtonOn()
        {
            using var setup = new LauncherSetup();
            setup.ServeModule("1.2.0", filler: 1_000_000);
            // At the rate of the first test, the filler takes about ten seconds. This leaves time
            // to press the keys and quit before the download ends.
            using var run = new Run(setup, new[] { "c1", "m1" }, "100000", null);
            run.WaitFor("[Status] " + Texts.DownloadingSim);

            run.Type();
            run.Type("shift+alt");
            run.WaitFor("[ExitButton] enabled");
            run.Type();
            var output = run.WaitForExit();

            // 137 is 128 + 9, the status of a process ended by SIGKILL.
            Assert.Equal(137, run.ExitCode); // the forced exit kills the launcher at once
            Assert.DoesNotContain("Quitting Launcher", output);
            Assert.DoesNotContain("ExtractDownloadedModule", output);
        }
    }
}
