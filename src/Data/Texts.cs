/*
 * Fixed English messages shown by the launcher, plus a settable language that defaults to English.
 */
using UnityEngine;

namespace Launcher.Data
{
	/// <summary>
	/// The texts the launcher shows; Language picks the localized module title and description.
	/// </summary>
	public static class Texts
	{
		public static SystemLanguage Language { get; set; } = SystemLanguage.English;

		public const string CheckingForUpdates = "Checking for updates...";
		public const string DownloadingSim = "Downloading the training module...";
		/// <summary>
		/// {0} is a string.Format placeholder: formatting with "1.4.0" gives "Downloading update
		/// 1.4.0...".
		/// </summary>
		public const string DownloadingModuleUpdate = "Downloading update {0}...";
		public const string DownloadingLauncherUpdate = "Downloading launcher update {0}...";
		public const string ExtractingSim = "Installing the training module...";
		public const string ExtractingUpdate = "Installing the update...";
		public const string RestartingLauncher = "Restarting the launcher...";
		public const string StartingSim = "Starting the training module...";
		public const string DownloadFailed = "The download failed. Please check your internet connection and try again.";
		public const string ModuleUpdateFailed = "The training module could not be updated. Please try again.";
		public const string CouldNotStartOfflineSim = "The training module could not be started offline. Please start it once while online.";
		/// <summary>
		/// These texts fit a run without a company and module, which updates every installed
		/// module; FeedbackAssistant.SetTextsToPatchMode shows the title and description.
		/// </summary>
		public const string PatchModeTitle = "Updating training modules";
		public const string PatchModeDescription = "Every installed training module is brought up to date.";
		public const string PatchModeComplete = "Patch complete";
		public const string DefaultModuleTitle = "Training module";
		public const string DefaultModuleDescription = "Your training module is being prepared.";
	}
}
