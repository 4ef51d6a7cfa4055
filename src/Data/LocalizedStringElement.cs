/*
 * Pairs a language name with its text as XML elements, and compares two pairs on both fields
 * ignoring case under the current culture, so "English"/"Play" equals "english"/"play".
 */
using System;
using System.Xml.Serialization;
using UnityEngine;

namespace Launcher.Data
{
	public class LocalizedStringElement
	{
		/// <summary>
		/// Parameterless constructor for XmlSerializer.
		/// </summary>
		public LocalizedStringElement() { }

		public LocalizedStringElement(string language, string value)
		{
			Language = language;
			Value = value;
		}

		[XmlElement]
		public string Language { get; set; }

		[XmlElement]
		public string Value { get; set; }

		public static bool Equals(LocalizedStringElement first, LocalizedStringElement second)
		{
			if(ReferenceEquals(first, second))
				return true;

			if(first == null || second == null)
				return false;

			return string.Equals(first.Language, second.Language, StringComparison.CurrentCultureIgnoreCase) &&
				   string.Equals(first.Value, second.Value, StringComparison.CurrentCultureIgnoreCase);
		}
	}
}
