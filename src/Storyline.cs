/*
 * Runs the launcher's startup as a chain of steps chosen in Awake from the command-line arguments:
 * offline mode starts an installed module with no network, single-module mode checks launcher and
 * module updates and then starts the module, and patch mode (no arguments) updates every stored
 * module in turn. Each step starts or awaits a download and registers the next step through
 * executor.OnCondition, so it runs on Unity's main thread once the download reports IsDone.
 * Extraction runs on a worker thread and returns through the dispatcher. The chain ends by
 * preparing launchProcess and quitting, and OnApplicationQuit starts that process.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Launcher.Data;
using Launcher.GUI;
using Launcher.Utils;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Networking;
using UnityEngine.UI;
using Debug = UnityEngine.Debug;
using Texts = Launcher.Data.Texts;

namespace Launcher
{
    /// <summary>
    /// A MonoBehaviour, so Unity drives it through Awake, Start, Update and OnApplicationQuit; the
    /// serialized references below are used without null checks and have to be assigned on the
    /// scene object.
    /// </summary>
    public class Storyline : MonoBehaviour
    {
        [SerializeField] private Button exitButton;
        [SerializeField] private Dispatcher dispatcher;
        [SerializeField] private Downloader downloader;
        [SerializeField] private Executor executor;
        [SerializeField] private BorderlessWindow borderlessWindow;
        [SerializeField] private FeedbackAssistant feedbackAssistant;

        /// <summary>
        /// Cached once in Awake; it changes how download errors and finished launcher extraction
        /// are handled.
        /// </summary>
        private bool isEditor;
        /// <summary>
        /// Set only when no command-line arguments were cached; it makes OpenModuleVersionsFile
        /// walk moduleStack instead of handling one module.
        /// </summary>
        private bool isPatchModeEnabled;
        /// <summary>
        /// Set only by RunOfflineMode; moduleVault and the downloader are never initialized in that
        /// mode.
        /// </summary>
        private bool isOfflineModeEnabled;
        /// <summary>
        /// True when the "launcher=lock" argument is present; the company locks and launcher
        /// version steps are then skipped.
        /// </summary>
        private bool skipLauncherDownloads;
        /// <summary>
        /// A module whose LocalVersion is greater than this counts as installed; LaunchModule
        /// resets LocalVersion to it to force a re-download.
        /// </summary>
        private readonly Version versionZero = new Version(0, 0, 0);

        private ModuleVault moduleVault;
        /// <summary>
        /// Filled only in patch mode; OpenModuleVersionsFile pops one module per pass and patch
        /// mode ends when the stack is empty.
        /// </summary>
        private Stack<Module> moduleStack;
        /// <summary>
        /// The module every step works on; ReadModuleMetaData and LaunchModule may replace it with
        /// another instance.
        /// </summary>
        private Module currentSimModule;

        /// <summary>
        /// Written by ReadModuleVersionFile before the module download and read in
        /// OnModuleExtractionComplete to stamp the stored version.
        /// </summary>
        private string latestModuleVersionString = "0.0.0";

        /// <summary>
        /// Retry counters for extraction; each failure pre-increments, so the third failure (count
        /// 3 &gt; 2) gives up.
        /// </summary>
        private int launcherExtractionFailedCount;
        private int moduleExtractionFailedCount;

        /// <summary>
        /// Kept from ReadCompanyLocksFile so ReadLauncherVersionFile can prefer a locked version;
        /// it stays null if that file could not be read or deserialized.
        /// </summary>
        private CompanyLocks companyLocks;

        /// <summary>
        /// Set by the launch-started request coroutine while it runs; QuitLauncher defers quitting
        /// while it is true.
        /// </summary>
        private bool isSendingRequest;
        /// <summary>
        /// Set by a deferred QuitLauncher call, so the coroutine calls QuitLauncher again once its
        /// request has finished.
        /// </summary>
        private bool quitAfterRequest;

        /// <summary>
        /// Started in OnApplicationQuit, so it must be assigned before the launcher quits; it holds
        /// the module process or the launcher patcher.
        /// </summary>
        private Process launchProcess;

        /// <summary>
        /// Set only when the module versions check fails with nothing installed; OnApplicationQuit
        /// then kills the process instead of starting launchProcess.
        /// </summary>
        private bool downloadsFailed;
        /// <summary>
        /// Once true, Update stops driving the exit button from the Shift+Alt keys.
        /// </summary>
        private bool exitButtonStateCache;
        private bool overrideExit; // When released on keyboard events, exit buttons is disabled again

        public void QuitLauncher()
        {
            // Killing the current process ends it at once, so OnApplicationQuit does not run and
            // no prepared launchProcess is started on this path.
            if (isOfflineModeEnabled || overrideExit)
            {
                Process.GetCurrentProcess().Kill();
                return;
            }

            Debug.Log("Quitting Launcher".C(C.DarkOrange));
            // The quit is retried by the request coroutine, which checks quitAfterRequest after
            // clearing isSendingRequest.
            if (isSendingRequest)
            {
                Debug.Log("Delaying quit until launch callback is complete.".C(C.HotPink));
                // We have to delay the quit until the launch callback is complete.
                quitAfterRequest = true;
                return;
            }

            // Running downloads are aborted before QuitImpl so nothing keeps writing files while
            // the application exits.
            if (downloader.AnyInProgressDownload)
                downloader.AbortAllDownloads();

            QuitImpl();
        }

        private void Awake()
        {
            // The exit button stays disabled until a step calls SetExitButtonActive(true), except
            // while Shift+Alt is held.
            exitButton.interactable = false;

            feedbackAssistant.Initialize();

            // Paths must be cached before the vault, the downloader or offline mode resolve
            // install directories.
            Paths.CachePaths();

            isEditor = Application.isEditor;

            Texts.Language = Application.systemLanguage;
            Debug.Log("systemLanguage: ".C(C.Green) + Texts.Language.ToString().C(C.DarkOrange));

            var cachedCmdLineArgs = CommandLineArguments.CacheCommandLineArgs();

            // The "offline" argument is honoured only when arguments were cached, and it returns
            // before the module vault is read or the downloader is initialized.
            if (cachedCmdLineArgs &&
                CommandLineArguments.ModuleArguments.Contains("offline"))
            {
                RunOfflineMode();
                return;
            }

            moduleVault = ModuleVault.DeserializeModules();

            // With arguments, the single module is looked up by company and module name; without
            // them, patch mode loads every stored module onto a stack.
            if (cachedCmdLineArgs)
            {
                currentSimModule = moduleVault.GetModule(
                    CommandLineArguments.Company,
                    CommandLineArguments.Module);
            }
            else
            {
                Debug.Log("Enabling patch only mode!".C(C.HotPink));
                isPatchModeEnabled = true;
                moduleStack = moduleVault.GetModuleStack();
            }

            // The dispatcher must be set before any extraction thread starts, because extraction
            // callbacks are sent back through it.
            Extractor.SetDispatcher(dispatcher);

            InitializeDownloader();

            // Read here so Start can pass it to StartDefaultXmlDownloads.
            skipLauncherDownloads = CommandLineArguments.ModuleArguments.Contains("launcher=lock");
            if (skipLauncherDownloads)
            {
                Debug.Log("Skipping Launcher Versions and CompanyLocks downloads");
            }
        }

        private void Start()
        {
            if (!isEditor)
            {
                Debug.LogFormat("DPI mod: {0:F3}, using resolution {1}",
                    borderlessWindow.DpiMod,
                    borderlessWindow.WindowResolution);
            }

            // The launch-started request is sent in single-module and offline modes, before the
            // offline return below.
            if (!isPatchModeEnabled)
                SendHasStartedWebRequest(CommandLineArguments.ModuleArgumentsString);

            // In offline mode moduleVault is null, so this return has to come before the launcher
            // module is logged.
            if (isOfflineModeEnabled)
                return;

            Debug.Log("Launcher module: ".C(C.Green) + moduleVault.LauncherModule.ToString().C(C.DarkOrange));

            // Patch mode skips the default downloads; OpenModuleVersionsFile pops the first module
            // and starts its versions download itself.
            if (isPatchModeEnabled)
            {
                FeedbackAssistant.SetTextsToPatchMode();
                OpenModuleVersionsFile();
                return;
            }

            // All default downloads start together here; later steps only wait on their IsDone
            // flags. Module metadata is read on its own branch, next to the launcher and module
            // version chain.
            FeedbackAssistant.SetStatusText(Texts.CheckingForUpdates);

            // Kick off all downloads that can be:
            downloader.StartDefaultXmlDownloads(currentSimModule, skipLauncherDownloads);

            // Callbacks have to be registered to ensure they run on Unity's main thread:
            executor.OnCondition(
                () => downloader.ModuleMetadataDownload.IsDone,
                ReadModuleMetaData);
            // With the launcher locked, the chain jumps straight to the module versions check,
            // whose download was already started above.
            if (!skipLauncherDownloads)
            {
                executor.OnCondition(
                    () => downloader.CompanyLocksDownload.IsDone,
                    ReadCompanyLocksFile);
            }
            else
            {
                OpenModuleVersionsFile();
            }
        }

        private void Update()
        {
            // After SetExitButtonActive(true) the button stays enabled; SetExitButtonActive(false)
            // hands control back to this method.
            if (exitButtonStateCache)
                return;

            // Holding Left Shift and Left Alt together enables the button each frame; releasing
            // either key disables it again on the next frame.
            overrideExit = Input.GetKey(KeyCode.LeftShift) && Input.GetKey(KeyCode.LeftAlt);
            exitButton.interactable = overrideExit; // Overrides interaction to be disabled, yet allow downloads to progress
        }

        /// <summary>
        /// A company lock equal to the local launcher version skips the launcher check and goes
        /// straight to the module versions. Every other outcome continues to
        /// ReadLauncherVersionFile, including a lock to another version, no lock, an empty file, a
        /// deserialization error and a failed download. Example: lock 2.0.0 with local 2.0.0 skips;
        /// lock 1.9.0 with local 2.0.0 continues, and ReadLauncherVersionFile then downgrades.
        /// </summary>
        private void ReadCompanyLocksFile()
        {
            Debug.Log("ReadCompanyLocksFile()".C(C.DeepSkyBlue));

            if (downloader.CompanyLocksDownload.State == DownloadState.Success)
            {
                if (!string.IsNullOrEmpty(downloader.CompanyLocksDownload.Text))
                {
                    try
                    {
                        // companyLocks is assigned before the lookup, so ReadLauncherVersionFile
                        // can still use it if this step does not return early.
                        companyLocks = XmlConverter.Deserialize<CompanyLocks>(downloader.CompanyLocksDownload.Text);
                        var companyLock = companyLocks.GetCompanyLock(currentSimModule.Company);

                        if (companyLock != null)
                        {
                            var lockedVersion = companyLock.GetVersion();
                            if (lockedVersion.Equals(moduleVault.LauncherModule.LocalVersion))
                            {
                                Debug.Log("Launcher version is locked to current version, skipping launcher update check.");
                                OpenModuleVersionsFile();
                                return;
                            }
                        }
                        else
                        {
                            Debug.Log("No version lock detected for ".C(C.DarkOrange) + currentSimModule.Company.C(C.HotPink).B());
                        }
                    }
                    catch (Exception e)
                    {
                        Debug.LogWarning("Couldn't deserialize company locks file!");
                        Debug.LogWarning("Exception: " + e);
                    }
                }
                else
                {
                    Debug.LogWarning("Couldn't deserialize Launcher Versions file, because it's empty!");
                }
            }
            else
            {
                Debug.LogWarning("Couldn't access the company locks file!");
                Debug.LogWarning("Error: " + downloader.CompanyLocksDownload.Text);
            }

            // Reached on every path except the early return for a matching lock.
            executor.OnCondition(
                () => downloader.LauncherVersionsDownload.IsDone,
                ReadLauncherVersionFile);
        }

        /// <summary>
        /// Reading the launcher versions file and failing to find a "launcher" entry both fall back
        /// to the module check and leave the launcher unchanged. A company lock wins over the
        /// latest version. Example: latest 2.1.0, lock 2.0.0, local 2.1.0 gives shouldUpdate true
        /// and a target of 2.0.0, which is lower than local, so it takes the downgrade branch.
        /// OnLauncherExtractionFailed calls this again to start a fresh launcher download.
        /// </summary>
        private void ReadLauncherVersionFile()
        {
            Debug.Log("ReadLauncherVersionFile()".C(C.DeepSkyBlue));

            if (downloader.LauncherVersionsDownload.State == DownloadState.Error)
            {
                Debug.LogWarning("Couldn't access the Launcher Versions file!");
                Debug.LogWarning("Error: " + downloader.LauncherVersionsDownload.Text);

                // We take it easy here and just try to download the module version:
                OpenModuleVersionsFile();
                return;
            }

            var versions = Versions.FromString(downloader.LauncherVersionsDownload.Text);

            if (versions == null)
            {
                OpenModuleVersionsFile();
                return;
            }

            var latestVersionEntry = versions.GetLatestVersion("launcher");

            if (latestVersionEntry == null)
            {
                OpenModuleVersionsFile();
                return;
            }

            var latestVersion = latestVersionEntry.GetVersion();
            bool shouldUpdate;
            Version lockedVersion = null;
            // The lock is looked up again because ReadCompanyLocksFile keeps only the parsed file,
            // not the chosen lock.
            if (companyLocks != null)
            {
                var companyLock = companyLocks.GetCompanyLock(currentSimModule.Company);
                if (companyLock != null)
                {
                    lockedVersion = companyLock.GetVersion();
                    Debug.Log($"Company locked to version {lockedVersion}");
                    shouldUpdate = lockedVersion != moduleVault.LauncherModule.LocalVersion;
                }
                else
                {
                    shouldUpdate = latestVersion != moduleVault.LauncherModule.LocalVersion;
                }
            }
            else
            {
                shouldUpdate = latestVersion != moduleVault.LauncherModule.LocalVersion;
            }

            if (shouldUpdate)
            {
                // lockedVersion is null when no lock applies, so the target falls back to the
                // latest published version.
                Version versionToUpdateTo = lockedVersion ?? latestVersion;

                // CAUTION: we currently don't support separate Launcher update handling based on test or no cdn!
                if (versionToUpdateTo < moduleVault.LauncherModule.LocalVersion)
                {
                    Debug.Log(("Downgrading Launcher version to " + versionToUpdateTo).C(C.Red));
                    // When the target is below 1.3.1, the vault is also written as JSON before the
                    // downgrade is downloaded.
                    if (versionToUpdateTo < new Version(1, 3, 1))
                    {
                        Debug.Log("Downgrading to version below 1.3.1, serializing modules list to JSON.".C(C.Red));
                        moduleVault.SerializeModulesAsJson();
                    }
                }
                else
                {
                    Debug.Log("New Launcher version detected: " + versionToUpdateTo);
                }

                // Returning here holds the module check back; it resumes only after extraction
                // fails or the launcher is skipped in the editor.
                downloader.StartLauncherDownload(versionToUpdateTo.ToString());
                executor.OnCondition(
                    () => downloader.LauncherDownload.IsDone,
                    ExtractDownloadedLauncher);
                return;
            }

            Debug.Log("No Launcher update found.".C(C.DarkOrange));
            OpenModuleVersionsFile();
        }

        /// <summary>
        /// ReadModuleMetaData()
        /// 
        /// When a new module is detected, we override the metadata we have with the latest version available on the server.
        /// When there is no new version, we simply display the version we have locally.
        /// </summary>
        private void ReadModuleMetaData()
        {
            // Runs alongside the version chain and only affects the displayed metadata and the
            // stored module entry, never whether anything is downloaded.
            Debug.Log("ReadModuleMetaData()".C(C.DeepSkyBlue));

            if (downloader.ModuleMetadataDownload.State == DownloadState.Error)
            {
                Debug.Log("No module metadata detected.");
                FeedbackAssistant.SetDefaultModuleText(); // No empty name/desc, default text instead!

                return;
            }

            var metadataUpdated = false;

            // With no metadata yet, the server copy is put onto the current instance directly and
            // the vault is not told.
            if (currentSimModule.Metadata == null)
            {
                Debug.Log("Setting module metadata.".C(C.DarkOrange));
                currentSimModule.Metadata = XmlConverter.Deserialize<ModuleMetadata>(downloader.ModuleMetadataDownload.Text);
                metadataUpdated = true;
            }
            else
            {
                var serverMetadata = XmlConverter.Deserialize<ModuleMetadata>(downloader.ModuleMetadataDownload.Text);
                // When the metadata differs, a clone with the server metadata replaces the entry
                // in the vault and becomes currentSimModule, so every later step works on the
                // clone.
                if (!ModuleMetadata.Equals(currentSimModule.Metadata, serverMetadata))
                {
                    Debug.Log("Module metadata outdated, updating.".C(C.HotPink));
                    // Update the module metadata to reflect the latest version - to make the file size growth within reason, we clone the current module's base data and update it:
                    var updatedModuleWithServerMetadata = currentSimModule.Clone();
                    updatedModuleWithServerMetadata.Metadata = serverMetadata;
                    moduleVault.UpdateModule(updatedModuleWithServerMetadata);
                    currentSimModule = updatedModuleWithServerMetadata;
                    metadataUpdated = true;
                }
            }

            FeedbackAssistant.SetModuleMetadata(currentSimModule, metadataUpdated);
        }

        private void OpenModuleVersionsFile()
        {
            // Patch mode finishes when every stacked module has been handled: the vault is saved,
            // completion is shown and the exit button is enabled.
            if (isPatchModeEnabled && moduleStack.Count == 0)
            {
                moduleVault.SerializeModules();

                FeedbackAssistant.SetModuleText(Texts.PatchModeComplete, true, false);
                FeedbackAssistant.SetStatusText(string.Empty);
                FeedbackAssistant.SetProgressBarFillAmount(1f);

                SetExitButtonActive(true);
                return;
            }

            FeedbackAssistant.SetStatusText(Texts.CheckingForUpdates);

            // Only patch mode starts a new versions download here. In single-module mode the
            // download from Start is reused, so a retry rereads the same ModuleVersionsDownload.
            if (isPatchModeEnabled)
            {
                currentSimModule = moduleStack.Pop();
                downloader.StartModuleVersionsDownload(currentSimModule);
            }

            // Every path through this method ends at ReadModuleVersionFile.
            executor.OnCondition(
                () => downloader.ModuleVersionsDownload.IsDone,
                ReadModuleVersionFile);
        }

        /// <summary>
        /// Failure codes 1, 2 and 3 tell apart an unreachable file, unparseable text and a missing
        /// "standalone" entry.
        /// </summary>
        private void ReadModuleVersionFile()
        {
            Debug.Log("ReadModuleVersionFile()".C(C.DeepSkyBlue));
            if (downloader.ModuleVersionsDownload.State == DownloadState.Error)
            {
                Debug.LogWarning("Couldn't access the module Versions file!");
                Debug.LogWarning("Error: " + downloader.ModuleVersionsDownload.Text);

                OnModuleVersionsDownloadFailed(errorCode: 1);
                return;
            }

            var versions = Versions.FromString(downloader.ModuleVersionsDownload.Text);

            if (versions == null)
            {
                OnModuleVersionsDownloadFailed(errorCode: 2);
                return;
            }

            var latestVersionEntry = versions.GetLatestVersion("standalone");

            if (latestVersionEntry == null)
            {
                OnModuleVersionsDownloadFailed(errorCode: 3);
                return;
            }

            var latestVersion = latestVersionEntry.GetVersion();
            // An update is also forced when the installed build's test flag does not match the
            // download mode. Example: local 1.4.0 test build, mode Normal, latest 1.4.0 gives the
            // same version but IsTest is true, so the module is downloaded again.
            var shouldUpdate = latestVersion != currentSimModule.LocalVersion ||
                               !CurrentModuleMatchesDownloadMode();

            if (shouldUpdate)
            {
                if (latestVersion < currentSimModule.LocalVersion)
                {
                    Debug.Log("Downgrading module version to ".C(C.Green) + latestVersion);
                }
                else
                {
                    Debug.Log("New module version detected: ".C(C.Green) + latestVersion);
                }

                latestModuleVersionString = latestVersion.ToString();

                // The status text tells an update from a first install: LocalVersion 0.0.0 shows
                // DownloadingSim, and anything higher shows the update text with the target
                // version.
                string text = currentSimModule.LocalVersion > versionZero
                    ? string.Format(Texts.DownloadingModuleUpdate, latestModuleVersionString)
                    : Texts.DownloadingSim;
                FeedbackAssistant.SetStatusText(text);

                // The same text is passed to the downloader, which can show it while the download
                // runs.
                downloader.StartModuleDownload(currentSimModule, latestModuleVersionString, text);

                executor.OnCondition(
                    () => downloader.ModuleDownload.IsDone,
                    ExtractDownloadedModule);
                return;
            }

            Debug.Log("No module update found.".C(C.DarkOrange));

            if (isPatchModeEnabled)
            {
                OpenModuleVersionsFile();
                return;
            }

            LaunchModule();
        }

        /// <summary>
        /// If we are in patch mode, we just open module versions file again
        /// If we have a previous module version, start it
        /// Otherwise we show the error message
        /// </summary>
        private void OnModuleVersionsDownloadFailed(int errorCode)
        {
            // Patch mode skips the failed module and moves on to the next one on the stack.
            if (isPatchModeEnabled)
            {
                OpenModuleVersionsFile();
                return;
            }

            // An installed version is started even though it could not be checked; the error is
            // shown only when there is nothing to start.
            if (currentSimModule.LocalVersion > versionZero)
            {
                LaunchModule();
            }
            else
            {
                string updateFailedText = ErrorCodes.AppendErrorCode(Texts.DownloadFailed, errorCode);
                FeedbackAssistant.SetModuleText(updateFailedText, true, true);
                // This makes OnApplicationQuit kill the process rather than start launchProcess.
                downloadsFailed = true;
                SetExitButtonActive(true);
            }
        }

        private bool CurrentModuleMatchesDownloadMode()
        {
            // Normal and NoCdn both expect a non-test build; any other enum value throws.
            switch (downloader.ModuleDownloadMode)
            {
                case DownloadMode.Test:
                    return currentSimModule.IsTest;
                case DownloadMode.Normal:
                case DownloadMode.NoCdn:
                    return !currentSimModule.IsTest;
                default:
                    throw new ArgumentOutOfRangeException();
            }
        }

        private void ExtractDownloadedLauncher()
        {
            Debug.Log("ExtractDownloadedLauncher()".C(C.DeepSkyBlue));

            if (downloader.LauncherDownload.State == DownloadState.Error)
            {
                // In the editor a failed launcher download ends the chain: no module check
                // follows.
                if (isEditor)
                {
                    Debug.Log("Download was cancelled, aborting.");
                    return;
                }

                Debug.LogWarning("Couldn't download the latest Launcher update!");
                Debug.LogWarning("Error: " + downloader.LauncherDownload.Text);

                // We take it easy here and just try to download the module version:
                OpenModuleVersionsFile();
                return;
            }

            FeedbackAssistant.SetStatusText(Texts.ExtractingUpdate);

            Debug.Log("Extracting zip file: ".C(C.DarkOrange) + downloader.LauncherDownload.Destination.C(C.ForestGreen));

            // Extraction runs on a worker thread into the update folder under the temporary cache;
            // both callbacks go through the dispatcher so the next step runs on the main thread.
            var extractionThread = new System.Threading.Thread(() => Extractor.ExtractFile(
                downloader.LauncherDownload.Destination,
                Paths.TemporaryCache + "/update",
                onSuccess: () => dispatcher.InvokeAction(OnLauncherExtractionComplete),
                onFailure: () => dispatcher.InvokeAction(OnLauncherExtractionFailed)));
            extractionThread.Start();
        }

        private void OnLauncherExtractionFailed()
        {
            // The first two failures start a fresh launcher download through
            // ReadLauncherVersionFile; the third gives up on the launcher and goes on to the
            // module check.
            if (++launcherExtractionFailedCount > 2)
            {
                Debug.LogWarning("Launcher extraction failed 3 times! Giving up and attempting to get latest module.");
                OpenModuleVersionsFile();
                return;
            }

            Debug.LogWarning("Launcher extraction failed! Redownloading to try again.");
            ReadLauncherVersionFile();
        }

        private void OnLauncherExtractionComplete()
        {
            Debug.Log("OnLauncherExtractionComplete()".C(C.DeepSkyBlue));

            // Deleting the zip is best effort; a failure is only logged.
            try
            {
                if (File.Exists(downloader.LauncherDownload.Destination))
                    File.Delete(downloader.LauncherDownload.Destination);
            }
            catch
            {
                Debug.LogWarning("Could not delete Launcher update zip file");
            }

            // Clearing Destination leaves no stale path on the finished launcher download.
            downloader.LauncherDownload.Destination = null;

            // The editor extracts the update but never patches itself, so it goes straight on to
            // the module check.
            if (isEditor)
            {
                Debug.Log("Skipping Launcher update because we're running in the editor.".C(C.Red));
                OpenModuleVersionsFile();
                return;
            }

            // Read-only flags are cleared so the patcher can overwrite the launcher's files.
            FileUtils.RemoveReadOnlyFromDirectoryContents(moduleVault.LauncherModule.LocalPath);

            FeedbackAssistant.SetStatusText(Texts.RestartingLauncher);

            // The patcher is only prepared here; OnApplicationQuit starts it after the launcher
            // has begun to quit.
            launchProcess = BatchCreator.CreateLauncherPatcher();

            QuitLauncher();
        }

        private void ExtractDownloadedModule()
        {
            Debug.Log("ExtractDownloadedModule()".C(C.DeepSkyBlue));

            // A failed module download starts the installed version when there is one; otherwise
            // error 4 is shown and the exit button is enabled. In the editor it just quits.
            if (downloader.ModuleDownload.State == DownloadState.Error)
            {
                if (isEditor)
                {
                    Debug.Log("Download error: \n" + downloader.ModuleDownload.Text);
                    QuitLauncher();
                    return;
                }

                Debug.LogWarning("Couldn't download the latest module version!");
                Debug.LogWarning("Error: " + downloader.ModuleDownload.Text);

                if (currentSimModule.LocalVersion > versionZero)
                {
                    LaunchModule();
                }
                else
                {
                    var updateFailedText = ErrorCodes.AppendErrorCode(Texts.DownloadFailed, errorCode: 4);
                    FeedbackAssistant.SetModuleText(updateFailedText, true, true);
                    SetExitButtonActive(true);
                }
                return;
            }

            // Remove existing module version! This is not the most elegant systems but clean installs makes everything easier
            var moduleInstallDir = Paths.GetModuleInstallPath(currentSimModule);
            // The old install directory is removed so extraction always writes into an empty
            // folder.
            if (Directory.Exists(moduleInstallDir))
            {
                try
                {
                    Debug.Log("Deleting previous module version");
                    FileUtils.RemoveReadOnlyFromDirectoryContents(moduleInstallDir);
                    Directory.Delete(moduleInstallDir, true);
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                    Debug.LogWarning("Could not delete previous module. Trying to kill process.");

                    // Any process named after the module executable is taken to hold the files and
                    // is killed before a second delete attempt.
                    var moduleProcesses = Process.GetProcessesByName(Path.GetFileNameWithoutExtension(currentSimModule.LocalPath));
                    foreach (var process in moduleProcesses)
                        process.Kill();

                    // The main thread pauses for three seconds to let the killed processes exit
                    // before the retry.
                    System.Threading.Thread.Sleep(3000);
                    try
                    {
                        // A second failure ends the chain with error 5, and extraction never
                        // starts.
                        Directory.Delete(moduleInstallDir, true);
                    }
                    catch (Exception ex)
                    {
                        Debug.LogException(ex);
                        Debug.LogWarning("Still could not delete previous module. Giving up :(");

                        var errorText = ErrorCodes.AppendErrorCode(Texts.ModuleUpdateFailed, errorCode: 5);
                        FeedbackAssistant.SetModuleText(errorText, true, true);
                        SetExitButtonActive(true);
                        return;
                    }
                }
            }


            // The status shows an update or a first install, using the same LocalVersion test as
            // the download text.
            FeedbackAssistant.SetStatusText(currentSimModule.LocalVersion > versionZero
                ? Texts.ExtractingUpdate
                : Texts.ExtractingSim);

            Debug.Log("Extracting zip file: ".C(C.DarkOrange) + downloader.ModuleDownload.Destination.C(C.ForestGreen));
            // The module is extracted into its install directory on a worker thread, and the
            // callbacks come back through the dispatcher.
            var extractionThread = new System.Threading.Thread(() => Extractor.ExtractFile(
                downloader.ModuleDownload.Destination,
                moduleInstallDir,
                onSuccess: () => dispatcher.InvokeAction(OnModuleExtractionComplete),
                onFailure: () => dispatcher.InvokeAction(OnModuleExtractionFailed)));
            extractionThread.Start();
        }

        private void OnModuleExtractionFailed()
        {
            // The first two failures trigger a new pass through the version check; the third shows
            // error 6 and stops.
            if (++moduleExtractionFailedCount > 2)
            {
                Debug.LogWarning("Module extraction failed 3 times! Giving up and activating close button :(");

                var errorText = ErrorCodes.AppendErrorCode(Texts.ModuleUpdateFailed, errorCode: 6);
                FeedbackAssistant.SetModuleText(errorText, true, true);
                SetExitButtonActive(true);
                return;
            }

            Debug.LogWarning("Module extraction failed! Redownloading to try again.");
            // The module is pushed back so the next pop returns it again; single-module mode
            // rereads the existing versions download instead.
            if (isPatchModeEnabled)
                moduleStack.Push(currentSimModule);
            OpenModuleVersionsFile();
        }

        private void OnModuleExtractionComplete()
        {
            Debug.Log("OnModuleExtractionComplete()".C(C.DeepSkyBlue));

            try
            {
                if (File.Exists(downloader.ModuleDownload.Destination))
                    File.Delete(downloader.ModuleDownload.Destination);
            }
            catch
            {
                Debug.LogWarning("Could not delete Module update zip file");
            }

            downloader.ModuleDownload.Destination = null;

            // The record is updated only after extraction, because LocalPath is found inside the
            // extracted files.
            currentSimModule.VersionString = latestModuleVersionString;
            currentSimModule.IsTest = downloader.ModuleDownloadMode == DownloadMode.Test;
            currentSimModule.LocalPath = Paths.FindExtractedModuleLocalPath();
            // The updated module is stored in the vault; patch mode then moves on to the next
            // stacked module, and single-module mode launches.
            moduleVault.StoreModule(currentSimModule);

            if (isPatchModeEnabled)
            {
                OpenModuleVersionsFile();
                return;
            }

            LaunchModule();
        }

        private void LaunchModule()
        {
            Debug.Log("LaunchModule()".C(C.HotPink).B());

            // The check is passed by ref and may replace currentSimModule with the instance the
            // vault holds.
            var canLaunch = moduleVault.VerifyModuleIsLaunchable(ref currentSimModule);
            if (!canLaunch)
            {
                Debug.Log("Can't launch current module. Trying to re-download.");

                // Resetting to 0.0.0 makes the next version check see a mismatch. Example: local
                // 1.2.0 cannot launch, it is reset to 0.0.0, and with latest 1.2.0 the mismatch
                // triggers a full download.
                currentSimModule.LocalVersion = versionZero;
                OpenModuleVersionsFile();
                return;
            }

            // The vault is saved before the process is prepared and the launcher quits.
            moduleVault.SerializeModules();

            FeedbackAssistant.SetProgressBarFillAmount(1f);
            FeedbackAssistant.SetStatusText(Texts.StartingSim);

            PrepareModuleProcess();

            QuitLauncher();
        }

        private void OnApplicationQuit()
        {
            // Special case because cancelling the download leaves us in an unusable state:
            if (downloadsFailed)
            {
                // Killing the process here stops launchProcess from being started.
                Process.GetCurrentProcess().Kill();
                return;
            }

            // A running extraction thread is stopped before the prepared process starts.
            Extractor.Abort();

            // launchProcess is null when the launcher quits with nothing to start, for example
            // after patch mode completes or after an error message.
            if (launchProcess == null)
            {
                Debug.LogWarning("Launch process is null!");
                return;
            }

            try
            {
                // Process.Start returns false when no new process was started; an exception is
                // logged and then rethrown.
                if (launchProcess.Start())
                {
                    Debug.Log("Launch process started successfully.".C(C.DarkOrange));
                }
                else
                {
                    Debug.LogError("Launch process failed to start!");
                }
            }
            catch (Exception e)
            {
                Debug.LogException(e);
                throw;
            }
        }

        private void PrepareModuleProcess()
        {
            // The launcher's own module argument string is passed through unchanged; with no
            // arguments the executable is started bare.
            if (!string.IsNullOrEmpty(CommandLineArguments.ModuleArgumentsString))
            {
                launchProcess = new Process
                {
                    StartInfo = new ProcessStartInfo
                    {
                        FileName = currentSimModule.LocalPath,
                        UseShellExecute = false,
                        Arguments = CommandLineArguments.ModuleArgumentsString
                    }
                };
            }
            else
            {
                launchProcess = new Process
                {
                    StartInfo = new ProcessStartInfo
                    {
                        FileName = currentSimModule.LocalPath,
                        UseShellExecute = false
                    }
                };
            }
        }

        /// <summary>
        /// Offline mode passes the argument string without checking it for emptiness, unlike
        /// PrepareModuleProcess.
        /// </summary>
        private void PrepareOfflineModuleProcess(string moduleExecutablePath)
        {
            launchProcess = new Process
            {
                StartInfo = new ProcessStartInfo
                {
                    FileName = moduleExecutablePath,
                    UseShellExecute = false,
                    Arguments = CommandLineArguments.ModuleArgumentsString
                }
            };
        }

        private void QuitImpl()
        {
            // The executor is flagged as quitting before the log backup and Application.Quit.
            executor.IsQuitting = true;
            LaunchLogger.Backup();

            Application.Quit();
        }

        private void InitializeDownloader()
        {
            // "test=true" wins over "nocdn=true" when both are present, and with neither the mode
            // is Normal.
            DownloadMode moduleDownloadMode;
            if (CommandLineArguments.ModuleArguments.Contains("test=true"))
            {
                moduleDownloadMode = DownloadMode.Test;
            }
            else if (CommandLineArguments.ModuleArguments.Contains("nocdn=true"))
            {
                moduleDownloadMode = DownloadMode.NoCdn;
            }
            else
            {
                moduleDownloadMode = DownloadMode.Normal;
            }

            // The launcher download mode is chosen on its own from the "launcher=" arguments, with
            // the same order of precedence.
            DownloadMode launcherDownloadMode;
            if (CommandLineArguments.ModuleArguments.Contains("launcher=test"))
            {
                launcherDownloadMode = DownloadMode.Test;
            }
            else if (CommandLineArguments.ModuleArguments.Contains("launcher=nocdn"))
            {
                launcherDownloadMode = DownloadMode.NoCdn;
            }
            else
            {
                launcherDownloadMode = DownloadMode.Normal;
            }

            downloader.Initialize(launcherDownloadMode, moduleDownloadMode);
        }

        private void RunOfflineMode()
        {
            Debug.Log("OFFLINE MODE");
            isOfflineModeEnabled = true;

            // The install directory is resolved from the company and module key alone; the vault
            // is not read.
            var moduleKey = Module.GetKey(CommandLineArguments.Company, CommandLineArguments.Module);
            var offlineModuleLibraryPath = Paths.GetModuleInstallPath(moduleKey);
            if (!Directory.Exists(offlineModuleLibraryPath))
            {
                var offlineModuleNotFoundText = ErrorCodes.AppendErrorCode(Texts.CouldNotStartOfflineSim, 7);
                FeedbackAssistant.SetModuleText(offlineModuleNotFoundText, true, true);
                SetExitButtonActive(true);
                return;
            }

            // Only the top level of the install directory is searched, and the first file ending
            // in ".exe" is taken; errors 7 and 8 mark a missing directory and a missing
            // executable.
            var files = Directory.GetFiles(offlineModuleLibraryPath);
            var executable = files.FirstOrDefault(f => f.EndsWith(".exe"));
            if (string.IsNullOrEmpty(executable))
            {
                var noExecutableText = ErrorCodes.AppendErrorCode(Texts.CouldNotStartOfflineSim, 8);
                FeedbackAssistant.SetModuleText(noExecutableText, true, true);
                SetExitButtonActive(true);
                return;
            }

            Debug.Log("Executable: " + executable);
            PrepareOfflineModuleProcess(executable);
            // QuitImpl is called directly, so the process is started in OnApplicationQuit without
            // going through QuitLauncher.
            QuitImpl();
        }

        private void SendHasStartedWebRequest(string moduleArgumentsString)
        {
            // Valid module ArgumentsString: productId=X&launchAttemptId=X

            if (string.IsNullOrEmpty(moduleArgumentsString) ||
                !moduleArgumentsString.Contains("productId=") ||
                !moduleArgumentsString.Contains("launchAttemptId="))
            {
                return;
            }

            // Example: "productId=42&launchAttemptId=7" splits into "productId=42" and
            // "launchAttemptId=7", and the values "42" and "7" are passed on.
            var argumentList = moduleArgumentsString.Split('&');
            var productIdString = argumentList.FirstOrDefault(s => s.StartsWith("productId="));
            var launchIdString = argumentList.FirstOrDefault(s => s.StartsWith("launchAttemptId="));
            if (string.IsNullOrEmpty(productIdString) || string.IsNullOrEmpty(launchIdString))
                return;

            // Only the text between the first and second '=' becomes the value; a pair with no '='
            // or an empty value stops the request.
            var productIdKeyValuePair = productIdString.Split('=');
            var launchIdKeyValuePair = launchIdString.Split('=');
            if (productIdKeyValuePair.Length < 2 ||
                launchIdKeyValuePair.Length < 2 ||
                string.IsNullOrEmpty(productIdKeyValuePair[1]) ||
                string.IsNullOrEmpty(launchIdKeyValuePair[1]))
            {
                return;
            }

            StartCoroutine(SendHasStartedWebRequestImpl(productIdKeyValuePair[1], launchIdKeyValuePair[1]));
        }

        private IEnumerator SendHasStartedWebRequestImpl(string productId, string launchAttemptId)
        {
            // The flag is raised before any yield, so a QuitLauncher call during the request is
            // deferred.
            isSendingRequest = true;

            Debug.Log("ProductID: ".C(C.Green) + productId.C(C.DarkOrange) +
                      " LaunchAttemptID: ".C(C.Green) + launchAttemptId.C(C.DarkOrange));
            var patchString = $"https://api.launch-service.example/api/v1/products/{productId}/launch/{launchAttemptId}";

            Debug.Log("PATCH " + patchString);

            using var request = new UnityWebRequest(patchString, "PATCH");
            request.SetRequestHeader("Content-Type", "application/json");
            request.SetRequestHeader("API-Token", "YOUR_API_TOKEN");

            // Only a log line follows from the result; a failed request does not affect the
            // launcher flow.
            yield return request.SendWebRequest();

            if (request.isNetworkError || request.isHttpError)
            {
                Debug.LogWarning("WebRequest returned error: " + request.error);
            }
            else
            {
                Debug.Log("WebRequest was a success!");
                Debug.Log("Response code: " + request.responseCode);
            }

            // The flag is cleared before the deferred quit, or QuitLauncher would defer itself
            // again.
            isSendingRequest = false;

            if (quitAfterRequest)
                QuitLauncher();
        }

        private void SetExitButtonActive(bool active)
        {
            // The cache is written with the button state so Update knows whether it may still
            // drive the button.
            exitButtonStateCache = active;
            exitButton.interactable = active;
        }
    }
}
