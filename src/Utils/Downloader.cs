/*
 * Fetches launcher and module data from a remote store over HTTP using Unity coroutines, with one
 * DownloadOperation per kind of resource. Initialize must run first, because it fixes the two
 * base-URL modes and builds allDownloads, which AnyInProgressDownload, AbortAllDownloads and the
 * restart methods depend on. Each Start method launches a coroutine that marks its operation
 * InProgress, exposes the live UnityWebRequest through it, waits, and then passes the request to
 * HandleDownloadResult to set Success or Error with text. The small XML files are kept in memory
 * as text, while the icon and both zip packages stream to disk. The two zip downloads also report
 * per-frame progress and speed to FeedbackAssistant through loggedDownload and Update.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using Launcher.Data;
using Launcher.GUI;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Networking;
using Debug = UnityEngine.Debug;

namespace Launcher.Utils
{
    /// <summary>
    /// A Unity component, so its coroutines and Update run only while its GameObject is active.
    /// Results are reported only through the state and text of the exposed DownloadOperation
    /// objects, not through return values or events.
    /// </summary>
    public class Downloader : MonoBehaviour
    {
        /// <summary>
        /// Applied as UnityWebRequest.timeout to the four XML downloads only; the icon and zip
        /// downloads set no timeout here.
        /// </summary>
        private const int timeout = 4; // seconds
        private const string baseUrl = "http://cdn.vendor-launcher.example/data-prod/";
        private const string baseNoCdnUrl = "http://storage.vendor-launcher.example/data-prod/";
        private const string baseTestUrl = "http://storage.vendor-launcher.example/data-test/";
        /// <summary>
        /// The {0} slot takes Platform; unlike every other address, this one ignores both download
        /// modes.
        /// </summary>
        private const string companyLocksUrl = "http://storage.vendor-launcher.example/data-prod/garrilia/launcher/standalone/{0}/VersionLocks.xml";

        /// <summary>
        /// Filled by Initialize and null until then.
        /// </summary>
        private DownloadOperation[] allDownloads;
        private readonly DownloadOperation companyLocksDownload = new DownloadOperation("Company Locks");
        private readonly DownloadOperation launcherVersionsDownload = new DownloadOperation("Launcher Versions");
        private readonly DownloadOperation moduleMetadataDownload = new DownloadOperation("Module Metadata");
        private readonly DownloadOperation moduleIconDownload = new DownloadOperation("Module Icon");
        private readonly DownloadOperation launcherDownload = new DownloadOperation("Launcher");
        /// <summary>
        /// Not readonly, because StartModuleVersionsDownload and StartModuleDownload swap in fresh
        /// instances. The public properties then return the newest operation, while a reference
        /// fetched earlier keeps the old one.
        /// </summary>
        private DownloadOperation moduleVersionsDownload = new DownloadOperation("Module Versions");
        private DownloadOperation moduleDownload = new DownloadOperation("Module");

        /// <summary>
        /// The zip request whose progress Update reports. It is set only while a launcher or module
        /// zip is in flight, so a second zip started meanwhile takes over the display.
        /// </summary>
        private UnityWebRequest loggedDownload;
        /// <summary>
        /// Prefix for the progress line that Update writes; StartLauncherDownload builds it from
        /// Texts, and StartModuleDownload takes it from the caller.
        /// </summary>
        private string downloadStatusText;
        private DownloadMode launcherDownloadMode;

        /// <summary>
        /// Time and byte count at the last shown speed sample. A lastBytes of 0 makes Update take a
        /// fresh baseline instead of computing a speed, which is why each zip download resets it.
        /// </summary>
        private DateTime lastUpdate;
        private ulong lastBytes;

        public DownloadOperation ModuleMetadataDownload => moduleMetadataDownload;
        public DownloadOperation CompanyLocksDownload => companyLocksDownload;
        public DownloadOperation LauncherVersionsDownload => launcherVersionsDownload;
        public DownloadOperation ModuleIconDownload => moduleIconDownload;
        public DownloadOperation LauncherDownload => launcherDownload;
        public DownloadOperation ModuleVersionsDownload => moduleVersionsDownload;
        public DownloadOperation ModuleDownload => moduleDownload;

        public bool AnyInProgressDownload => allDownloads.Any(d => d.State == DownloadState.InProgress);
        public DownloadMode ModuleDownloadMode { get; private set; }

        /// <summary>
        /// Fills the {0} slot in every per-platform path.
        /// </summary>
        private static string Platform => "win";

        public void Initialize(DownloadMode launcherMode, DownloadMode moduleMode)
        {
            Debug.Log($"{"Downloader.Initialize(".C(C.DeepSkyBlue)}{"launcherMode: ".C(C.DarkOrange)}{launcherMode.ToString().C(C.Green)}{", moduleMode: ".C(C.DarkOrange)}{moduleMode.ToString().C(C.Green)}{")".C(C.DeepSkyBlue)}");
            launcherDownloadMode = launcherMode;
            ModuleDownloadMode = moduleMode;
            // The array holds the same instances as the fields. The restart methods replace
            // entries by index, so this list stays in step with the fields.
            allDownloads = new[]
            {
                moduleMetadataDownload, companyLocksDownload, launcherVersionsDownload,
                moduleIconDownload, launcherDownload, moduleVersionsDownload, moduleDownload
            };
        }

        /// <summary>
        /// Starts up to four coroutines at once. They run concurrently and can finish in any order,
        /// so each operation's state has to be checked on its own.
        /// </summary>
        public void StartDefaultXmlDownloads(Data.Module module, bool skipLauncherDownloads)
        {
            if (!skipLauncherDownloads)
            {
                StartCoroutine(DownloadCompanyLocks());
                StartCoroutine(DownloadLauncherVersions());
            }
            StartCoroutine(DownloadModuleMetaData(module));
            StartCoroutine(DownloadModuleVersions(module));
        }

        public void StartModuleVersionsDownload(Data.Module module)
        {
            // Finds the old instance in allDownloads and overwrites both that slot and the field
            // with a fresh operation in one expression, so no earlier result or error carries into
            // the new run. If Initialize has not run, allDownloads is null and IndexOf throws.
            allDownloads[Array.IndexOf(allDownloads, moduleVersionsDownload)] = moduleVersionsDownload = new DownloadOperation("Module Versions");
            StartCoroutine(DownloadModuleVersions(module));
        }

        public void StartModuleIconDownload(Data.Module module)
        {
            // Reuses the same operation instance, unlike the module and module-versions restarts.
            StartCoroutine(DownloadModuleIcon(module));
        }

        public void StartLauncherDownload(string versionString)
        {
            // The version is formatted into the Texts template before the coroutine starts, so the
            // status line appears at once.
            downloadStatusText = string.Format(Texts.DownloadingLauncherUpdate, versionString);
            FeedbackAssistant.SetStatusText(downloadStatusText, true);
            StartCoroutine(DownloadLauncher(versionString));
        }

        public void StartModuleDownload(Data.Module module, string versionString, string statusText)
        {
            // Same slot-and-field swap as for module versions, done before the status text and
            // coroutine are set up.
            allDownloads[Array.IndexOf(allDownloads, moduleDownload)] = moduleDownload = new DownloadOperation("Module");
            downloadStatusText = statusText;
            StartCoroutine(DownloadModule(module, versionString));
        }

        public void AbortAllDownloads()
        {
            Debug.Log("Aborting all downloads.".C(C.HotPink));
            // Calls Abort on every operation whatever its state, so how idle or finished
            // operations react is left to DownloadOperation.
            foreach(var operation in allDownloads)
            {
                operation.Abort();
            }
        }

        private static string GetBaseURL(DownloadMode mode)
        {
            // Picks the root for everything except the company locks. An enum value outside the
            // three cases throws, and the exception escapes from the calling coroutine.
            switch (mode)
            {
                case DownloadMode.Normal:  return baseUrl;
                case DownloadMode.Test:    return baseTestUrl;
                case DownloadMode.NoCdn:   return baseNoCdnUrl;
                default: throw new ArgumentOutOfRangeException();
            }
        }

        private static void HandleDownloadResult(DownloadOperation operation, UnityWebRequest webRequest)
        {
            // The checks run in order. Transport or HTTP failure comes first, then file-backed
            // requests, then a storage not-found marker, then HTML; whatever remains is the
            // payload. For example, a 404 gives Text "(404) ..." and Error, while a 200 whose body
            // contains "<html" is still an Error.
            if (webRequest.isNetworkError || webRequest.isHttpError)
            {
                operation.Text = $"({webRequest.responseCode}) {webRequest.error}";
                operation.State = DownloadState.Error;
                return;
            }

            // A DownloadHandlerFile writes to disk rather than keeping text, so such requests are
            // judged only by the network and HTTP flags.
            if (webRequest.downloadHandler is DownloadHandlerFile)
            {
                operation.State = DownloadState.Success;
                return;
            }

            // A substring match on the whole body, so any response that contains this word counts
            // as missing.
            if (webRequest.downloadHandler.text.Contains("BlobNotFound"))
            {
                operation.Text = "The specified blob does not exist.";
                operation.State = DownloadState.Error;
                return;
            }

            if (webRequest.downloadHandler.text.Contains("<html"))
            {
                operation.Text = "HTML detected: \n" + webRequest.downloadHandler.text;
                operation.State = DownloadState.Error;
                return;
            }

            // On success the raw body becomes the operation's Text; no parsing happens here.
            operation.Text = webRequest.downloadHandler.text;
            operation.State = DownloadState.Success;
        }

        private IEnumerator DownloadModuleMetaData(Data.Module module)
        {
            // The path is base + module key + "/standalone/config.xml", with no platform segment,
            // unlike the versions file.
            var uri = GetBaseURL(ModuleDownloadMode) + module.Key + "/standalone/config.xml";
            Debug.Log($"{"DownloadModuleMetaData: ".C(Color.green)}{Environment.NewLine}{uri.C(C.ForestGreen)}");
            // State is set before the request exists, so AnyInProgressDownload counts this
            // download even while WebRequest is still null.
            moduleMetadataDownload.State = DownloadState.InProgress;
            // using var disposes the request when the coroutine ends, after HandleDownloadResult
            // has read it. WebRequest is cleared first so nothing keeps a reference to a disposed
            // request.
            using var download = UnityWebRequest.Get(uri);
            download.timeout = timeout;
            moduleMetadataDownload.WebRequest = download;
            // Suspends the coroutine until the request completes, fails or times out.
            yield return download.SendWebRequest();
            moduleMetadataDownload.WebRequest = null;
            HandleDownloadResult(moduleMetadataDownload, download);
        }

        private IEnumerator DownloadCompanyLocks()
        {
            var uri = string.Format(companyLocksUrl, Platform);
            Debug.Log($"{"DownloadCompanyLocks: ".C(Color.green)}{Environment.NewLine}{uri.C(C.ForestGreen)}");
            companyLocksDownload.State = DownloadState.InProgress;
            using var download = UnityWebRequest.Get(uri);
            download.timeout = timeout;
            companyLocksDownload.WebRequest = download;
            yield return download.SendWebRequest();
            companyLocksDownload.WebRequest = null;
            HandleDownloadResult(companyLocksDownload, download);
        }

        private IEnumerator DownloadLauncherVersions()
        {
            // Same path shape as the locks file but under the base for launcherDownloadMode, so
            // the Test and NoCdn modes change where it comes from.
            var uri = string.Format(GetBaseURL(launcherDownloadMode) + "garrilia/launcher/standalone/{0}/Versions.xml", Platform);
            Debug.Log($"{"DownloadLauncherVersions: ".C(Color.green)}{Environment.NewLine}{uri.C(C.ForestGreen)}");
            launcherVersionsDownload.State = DownloadState.InProgress;
            using var download = UnityWebRequest.Get(uri);
            download.timeout = timeout;
            launcherVersionsDownload.WebRequest = download;
            yield return download.SendWebRequest();
            launcherVersionsDownload.WebRequest = null;
            HandleDownloadResult(launcherVersionsDownload, download);
        }

        private IEnumerator DownloadModuleVersions(Data.Module module)
        {
            // Versions live under the module key and the platform, and the base follows
            // ModuleDownloadMode.
            var uri = string.Format(GetBaseURL(ModuleDownloadMode) + module.Key + "/standalone/{0}/Versions.xml", Platform);
            Debug.Log($"{"DownloadModuleVersions: ".C(Color.green)}{Environment.NewLine}{uri.C(C.ForestGreen)}");
            moduleVersionsDownload.State = DownloadState.InProgress;
            using var download = UnityWebRequest.Get(uri);
            download.timeout = timeout;
            moduleVersionsDownload.WebRequest = download;
            yield return download.SendWebRequest();
            moduleVersionsDownload.WebRequest = null;
            HandleDownloadResult(moduleVersionsDownload, download);
        }

        private IEnumerator DownloadModuleIcon(Data.Module module)
        {
            var uri = GetBaseURL(ModuleDownloadMode) + module.Key + "/standalone/icon.png";
            Debug.Log($"{"DownloadModuleIcon: ".C(Color.green)}{Environment.NewLine}{uri.C(C.ForestGreen)}");
            // Destination is set before the directory check so that the error text can name it.
            moduleIconDownload.Destination = Paths.GetModuleIconLocalPath(module);
            moduleIconDownload.State = DownloadState.InProgress;
            var dirPath = Path.GetDirectoryName(moduleIconDownload.Destination);
            // GetDirectoryName gives null or empty for a root or a bare file name, leaving nowhere
            // to create. In that case the operation fails without sending a request.
            if (string.IsNullOrEmpty(dirPath))
            {
                moduleIconDownload.Text = "Could not create Module icon destination directory!" +
                                          Environment.NewLine + "Destination: " + moduleIconDownload.Destination;
                moduleIconDownload.State = DownloadState.Error;
                yield break;
            }

            using var download = UnityWebRequest.Get(uri);
            // CreateDirectory does nothing when the directory already exists.
            Directory.CreateDirectory(dirPath);
            // Streams the body straight to Destination; removeFileOnAbort deletes the partial file
            // if the request is aborted.
            download.downloadHandler = new DownloadHandlerFile(moduleIconDownload.Destination) { removeFileOnAbort = true };
            moduleIconDownload.WebRequest = download;
            yield return download.SendWebRequest();
            moduleIconDownload.WebRequest = null;
            HandleDownloadResult(moduleIconDownload, download);
        }

        private IEnumerator DownloadLauncher(string versionString)
        {
            // The version is stored on the operation before the URL and destination are built, so
            // the operation records which version its file belongs to.
            launcherDownload.VersionString = versionString;
            // For version 1.2.3, the path ends in "standalone/win/versions/1.2.3.zip" under the
            // base for launcherDownloadMode.
            var uri = string.Format(GetBaseURL(launcherDownloadMode) + "garrilia/launcher/standalone/{0}/versions/" + launcherDownload.VersionString + ".zip", Platform);
            Debug.Log($"{"DownloadLauncher: ".C(Color.green)}{Environment.NewLine}{uri.C(C.ForestGreen)}");
            // Saved in the temporary cache and keyed by version, so repeated downloads of one
            // version reuse the same path.
            var destination = Path.Combine(Paths.TemporaryCache, "garrilia/launcher/" + launcherDownload.VersionString + ".zip");
            Debug.Log("Download destination: " + destination);
            launcherDownload.Destination = destination;
            launcherDownload.State = DownloadState.InProgress;
            // Zero tells Update to take a fresh speed baseline on its next frame.
            lastBytes = 0;
            bool failedToDeleteExistingLauncherZip = false;
            // A leftover zip at the destination is deleted first. Any exception from the delete is
            // swallowed into a flag, which is reported below as an Error before any request is
            // made.
            if (File.Exists(launcherDownload.Destination))
            {
                try { File.Delete(launcherDownload.Destination); }
                catch { failedToDeleteExistingLauncherZip = true; }
            }
            var dirPath = Path.GetDirectoryName(launcherDownload.Destination);
            if (failedToDeleteExistingLauncherZip)
            {
                launcherDownload.Text = "Could not delete existing Launcher destination file!" +
                                        Environment.NewLine + "Destination: " + launcherDownload.Destination;
                launcherDownload.State = DownloadState.Error;
                yield break;
            }
            if (string.IsNullOrEmpty(dirPath))
            {
                launcherDownload.Text = "Could not create Launcher destination directory!" +
                                        Environment.NewLine + "Destination: " + launcherDownload.Destination;
                launcherDownload.State = DownloadState.Error;
                yield break;
            }
            using var download = UnityWebRequest.Get(uri);
            Directory.CreateDirectory(dirPath);
            download.downloadHandler = new DownloadHandlerFile(launcherDownload.Destination) { removeFileOnAbort = true };
            // Registers this request with Update for progress and speed display; it is cleared
            // after completion so Update goes idle.
            loggedDownload = download;
            launcherDownload.WebRequest = download;
            yield return download.SendWebRequest();
            loggedDownload = null;
            launcherDownload.WebRequest = null;
            // Whether the request succeeded or failed, the bar is filled and the speed text
            // cleared, so the UI ends in a finished state.
            FeedbackAssistant.SetProgressBarFillAmount(1.0f, false);
            FeedbackAssistant.SetDownloadSpeedText(string.Empty);
            Debug.Log("Launcher download complete.".C(C.DarkOrange));
            HandleDownloadResult(launcherDownload, download);
        }

        private IEnumerator DownloadModule(Data.Module module, string versionString)
        {
            moduleDownload.VersionString = versionString;
            var uri = string.Format(GetBaseURL(ModuleDownloadMode) + module.Key + "/standalone/{0}/versions/" + moduleDownload.VersionString + ".zip", Platform);
            Debug.Log($"{"DownloadModule: ".C(Color.green)}{Environment.NewLine}{uri.C(C.ForestGreen)}");
            // Mirrors the launcher layout but is keyed by module.Key. For example, key "abc" with
            // version "2.0" gives "abc/2.0.zip" under the temporary cache.
            var destination = Path.Combine(Paths.TemporaryCache, module.Key + '/' + moduleDownload.VersionString + ".zip");
            Debug.Log("Download destination: " + destination);
            moduleDownload.Destination = destination;
            moduleDownload.State = DownloadState.InProgress;
            lastBytes = 0;
            bool failedToDeleteExistingModuleZip = false;
            if (File.Exists(moduleDownload.Destination))
            {
                try { File.Delete(moduleDownload.Destination); }
                catch { failedToDeleteExistingModuleZip = true; }
            }
            var dirPath = Path.GetDirectoryName(moduleDownload.Destination);
            if (failedToDeleteExistingModuleZip)
            {
                moduleDownload.Text = "Could not delete existing Module destination file!" +
                                      Environment.NewLine + "Destination: " + moduleDownload.Destination;
                moduleDownload.State = DownloadState.Error;
                yield break;
            }
            if (string.IsNullOrEmpty(dirPath))
            {
                moduleDownload.Text = "Could not create Module destination directory!" +
                                      Environment.NewLine + "Destination: " + moduleDownload.Destination;
                moduleDownload.State = DownloadState.Error;
                yield break;
            }
            using var download = UnityWebRequest.Get(uri);
            Directory.CreateDirectory(dirPath);
            download.downloadHandler = new DownloadHandlerFile(moduleDownload.Destination) { removeFileOnAbort = true };
            loggedDownload = download;
            moduleDownload.WebRequest = download;
            yield return download.SendWebRequest();
            loggedDownload = null;
            moduleDownload.WebRequest = null;
            FeedbackAssistant.SetProgressBarFillAmount(1.0f, false);
            FeedbackAssistant.SetDownloadSpeedText(string.Empty);
            HandleDownloadResult(moduleDownload, download);
            // Unlike the launcher log, this message appears only after the result is known to be
            // Success.
            if (moduleDownload.State == DownloadState.Success)
            {
                Debug.Log("Module download successful.".C(C.DarkOrange));
            }
        }

        /// <summary>
        /// Runs every frame but does nothing unless a zip download is registered in loggedDownload
        /// and still running.
        /// </summary>
        private void Update()
        {
            if (loggedDownload == null || loggedDownload.isDone)
                return;

            // downloadProgress runs from 0 to 1; the cast truncates, so 0.537 shows as 53%.
            FeedbackAssistant.SetStatusText(downloadStatusText + "  ‒  " + (int) (loggedDownload.downloadProgress * 100.0f) + "%", false);
            FeedbackAssistant.SetProgressBarFillAmount(loggedDownload.downloadProgress, false);

            // The first active frame after a reset only records a baseline. While no bytes have
            // arrived, lastBytes stays 0 and each frame re-baselines.
            if (lastBytes == 0)
            {
                lastUpdate = DateTime.Now;
                lastBytes = loggedDownload.downloadedBytes;
                return;
            }

            // Speed is measured over at least 200 ms so the text does not jump with per-frame
            // jitter; the baseline is kept until then.
            var diff = DateTime.Now - lastUpdate;
            if (diff.TotalMilliseconds < 200)
                return;

            // Both counts are ulong, and the difference divided by the elapsed seconds gives the
            // rate. For example, 512000 bytes over 250 ms is 2048000 B/s.
            var receivedSinceLastTime = loggedDownload.downloadedBytes - lastBytes;
            var bytesPerSecond = receivedSinceLastTime / (float) (diff.TotalMilliseconds / 1000.0);
            // Below 1 B/s the old text stays and the baseline is not moved, so the next sample
            // spans a longer window.
            if (bytesPerSecond < 1.0f)
                return;

            string speedText;
            // Each threshold is about a tenth of the next unit (0.1 × 1048576 and 0.1 × 1024), so
            // the display switches unit near 0.10 of it. For example, 2048000 B/s shows as "1.95
            // MB/s" and 50000 B/s as "48.83 KB/s".
            if (bytesPerSecond > 104857)
            {
                speedText = $"{bytesPerSecond / 1048576.0:F2} MB/s";
            }
            else if (bytesPerSecond > 102)
            {
                speedText = $"{bytesPerSecond / 1024.0:F2} KB/s";
            }
            else
            {
                speedText = $"{(int) bytesPerSecond} B/s";
            }

            FeedbackAssistant.SetDownloadSpeedText(speedText);

            // The baseline moves only after a sample is shown, so each speed covers the time since
            // the previous shown sample.
            lastUpdate = DateTime.Now;
            lastBytes = loggedDownload.downloadedBytes;
        }
    }
}
