/*
 * Extracts zip data from a byte array or a file with SharpZipLib's FastZip. Progress and file
 * counts go to FeedbackAssistant, and failures raise a caller-supplied callback. All state is
 * static, so only one extraction can be tracked at a time. Each start resets the abort flag and
 * callback. Logging is posted through the Dispatcher set by SetDispatcher, and with none set it is
 * skipped.
 */
using System;
using System.IO;
using System.Threading;
using ICSharpCode.SharpZipLib.Core;
using ICSharpCode.SharpZipLib.Zip;
using Launcher.GUI;
using UnityEngine;
using UnityEngine.Events;

namespace Launcher.Utils
{
    public static class Extractor
    {
        /// <summary>
        /// Read by BatchCreator to find the files to copy over the launcher.
        /// </summary>
        public static string LastExtractDestination { get; private set; }

        private static Dispatcher s_dispatcher;

        private static FastZipEvents s_defaultEvents;

        private static long s_totalFileCount;
        private static long s_currentFileCount;

        /// <summary>
        /// Failure callback for the current extraction. The completion proxies clear it, after
        /// which later failure paths no longer call it.
        /// </summary>
        private static UnityAction s_onException;
        private static bool s_abort;

        /// <summary>
        /// Created once on first use and shared by every FastZip instance, with progress reported
        /// every 200 ms.
        /// </summary>
        private static FastZipEvents DefaultEvents => s_defaultEvents ?? (s_defaultEvents = new FastZipEvents
        {
            Progress = OnExtractProgress,
            ProgressInterval = new TimeSpan(0, 0, 0, 0, 200),
            ExtractionStart = OnExtractionStart,
            CompletedFile = OnCompletedFile,
            FileFailure = OnFailure,
            DirectoryFailure = OnFailure
        });

        public static void SetDispatcher(Dispatcher dispatcher)
        {
            s_dispatcher = dispatcher;
        }

        public static void ExtractZip(byte[] zipBytes, string destination, UnityAction onComplete, UnityAction onException)
        {
            LastExtractDestination = destination;
            s_onException = onException;
            s_abort = false;

            var fastZip = new FastZip(DefaultEvents)
            {
                RestoreAttributesOnExtract = true,
                CreateEmptyDirectories = true
            };

            UnityAction onCompleteProxy = () =>
            {
                s_onException = null;
                onComplete.SafeInvoke();
            };

            try
            {
                // The using declaration disposes the stream when the try block ends.
                using var memoryStream = new MemoryStream(zipBytes);
                fastZip.ExtractZip(memoryStream, destination, false, onCompleteProxy);
            }
            catch (Exception e)
            {
                if (s_dispatcher != null)
                {
                    s_dispatcher.InvokeAction(() => Debug.LogException(e));
                }
                // Reads the field rather than the parameter, so nothing is called if the
                // completion proxy has already cleared it.
                s_onException?.Invoke();
            }
        }

        public static void ExtractFile(string fileName, string destination, UnityAction onSuccess, UnityAction onFailure)
        {
            LastExtractDestination = destination;
            s_onException = onFailure;
            s_abort = false;

            var fastZip = new FastZip(DefaultEvents)
            {
                RestoreAttributesOnExtract = true,
                CreateEmptyDirectories = true
            };

            UnityAction onCompleteProxy = () =>
            {
                s_onException = null;
                onSuccess.SafeInvoke();
            };

            try
            {
                fastZip.ExtractZip(fileName, destination, onCompleteProxy);
            }
            catch (Exception e)
            {
                // An IOException whose text mentions a sharing violation is retried up to three
                // times, 500 ms apart, about 1.5 s in all. Exceptions from the retries are
                // swallowed, and if every retry fails, the first exception is logged and reported.
                if (e is IOException && e.ToString().Contains("Sharing violation on path"))
                {
                    for (var i = 0; i < 3; i++)
                    {
                        if (s_dispatcher != null)
                        {
                            s_dispatcher.InvokeAction(() => Debug.LogWarning("Sharing violation on zip file, sleeping for 500ms before trying again."));
                        }
                        Thread.Sleep(500);
                        try
                        {
                            fastZip.ExtractZip(fileName, destination, onCompleteProxy);
                            return;
                        }
                        catch
                        {
                        }
                    }
                }
                if (s_dispatcher != null)
                {
                    s_dispatcher.InvokeAction(() => Debug.LogException(e));
                }
                s_onException?.Invoke();
            }
        }

        /// <summary>
        /// Only sets a flag. Extraction stops at the next progress event, so up to one 200 ms
        /// interval can pass first.
        /// </summary>
        public static void Abort()
        {
            s_abort = true;
        }

        private static void OnFailure(object sender, ScanFailureEventArgs scanFailureEventArgs)
        {
            // The first file or directory failure stops the whole extraction.
            scanFailureEventArgs.ContinueRunning = false;
            if (s_dispatcher != null)
            {
                s_dispatcher.InvokeAction(() => Debug.LogException(scanFailureEventArgs.Exception));
            }
            s_onException?.Invoke();
        }

        private static void OnExtractProgress(object sender, ProgressEventArgs progressEventArgs)
        {
            if(s_abort)
            {
                progressEventArgs.ContinueRunning = false;
            }

            // PercentComplete runs from 0 to 100 and the bar from 0 to 1, so 45 becomes 0.45.
            var progressValue = progressEventArgs.PercentComplete * 0.01f;
            FeedbackAssistant.SetProgressBarFillAmount(progressValue, true);
        }

        private static void OnExtractionStart(object sender, ExtractionStartEventArgs extractionStartEventArgs)
        {
            // The counter starts at 1 to name the file now being extracted, so the text starts as
            // 1/10 for ten files.
            s_currentFileCount = 1;
            s_totalFileCount = extractionStartEventArgs.FileCount;
            FeedbackAssistant.SetExtractionProgressText(s_currentFileCount + "/" + s_totalFileCount);
        }

        private static void OnCompletedFile(object sender, ScanEventArgs scanEventArgs)
        {
            ++s_currentFileCount;
            // With ten files, the tenth completion lifts the counter to 11, which exceeds the
            // total and clears the text.
            if (s_currentFileCount > s_totalFileCount)
            {
                FeedbackAssistant.SetExtractionProgressText(string.Empty);
                return;
            }

            FeedbackAssistant.SetExtractionProgressText(s_currentFileCount + "/" + s_totalFileCount);
        }
    }
}
