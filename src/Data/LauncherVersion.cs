/*
 * Reports the launcher's version as a System.Version, preferring the text of a version file and
 * falling back to the major, minor and patch numbers set on the component, and shows the chosen
 * numbers in a label as v1.2.3. A single instance registers itself in Awake and the static
 * GetVersion works through it, so that instance must have awoken before GetVersion is called.
 */
using Launcher.Utils;
using UnityEngine;
using UnityEngine.UI;

namespace Launcher.Data
{
	public class LauncherVersion : MonoBehaviour
	{
		private static LauncherVersion s_instance;

		[SerializeField] private int majorVersion, minorVersion, patchVersion;
		[SerializeField] private Text versionText;

		public int MajorVersion
		{
			get => majorVersion;
			set => majorVersion = value;
		}

		public int MinorVersion
		{
			get => minorVersion;
			set => minorVersion = value;
		}

		public int PatchVersion
		{
			get => patchVersion;
			set => patchVersion = value;
		}

		/// <summary>
		/// A parse failure is logged and falls through to the serialized numbers; a parsed "1.4" is
		/// returned with Build -1 while the label shows v1.4.0.
		/// </summary>
		public static System.Version GetVersion()
		{
			string version = FileUtils.GetTextFileContents(Paths.GetLauncherVersionFilePath());

			if(!string.IsNullOrEmpty(version))
			{
				try
				{
					System.Version parsedVersion = new System.Version(version);
					s_instance.SetVersion(parsedVersion);

					return parsedVersion;
				}
				catch(System.Exception e)
				{
					Debug.LogWarning("Failed to parse version file:\n" + e);
				}
			}

			s_instance.UpdateGUI();
			return new System.Version(s_instance.majorVersion, s_instance.minorVersion, s_instance.patchVersion);
		}

		public void UpdateGUI()
		{
			versionText.text = string.Format("v{0}.{1}.{2}", majorVersion, minorVersion, patchVersion);
		}

		private void SetVersion(System.Version version, bool updateGUI = true)
		{
			MajorVersion = version.Major;
			MinorVersion = version.Minor;
			// System.Version calls the third part Build, -1 when absent, so "1.4.2" shows as v1.4.2 and
			// "1.4" as v1.4.0.
			PatchVersion = System.Math.Max(version.Build, 0);

			if(updateGUI)
				UpdateGUI();
		}

		private void Awake()
		{
			s_instance = this;
		}
	}
}
