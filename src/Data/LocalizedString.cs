/*
 * Holds one text in several languages as XML-serializable elements keyed by the lowercased
 * SystemLanguage name, such as "german", and looks a value up with a fallback to English and then
 * to the first element.
 */
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;
using UnityEngine;

namespace Launcher.Data
{
	public class LocalizedString
	{
		public LocalizedString()
		{
			Elements = new List<LocalizedStringElement>();
		}

		[XmlArray]
		[XmlArrayItem(ElementName = "Element")]
		public List<LocalizedStringElement> Elements { get; set; }

		/// <summary>
		/// Order does not matter: the counts must match and each element of first needs a
		/// case-insensitive match somewhere in second.
		/// </summary>
		public static bool Equals(LocalizedString first, LocalizedString second)
		{
			if(ReferenceEquals(first, second))
				return true;

			if(first == null || second == null || first.Elements.Count != second.Elements.Count)
				return false;

			foreach(LocalizedStringElement element in first.Elements)
			{
				LocalizedStringElement matching = second.Elements.FirstOrDefault(e => LocalizedStringElement.Equals(e, element));

				if(matching == null)
					return false;
			}

			return true;
		}

		public LocalizedStringElement GetElement(SystemLanguage language)
		{
			if(Elements.Count == 0)
				return null;

			LocalizedStringElement element = Elements.FirstOrDefault(e => e.Language == language.ToString().ToLower());

			if(element == null)
			{
				element = Elements.FirstOrDefault(e => e.Language == SystemLanguage.English.ToString().ToLower());

				if(element == null)
					return Elements[0];
			}

			return element;
		}

		public string GetValue(SystemLanguage language)
		{
			LocalizedStringElement element = GetElement(language);
			return element != null ? element.Value : null;
		}

		/// <summary>
		/// Because GetElement falls back, a missing language overwrites the English or first
		/// element: with only english "Play", SetValue(German, "Spielen") changes that element. A
		/// new element is added only to an empty list, and only for a non-empty value.
		/// </summary>
		public void SetValue(SystemLanguage language, string value)
		{
			LocalizedStringElement element = GetElement(language);

			if(element != null)
			{
				if(element.Value == value)
					return;

				element.Value = value;
			}
			else if(!string.IsNullOrEmpty(value))
				Elements.Add(new LocalizedStringElement(language.ToString().ToLower(), value));
		}
	}
}
