using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;
using Launcher.Utils;

namespace Launcher.Data
{
	/// <summary>
	/// A Versions.xml file: &lt;Versions&gt;&lt;Version Type="standalone"&gt;1.2.0&lt;/Version&gt;...&lt;/Versions&gt;
	/// </summary>
	[XmlRoot(ElementName = "Versions")]
	public class Versions
	{
		[XmlElement(ElementName = "Version")]
		public List<VersionEntry> Entries { get; set; } = new List<VersionEntry>();

		/// <summary>
		/// Null when the text is not a Versions file.
		/// </summary>
		public static Versions FromString(string text)
		{
			try
			{
				return XmlConverter.Deserialize<Versions>(text);
			}
			catch(System.Exception)
			{
				return null;
			}
		}

		/// <summary>
		/// The highest version of the type, or null when there is none.
		/// </summary>
		public VersionEntry GetLatestVersion(string type)
		{
			return Entries.Where(e => e.Type == type).OrderByDescending(e => e.GetVersion()).FirstOrDefault();
		}
	}

	public class VersionEntry
	{
		[XmlAttribute]
		public string Type { get; set; }

		[XmlText]
		public string Value { get; set; }

		public System.Version GetVersion()
		{
			return new System.Version(Value);
		}
	}
}
