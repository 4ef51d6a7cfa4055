using System;
using System.IO;
using System.Security.Cryptography;
using Launcher.Data;
using Launcher.Utils;
using UnityEngine;
using UnityEngine.UI;

namespace Launcher.GUI
{
    /// <summary>
    /// The launcher's screen. Initialize() makes the static calls reach this instance; calls from the
    /// extraction thread are handed to the main thread through the dispatcher.
    /// </summary>
    public class FeedbackAssistant : MonoBehaviour
    {
        private static FeedbackAssistant s_instance;

        [SerializeField] private Text statusText;
        [SerializeField] private Text downloadSpeedText;
        [SerializeField] private Text extractionProgressText;
        [SerializeField] private Text moduleTitleText;
        [SerializeField] private Text moduleDescriptionText;
        [SerializeField] private Image progressBar;
        [SerializeField] private RawImage moduleIcon;
        [SerializeField] private Dispatcher dispatcher;
        [SerializeField] private Downloader downloader;
        [SerializeField] private Executor executor;

        public void Initialize()
        {
            s_instance = this;
        }

        /// <param name="log">False for the per-frame download percent, which would flood the log.</param>
        public static void SetStatusText(string text, bool log = true)
        {
            if (log)
                Debug.Log("Status: ".C(C.Green) + text);
            s_instance.statusText.text = text;
        }

        public static void SetProgressBarFillAmount(float amount, bool fromExtractionThread = false)
        {
            if (fromExtractionThread)
                s_instance.dispatcher.InvokeAction(() => SetProgressBarFillAmount(amount));
            else
                s_instance.progressBar.fillAmount = amount;
        }

        public static void SetDownloadSpeedText(string text)
        {
            s_instance.downloadSpeedText.text = text;
        }

        /// <summary>
        /// Called from the extraction thread.
        /// </summary>
        public static void SetExtractionProgressText(string text)
        {
            s_instance.dispatcher.InvokeAction(() => s_instance.extractionProgressText.text = text);
        }

        public static void SetTextsToPatchMode()
        {
            s_instance.SetModuleTexts(Texts.PatchModeTitle, Texts.PatchModeDescription);
        }

        public static void SetDefaultModuleText()
        {
            s_instance.SetModuleTexts(Texts.DefaultModuleTitle, Texts.DefaultModuleDescription);
        }

        /// <summary>
        /// Shows a message in place of the module's title; an error shows in red and goes to the log
        /// as a warning.
        /// </summary>
        public static void SetModuleText(string text, bool clearDescription, bool isError)
        {
            if (isError)
                Debug.LogWarning(text);
            else
                Debug.Log(text);

            s_instance.moduleTitleText.color = isError ? Color.red : Color.white;
            s_instance.moduleTitleText.text = text;
            if (clearDescription)
                s_instance.moduleDescriptionText.text = string.Empty;
        }

        /// <summary>
        /// Shows the module's title, description and icon. The icon is downloaded when the local copy is
        /// missing or its MD5 differs from the metadata's.
        /// </summary>
        public static void SetModuleMetadata(Module module, bool updated)
        {
            Debug.Log((updated ? "Showing updated module metadata" : "Showing module metadata").C(C.DarkOrange));
            s_instance.SetModuleTexts(module.Metadata.GetTitle(), module.Metadata.GetDescription());

            var iconPath = Paths.GetModuleIconLocalPath(module);
            if (File.Exists(iconPath) &&
                string.Equals(GetMD5(iconPath), module.Metadata.IconMD5, StringComparison.OrdinalIgnoreCase))
            {
                s_instance.ShowIcon(iconPath);
                return;
            }

            var downloader = s_instance.downloader;
            downloader.StartModuleIconDownload(module);
            s_instance.executor.OnCondition(
                () => downloader.ModuleIconDownload.IsDone,
                () =>
                {
                    if (downloader.ModuleIconDownload.State == DownloadState.Success)
                        s_instance.ShowIcon(iconPath);
                    else
                        Debug.LogWarning("Couldn't download the module icon: " + downloader.ModuleIconDownload.Text);
                });
        }

        private static string GetMD5(string path)
        {
            return Convert.ToHexString(MD5.HashData(File.ReadAllBytes(path)));
        }

        private void SetModuleTexts(string title, string description)
        {
            moduleTitleText.text = title;
            moduleDescriptionText.text = description;
        }

        private void ShowIcon(string path)
        {
            var texture = new Texture2D(2, 2);
            if (texture.LoadImage(File.ReadAllBytes(path)))
                moduleIcon.texture = texture;
        }
    }
}
