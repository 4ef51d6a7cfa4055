/*
 * Tests the rules the launcher builds on: how localized texts fall back between languages, what
 * survives JSON and XML round trips of a module, and how version and company lock entries are
 * picked. It also covers how the dispatcher queues work across frames, how aborting reaches
 * running downloads, and how a zip held in memory is extracted. Private members are reached by
 * reflection: the dispatcher's Update method and FeedbackAssistant's dispatcher field.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Runtime.Serialization;
using Launcher.Data;
using Launcher.Data.Json;
using Launcher.GUI;
using Launcher.Utils;
using UnityEngine;
using Xunit;

namespace Launcher.Tests
{
    /// <summary>
    /// The rules the jobs rest on.
    /// </summary>
    public class RuleTests
    {
        /// <summary>
        /// With no elements the lookup gives null. A single Norwegian element then answers for
        /// German. Once an English element exists, German gets the English text while Norwegian
        /// still finds its own.
        /// </summary>
        [Fact]
        public void LocalizedStringFallsBackToEnglishThenToTheFirstElement()
        {
            var text = new LocalizedString();
            Assert.Null(text.GetValue(SystemLanguage.German));

            text.Elements.Add(new LocalizedStringElement("norwegian", "Hei"));
            Assert.Equal("Hei", text.GetValue(SystemLanguage.German));

            text.Elements.Add(new LocalizedStringElement("english", "Hello"));
            Assert.Equal("Hello", text.GetValue(SystemLanguage.German));
            Assert.Equal("Hei", text.GetValue(SystemLanguage.Norwegian));
        }

        /// <summary>
        /// An empty value on an empty list adds nothing. The first real value adds a German
        /// element. The French value then overwrites that element's text but keeps its language, so
        /// one element ("german", "Bonjour") remains.
        /// </summary>
        [Fact]
        public void LocalizedStringSetValueAddsOnlyToAnEmptyListAndElseWritesIntoTheFallback()
        {
            var text = new LocalizedString();
            text.SetValue(SystemLanguage.German, "");
            Assert.Empty(text.Elements);

            text.SetValue(SystemLanguage.German, "Hallo");
            text.SetValue(SystemLanguage.French, "Bonjour");

            var element = Assert.Single(text.Elements);
            Assert.Equal(("german", "Bonjour"), (element.Language, element.Value));
        }

        [Fact]
        public void ModuleJsonRoundTripKeepsTheTextsAndDropsTheLocalizedMetadata()
        {
            var metadata = new ModuleMetadata(3, "Fire \"safety\"", "Line 1\nLine 2\t\u0001", null) { LocalizedTitle = new LocalizedString() };
            metadata.LocalizedTitle.SetValue(SystemLanguage.English, "Fire safety");
            var module = new Module("c1", "m1") { VersionString = "1.2.0", LocalPath = @"C:\Sims\c1\m1\Sim.exe", Metadata = metadata };

            var read = Module.FromJSONObject(JSONObject.Parse(module.ToJSONObject().ToString()));

            Assert.Equal(module.LocalPath, read.LocalPath);
            // The JSON form carries no localized title, so the read module differs from the
            // original until the original's title is cleared too.
            Assert.Null(read.Metadata.LocalizedTitle);
            Assert.False(Module.Equals(module, read));
            metadata.LocalizedTitle = null;
            Assert.True(Module.Equals(module, read));
            // A module object missing fields is rejected with SerializationException, while
            // malformed JSON (an unclosed array) fails earlier in Parse with FormatException.
            Assert.Throws<SerializationException>(() => Module.FromJSONObject(JSONObject.Parse("{\"c\":\"c1\",\"v\":\"1.0.0\"}")));
            Assert.Throws<FormatException>(() => JSONObject.Parse("[{\"c\":\"c1\"}"));
        }

        [Fact]
        public void ModuleXmlRoundTripKeepsEverything()
        {
            var metadata = new ModuleMetadata(3, "Fire safety", "Leave.", "ABC") { LocalizedDescription = new LocalizedString() };
            metadata.LocalizedDescription.SetValue(SystemLanguage.Norwegian, "Gå ut.");
            var module = new Module("c1", "m1") { VersionString = "1.2.0", IsTest = true, LocalPath = "/sims/Sim.exe", Metadata = metadata };

            // Unlike JSON, XML keeps IsTest, LocalPath and the localized description, so the read
            // module equals the original as it stands.
            var read = XmlConverter.Deserialize<Module>(XmlConverter.Serialize(module));

            Assert.True(Module.Equals(module, read));
            Assert.Equal((true, "/sims/Sim.exe"), (read.IsTest, read.LocalPath));
            Assert.Equal("Gå ut.", read.Metadata.GetDescription());
        }

        [Fact]
        public void VersionsGiveTheHighestVersionOfAType()
        {
            var versions = Versions.FromString("<Versions><Version Type=\"standalone\">1.9.0</Version>" +
                "<Version Type=\"standalone\">1.10.0</Version><Version Type=\"launcher\">2.0.0</Version></Versions>");

            // 1.10.0 wins over 1.9.0, so versions are compared as numbers; as plain strings
            // "1.9.0" would sort higher.
            Assert.Equal(new Version(1, 10, 0), versions.GetLatestVersion("standalone").GetVersion());
            Assert.Null(versions.GetLatestVersion("test"));
            // Text that is not XML gives null rather than an exception.
            Assert.Null(Versions.FromString("Versions: 1.2.0"));
        }

        [Fact]
        public void CompanyLocksGiveTheCompanysLock()
        {
            var locks = XmlConverter.Deserialize<CompanyLocks>(
                "<CompanyLocks><CompanyLock Company=\"c1\" Version=\"1.3.0\"/><CompanyLock Company=\"c2\" Version=\"1.4.0\"/></CompanyLocks>");

            // The lock is chosen by its Company attribute, and an unknown company yields null.
            Assert.Equal(new Version(1, 4, 0), locks.GetCompanyLock("c2").GetVersion());
            Assert.Null(locks.GetCompanyLock("c3"));
        }

        [Fact]
        public void DispatcherRunsAnActionQueuedByADispatchedActionOnTheNextFrame()
        {
            var dispatcher = new Dispatcher();
            var ran = new List<string>();
            dispatcher.InvokeAction(() => { ran.Add("first"); dispatcher.InvokeAction(() => ran.Add("second")); });
            // Update is not public, so the test calls it through reflection to stand in for one
            // frame.
            var update = typeof(Dispatcher).GetMethod("Update", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);

            update.Invoke(dispatcher, null);
            // The action queued while the first action ran is held back and runs only on the next
            // Update.
            Assert.Equal(new[] { "first" }, ran);
            update.Invoke(dispatcher, null);
            Assert.Equal(new[] { "first", "second" }, ran);
        }

        [Fact]
        public void AbortAllDownloadsReachesTheRestartedModuleDownloads()
        {
            // The paths are cached before the downloader is built.
            Paths.CachePaths();
            var downloader = new Downloader();
            downloader.Initialize(DownloadMode.Normal, DownloadMode.Normal);
            var module = new Module("c1", "m1");

            downloader.StartModuleVersionsDownload(module);
            downloader.StartModuleDownload(module, "1.0.0", "");
            // Both the module versions download and the module download are started, so the abort
            // below must reach each of them.
            Assert.True(downloader.AnyInProgressDownload);
            downloader.AbortAllDownloads();

            Assert.Equal(("Aborted", "Aborted"), (downloader.ModuleVersionsDownload.Text, downloader.ModuleDownload.Text));
        }

        [Fact]
        public void ExtractZipUnzipsAZipHeldInMemoryAndReportsABrokenOne()
        {
            var screen = new FeedbackAssistant();
            // The private dispatcher field is filled before Initialize is called.
            typeof(FeedbackAssistant).GetField("dispatcher", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).SetValue(screen, new Dispatcher());
            screen.Initialize();
            var zip = new MemoryStream();
            // The archive leaves the stream open, so ToArray still works after disposing it writes
            // out the zip.
            using (var archive = new ZipArchive(zip, ZipArchiveMode.Create, true))
            using (var writer = new StreamWriter(archive.CreateEntry("Data/level.txt").Open()))
                writer.Write("level 1");
            var destination = Directory.CreateTempSubdirectory("extract-").FullName;
            var (completed, failed) = (false, false);

            Extractor.ExtractZip(zip.ToArray(), destination, () => completed = true, () => failed = true);
            Assert.Equal((true, false), (completed, failed));
            Assert.Equal("level 1", File.ReadAllText(Path.Combine(destination, "Data", "level.txt")));

            // Only completed is reset, because failed is still false. Each flag then reflects the
            // second call alone.
            completed = false;
            // Three bytes are not a zip, so only the failure callback runs.
            Extractor.ExtractZip(new byte[] { 1, 2, 3 }, destination, () => completed = true, () => failed = true);
            Assert.Equal((false, true), (completed, failed));
            Directory.Delete(destination, true);
        }
    }
}
