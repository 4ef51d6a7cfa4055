/*
 * Maps the version-lock XML onto a list of per-company locks, finds one by company name and parses
 * its version string on demand.
 */
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;

namespace Launcher.Data
{
	/// <summary>
	/// VersionLocks.xml: &lt;CompanyLocks&gt;&lt;CompanyLock Company="c1" Version="1.2.0"/&gt;...&lt;/CompanyLocks&gt;,
	/// the launcher version each company is held at.
	/// </summary>
	[XmlRoot(ElementName = "CompanyLocks")]
	public class CompanyLocks
	{
		[XmlElement(ElementName = "CompanyLock")]
		public List<CompanyLock> Locks { get; set; } = new List<CompanyLock>();

		public CompanyLock GetCompanyLock(string company)
		{
			// The match is exact and case-sensitive; a company with no lock gives null, and one
			// with several gives the first.
			return Locks.FirstOrDefault(l => l.Company == company);
		}
	}

	public class CompanyLock
	{
		[XmlAttribute]
		public string Company { get; set; }

		[XmlAttribute]
		public string Version { get; set; }

		public System.Version GetVersion()
		{
			// Throws for text that is not a version, such as "1.2.x", or when the attribute is
			// missing.
			return new System.Version(Version);
		}
	}
}
