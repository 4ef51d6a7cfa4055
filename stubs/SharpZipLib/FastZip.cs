// Stand-in for the launcher's fork of SharpZipLib (ICSharpCode.SharpZipLib), which no package registry
// serves: FastZip's extraction with its events and a completion action, written over
// System.IO.Compression.
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using ICSharpCode.SharpZipLib.Core;
using UnityEngine.Events;

namespace ICSharpCode.SharpZipLib.Zip
{
    public class FastZipEvents
    {
        public EventHandler<ExtractionStartEventArgs> ExtractionStart;
        public EventHandler<ProgressEventArgs> Progress;
        public TimeSpan ProgressInterval;
        public EventHandler<ScanEventArgs> CompletedFile;
        public EventHandler<ScanFailureEventArgs> FileFailure;
        public EventHandler<ScanFailureEventArgs> DirectoryFailure;
    }

    public class FastZip
    {
        private readonly FastZipEvents events;
        private long bytesDone;
        private long bytesTotal;
        private DateTime lastProgress;
        private bool running;

        public FastZip(FastZipEvents events)
        {
            this.events = events;
        }

        public bool RestoreAttributesOnExtract { get; set; }

        public bool CreateEmptyDirectories { get; set; }

        public void ExtractZip(string zipFileName, string targetDirectory, UnityAction onComplete)
        {
            ExtractZip(File.OpenRead(zipFileName), targetDirectory, true, onComplete);
        }

        /// <summary>
        /// Throws when the zip can't be read. A failing entry raises FileFailure or DirectoryFailure, and
        /// extraction stops when its handler clears ContinueRunning; onComplete runs only when every entry
        /// was extracted.
        /// </summary>
        public void ExtractZip(Stream inputStream, string targetDirectory, bool isStreamOwner, UnityAction onComplete)
        {
            using var archive = new ZipArchive(inputStream, ZipArchiveMode.Read, !isStreamOwner);
            var files = archive.Entries.Where(e => !IsDirectory(e)).ToList();
            bytesDone = 0;
            // Progress in this stub covers all files' bytes together; SharpZipLib's FastZip
            // reports per entry, against that entry's size.
            bytesTotal = files.Sum(e => e.Length);
            lastProgress = DateTime.Now;
            events.ExtractionStart?.Invoke(this, new ExtractionStartEventArgs(files.Count));

            var allExtracted = true;
            running = true;
            foreach (var entry in archive.Entries)
            {
                var isDirectory = IsDirectory(entry);
                if (isDirectory && !CreateEmptyDirectories)
                    continue;

                var failure = Extract(entry, Path.Combine(targetDirectory, entry.FullName), isDirectory);
                if (!running)
                    return;

                if (failure != null)
                {
                    allExtracted = false;
                    var handler = isDirectory ? events.DirectoryFailure : events.FileFailure;
                    // With no failure handler, this stub throws the entry's exception;
                    // SharpZipLib's FastZip, when given events, stops extracting without throwing.
                    if (handler == null)
                        throw failure;
                    var failed = new ScanFailureEventArgs(entry.FullName, failure);
                    handler(this, failed);
                    running = failed.ContinueRunning;
                }
                else if (!isDirectory)
                {
                    var completed = new ScanEventArgs(entry.FullName);
                    events.CompletedFile?.Invoke(this, completed);
                    running = completed.ContinueRunning;
                }

                if (!running)
                    return;
            }

            if (allExtracted)
                onComplete?.Invoke();
        }

        private static bool IsDirectory(ZipArchiveEntry entry)
        {
            return entry.FullName.EndsWith("/") || entry.FullName.EndsWith("\\");
        }

        /// <summary>
        /// Null when the entry was extracted, else what went wrong; a Progress handler that clears
        /// ContinueRunning stops the extraction.
        /// </summary>
        private Exception Extract(ZipArchiveEntry entry, string path, bool isDirectory)
        {
            try
            {
                if (isDirectory)
                {
                    Directory.CreateDirectory(path);
                    return null;
                }

                Directory.CreateDirectory(Path.GetDirectoryName(path));
                using (var source = entry.Open())
                using (var target = File.Create(path))
                {
                    var buffer = new byte[81920];
                    int read;
                    while ((read = source.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        target.Write(buffer, 0, read);
                        bytesDone += read;
                        if (!ReportProgress())
                            return null;
                    }
                }

                // Only Unix permission bits from the upper half of the external attributes are
                // restored here, and not on Windows; SharpZipLib's FastZip restores the DOS
                // attributes of DOS entries instead.
                var mode = (entry.ExternalAttributes >> 16) & 0x1FF;
                if (RestoreAttributesOnExtract && mode != 0 && !OperatingSystem.IsWindows())
                    File.SetUnixFileMode(path, (UnixFileMode) mode);
                return null;
            }
            catch (Exception e)
            {
                return e;
            }
        }

        private bool ReportProgress()
        {
            if (events.Progress == null || DateTime.Now - lastProgress < events.ProgressInterval)
                return true;

            lastProgress = DateTime.Now;
            var progress = new ProgressEventArgs(bytesDone, bytesTotal);
            events.Progress(this, progress);
            running = progress.ContinueRunning;
            return running;
        }
    }
}
