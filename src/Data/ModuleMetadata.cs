/*
 * Carries a module's display data, a numeric version, title, description and icon hash, plus
 * optional localized title and description, converts it to and from JSON, and serves display text
 * for Texts.Language. The localized texts take part in XML and in Equals but are neither read from
 * nor written to JSON.
 */
using System;
using System.Runtime.Serialization;
using System.Xml.Serialization;
using Launcher.Data.Json;
using UnityEngine;

namespace Launcher.Data
{
	[Serializable]
	[XmlRoot(ElementName = "Config")]
	public class ModuleMetadata
	{
		private const string aliasVersion = "v", aliasName = "n", aliasDescription = "d", aliasIconMD5 = "i";

		public ModuleMetadata() { }

		public ModuleMetadata(int version, string title, string description, string iconMD5)
		{
			Version = version;
			Title = title;
			Description = description;
			IconMD5 = iconMD5;
		}

		[XmlElement]
		public int Version { get; set; }

		[XmlElement]
		public string Title { get; set; }

		[XmlElement]
		public string Description { get; set; }

		[XmlElement]
		public string IconMD5 { get; set; }

		[XmlElement]
		public LocalizedString LocalizedTitle { get; set; }

		[XmlElement]
		public LocalizedString LocalizedDescription { get; set; }

		/// <summary>
		/// Version, name and description keys are required and the icon is optional; the version is
		/// read as a float and cast, so 2.9 becomes 2.
		/// </summary>
		public static ModuleMetadata FromJSONObject(JSONObject jsonObject)
		{
			if(!jsonObject.HasFields(aliasVersion, aliasName, aliasDescription))
				throw new SerializationException("JSONObject missing fields, cannot deserialize to Module");

			ModuleMetadata metadata = new ModuleMetadata
			{
				Version = (int)jsonObject[aliasVersion].F,
				Title = jsonObject[aliasName].String,
				Description = jsonObject[aliasDescription].String,
			};

			if(jsonObject.HasFields(aliasIconMD5))
				metadata.IconMD5 = jsonObject[aliasIconMD5].String;

			return metadata;
		}

		/// <summary>
		/// Text fields compare ignoring case under the current culture, and the localized texts
		/// through LocalizedString.Equals.
		/// </summary>
		public static bool Equals(ModuleMetadata first, ModuleMetadata second)
		{
			if(ReferenceEquals(first, second))
				return true;

			if(first == null || second == null)
				return false;

			return first.Version == second.Version &&
				   string.Equals(first.Title, second.Title, StringComparison.CurrentCultureIgnoreCase) &&
				   string.Equals(first.Description, second.Description, StringComparison.CurrentCultureIgnoreCase) &&
				   string.Equals(first.IconMD5, second.IconMD5, StringComparison.CurrentCultureIgnoreCase) &&
				   LocalizedString.Equals(first.LocalizedTitle, second.LocalizedTitle) &&
				   LocalizedString.Equals(first.LocalizedDescription, second.LocalizedDescription);
		}

		/// <summary>
		/// Title is used only when LocalizedTitle is null; an existing but empty LocalizedTitle
		/// yields null rather than Title.
		/// </summary>
		public string GetTitle()
		{
			return LocalizedTitle != null ? LocalizedTitle.GetValue(Texts.Language) : Title;
		}

		public string GetDescription()
		{
			return LocalizedDescription != null ? LocalizedDescription.GetValue(Texts.Language) : Description;
		}

		public JSONObject ToJSONObject()
		{
			JSONObject jsonObject = new JSONObject(JSONObject.Type.Object);

			jsonObject.AddField(aliasVersion, Version);
			jsonObject.AddField(aliasName, Title);
			jsonObject.AddField(aliasDescription, Description);
			jsonObject.AddField(aliasIconMD5, IconMD5);

			return jsonObject;
		}

		/// <summary>
		/// Shallow copy that shares the LocalizedString objects with the original.
		/// </summary>
		public ModuleMetadata Clone()
		{
			return (ModuleMetadata)MemberwiseClone();
		}
	}
}
