/*
 * Describes one installable module by company and name, with its installed version, install path
 * and optional metadata, and converts it to and from a JSON object with one- or two-letter keys
 * and to XML through XmlConverter. The write methods check that a path and a version are set and
 * that the install folder holds a subdirectory, then store the serialized module as a file named
 * "version" inside the first subdirectory found, both formats using that same file name.
 */
using Launcher.Data.Json;
using Launcher.Utils;
using System;
using System.IO;
using System.Runtime.Serialization;
using System.Xml.Serialization;
using UnityEngine;

namespace Launcher.Data
{
	[Serializable]
	public class Module
	{
		private const string aliasCompany = "c", aliasName = "m", aliasLocalVersion = "v", aliasLocalPath = "p", aliasMetadata = "md";

		private Version localVersion = new Version(0, 0, 0);

		public Module() { }

		public Module(string company, string name)
		{
			Company = company;
			Name = name;
		}

		[XmlElement]
		public string Company { get; set; }

		[XmlElement]
		public string Name { get; set; }

		[XmlIgnore]
		public Version LocalVersion
		{
			get => localVersion;
			set => localVersion = value;
		}

		/// <summary>
		/// XML form of LocalVersion: an empty or null string on read leaves the default 0.0.0, and
		/// any other text must parse as a System.Version or the setter throws.
		/// </summary>
		[XmlElement]
		public string VersionString
		{
			get => LocalVersion == null ? string.Empty : LocalVersion.ToString();
			set
			{
				if(!string.IsNullOrEmpty(value))
					LocalVersion = new Version(value);
			}
		}

		[XmlElement]
		public bool IsTest { get; set; }

		[XmlElement]
		public string LocalPath { get; set; }

		[XmlElement]
		public ModuleMetadata Metadata { get; set; }

		[XmlIgnore]
		public string Key
		{
			get { return GetKey(Company, Name); }
		}

		/// <summary>
		/// Joins with a slash, so GetKey("studio", "puzzle") gives "studio/puzzle".
		/// </summary>
		public static string GetKey(string company, string module)
		{
			return company + "/" + module;
		}

		/// <summary>
		/// Company and name are required; version, path and metadata are read only when present,
		/// and IsTest is never read from JSON.
		/// </summary>
		public static Module FromJSONObject(JSONObject jsonObject)
		{
			if(!jsonObject.HasFields(aliasCompany, aliasName))
				throw new SerializationException("JSONObject missing fields, cannot deserialize to Module");

			Module module = new Module(jsonObject[aliasCompany].String, jsonObject[aliasName].String);

			if(jsonObject.HasFields(aliasLocalVersion))
				module.LocalVersion = new Version(jsonObject[aliasLocalVersion].String);
			if(jsonObject.HasFields(aliasLocalPath))
				module.LocalPath = jsonObject[aliasLocalPath].String;
			if(jsonObject.HasFields(aliasMetadata))
				module.Metadata = ModuleMetadata.FromJSONObject(jsonObject[aliasMetadata]);

			return module;
		}

		/// <summary>
		/// Versions compare by value through the Version operators; IsTest and LocalPath are not
		/// compared.
		/// </summary>
		public static bool Equals(Module first, Module second)
		{
			if(ReferenceEquals(first, second))
				return true;

			if(first == null || second == null)
				return false;

			return first.Company == second.Company &&
				   first.Name == second.Name &&
				   first.LocalVersion == second.LocalVersion &&
				   ModuleMetadata.Equals(first.Metadata, second.Metadata);
		}

		public JSONObject ToJSONObject()
		{
			JSONObject jsonObject = new JSONObject(JSONObject.Type.Object);

			jsonObject.AddField(aliasCompany, Company);
			jsonObject.AddField(aliasName, Name);
			// IsTest is not written, so it does not survive a JSON round trip.
			jsonObject.AddField(aliasLocalVersion, LocalVersion.ToString());
			jsonObject.AddField(aliasLocalPath, LocalPath);

			if(Metadata != null)
				jsonObject.AddField(aliasMetadata, Metadata.ToJSONObject());

			return jsonObject;
		}

		public void WriteJsonToDisk()
		{
			if(string.IsNullOrEmpty(LocalPath))
			{
				Debug.LogWarning("Can't write json to disk, local path not set!");
				return;
			}

			// A version must be above 0.0.0, so the default counts as unset and nothing is written.
			if(!(LocalVersion > new Version(0, 0, 0)))
			{
				Debug.LogWarning("Can't write json to disk, local version not set!");
				return;
			}

			string path = Paths.GetModuleInstallPath(this);

			if(!Directory.Exists(path))
			{
				Debug.LogWarning("Can't write json to disk, module is not installed!");
				return;
			}

			// Only the first entry that Directory.GetDirectories returns is used as the target.
			string[] dirs = Directory.GetDirectories(path);

			if(dirs.Length < 1)
			{
				Debug.LogWarning("Can't write json to disk, module is not installed!");
				return;
			}

			File.WriteAllText(Path.Combine(dirs[0], "version"), ToJSONObject().ToString());
		}

		public void WriteXmlToDisk()
		{
			if(string.IsNullOrEmpty(LocalPath))
			{
				Debug.LogWarning("Can't write xml to disk, local path not set!");
				return;
			}

			if(!(LocalVersion > new Version(0, 0, 0)))
			{
				Debug.LogWarning("Can't write xml to disk, local version not set!");
				return;
			}

			string path = Paths.GetModuleInstallPath(this);

			if(!Directory.Exists(path))
			{
				Debug.LogWarning("Can't write xml to disk, module is not installed!");
				return;
			}

			string[] dirs = Directory.GetDirectories(path);

			if(dirs.Length < 1)
			{
				Debug.LogWarning("Can't write xml to disk, module is not installed!");
				return;
			}

			// Writes to the same "version" file as WriteJsonToDisk, so whichever format is written
			// last replaces the other.
			File.WriteAllText(Path.Combine(dirs[0], "version"), XmlConverter.Serialize(this));
		}

		public override string ToString()
		{
			return string.Format("Company: {0} Module: {1} LocalVersion: {2}{3}LocalPath: {4}", Company, Name, LocalVersion, Environment.NewLine, LocalPath);
		}

		/// <summary>
		/// Shallow copy: the clone shares the same Metadata object, so changing its fields affects
		/// both.
		/// </summary>
		public Module Clone()
		{
			return (Module)MemberwiseClone();
		}
	}
}
