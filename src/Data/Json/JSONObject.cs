/*
 * Holds one JSON value as a tree and converts it to and from text. Parsing passes a single
 * position index through ParseValue, which skips whitespace and dispatches on the first character
 * to ParseContainer, ParseString, the three literals or a number; containers recurse back into
 * ParseValue. Objects keep keys and values in two parallel lists, so field order and duplicate
 * keys are kept. ToString walks the same tree through Write and WriteString. Bools store 1 or 0 in
 * F.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace Launcher.Data.Json
{
	/// <summary>
	/// A JSON value: objects keep their fields in order, numbers are floats.
	/// </summary>
	public class JSONObject
	{
		public enum Type
		{
			Null,
			String,
			Number,
			Bool,
			Object,
			Array
		}

		private readonly Type type;
		/// <summary>
		/// Filled only for objects: keys[i] names list[i], and both the indexer and Write depend on
		/// that pairing.
		/// </summary>
		private readonly List<string> keys = new List<string>();
		private readonly List<JSONObject> list = new List<JSONObject>();

		public JSONObject(Type type)
		{
			this.type = type;
		}

		public string String { get; private set; }

		public float F { get; private set; }

		/// <summary>
		/// An array's items, or an object's field values.
		/// </summary>
		public List<JSONObject> List => list;

		public JSONObject this[string key]
		{
			get
			{
				int index = keys.IndexOf(key);
				// A duplicate key yields its first value; an array has no keys, so any lookup on
				// it gives null.
				return index < 0 ? null : list[index];
			}
		}

		public bool HasFields(params string[] names)
		{
			// True when no names are given; the match is case-sensitive, since List.Contains uses
			// the default string comparison.
			return names.All(keys.Contains);
		}

		public void AddField(string name, string value)
		{
			// A null string is stored as a Null value, so it is written as null.
			AddField(name, value == null ? new JSONObject(Type.Null) : new JSONObject(Type.String) { String = value });
		}

		public void AddField(string name, float value)
		{
			AddField(name, new JSONObject(Type.Number) { F = value });
		}

		public void AddField(string name, JSONObject value)
		{
			keys.Add(name);
			list.Add(value);
		}

		public void Add(JSONObject item)
		{
			list.Add(item);
		}

		/// <summary>
		/// Throws FormatException when the text is not JSON.
		/// </summary>
		public static JSONObject Parse(string text)
		{
			int position = 0;
			// Only whitespace may follow the value: in "1 2" the number ends at 1, whitespace
			// moves the position to 2, and the check throws at 2.
			JSONObject value = ParseValue(text, ref position);
			SkipWhiteSpace(text, ref position);

			if(position != text.Length)
				throw new FormatException("Unexpected text after JSON value at " + position);

			return value;
		}

		public override string ToString()
		{
			StringBuilder builder = new StringBuilder();
			Write(builder);
			return builder.ToString();
		}

		private void Write(StringBuilder builder)
		{
			switch(type)
			{
				case Type.String:
					WriteString(builder, String);
					break;
				case Type.Number:
					// Invariant culture keeps '.' as the decimal point whatever the machine's
					// locale.
					builder.Append(F.ToString(CultureInfo.InvariantCulture));
					break;
				case Type.Bool:
					builder.Append(F != 0 ? "true" : "false");
					break;
				case Type.Object:
				case Type.Array:
					builder.Append(type == Type.Object ? '{' : '[');
					for(int i = 0; i < list.Count; i++)
					{
						if(i > 0)
							builder.Append(',');
						if(type == Type.Object)
						{
							WriteString(builder, keys[i]);
							builder.Append(':');
						}
						list[i].Write(builder);
					}
					builder.Append(type == Type.Object ? '}' : ']');
					break;
				default:
					builder.Append("null");
					break;
			}
		}

		private static void WriteString(StringBuilder builder, string value)
		{
			builder.Append('"');
			foreach(char c in value)
			{
				switch(c)
				{
					case '"': builder.Append("\\\""); break;
					case '\\': builder.Append("\\\\"); break;
					case '\n': builder.Append("\\n"); break;
					case '\r': builder.Append("\\r"); break;
					case '\t': builder.Append("\\t"); break;
					default:
						if(c < ' ')
							builder.Append("\\u").Append(((int)c).ToString("x4"));
						else
							builder.Append(c);
						break;
				}
			}
			builder.Append('"');
		}

		private static JSONObject ParseValue(string text, ref int position)
		{
			SkipWhiteSpace(text, ref position);

			if(position >= text.Length)
				throw new FormatException("Unexpected end of JSON");

			char c = text[position];

			if(c == '{' || c == '[')
				return ParseContainer(text, ref position);
			if(c == '"')
				return new JSONObject(Type.String) { String = ParseString(text, ref position) };
			// Literals are tried after containers and strings; when none of the three matches, the
			// text falls through to the number scan.
			if(TryParseLiteral(text, ref position, "null"))
				return new JSONObject(Type.Null);
			if(TryParseLiteral(text, ref position, "true"))
				return new JSONObject(Type.Bool) { F = 1 };
			if(TryParseLiteral(text, ref position, "false"))
				return new JSONObject(Type.Bool);

			int start = position;
			// The scan only collects number-like characters and leaves checking to float.TryParse:
			// "1e5" gives 100000, while "--1", or a token such as "x" that scans as an empty
			// string, throws.
			while(position < text.Length && "+-.0123456789eE".IndexOf(text[position]) >= 0)
				position++;

			if(!float.TryParse(text.Substring(start, position - start), NumberStyles.Float, CultureInfo.InvariantCulture, out float number))
				throw new FormatException("Invalid JSON value at " + start);

			return new JSONObject(Type.Number) { F = number };
		}

		private static JSONObject ParseContainer(string text, ref int position)
		{
			bool isObject = text[position] == '{';
			char end = isObject ? '}' : ']';
			JSONObject container = new JSONObject(isObject ? Type.Object : Type.Array);
			position++;
			SkipWhiteSpace(text, ref position);

			// Handles "{}" and "[]"; without this check the loop below would demand a key or a
			// value.
			if(position < text.Length && text[position] == end)
			{
				position++;
				return container;
			}

			while(true)
			{
				if(isObject)
				{
					// Keys must be quoted strings; ParseString throws on anything else.
					SkipWhiteSpace(text, ref position);
					string key = ParseString(text, ref position);
					Expect(text, ref position, ':');
					container.AddField(key, ParseValue(text, ref position));
				}
				else
					container.Add(ParseValue(text, ref position));

				// A comma continues the loop, and anything else must be the closing bracket;
				// "[1,]" fails because the value after the comma is "]", which the number scan
				// rejects.
				SkipWhiteSpace(text, ref position);
				if(position < text.Length && text[position] == ',')
				{
					position++;
					continue;
				}

				Expect(text, ref position, end);
				return container;
			}
		}

		private static string ParseString(string text, ref int position)
		{
			Expect(text, ref position, '"');
			StringBuilder builder = new StringBuilder();

			while(position < text.Length && text[position] != '"')
			{
				char c = text[position++];
				if(c != '\\')
				{
					builder.Append(c);
					continue;
				}

				// A backslash at the very end stops the loop, so the closing Expect throws.
				if(position >= text.Length)
					break;

				char escaped = text[position++];
				switch(escaped)
				{
					case 'n': builder.Append('\n'); break;
					case 'r': builder.Append('\r'); break;
					case 't': builder.Append('\t'); break;
					case 'b': builder.Append('\b'); break;
					case 'f': builder.Append('\f'); break;
					case 'u':
						builder.Append((char)Convert.ToInt32(text.Substring(position, 4), 16));
						position += 4;
						break;
					// Any other escaped char stands for itself, which covers \", \\ and \/.
					default: builder.Append(escaped); break;
				}
			}

			Expect(text, ref position, '"');
			return builder.ToString();
		}

		private static bool TryParseLiteral(string text, ref int position, string literal)
		{
			// CompareOrdinal stops at the end of the text, so a truncated "tru" compares as
			// shorter and fails rather than reading past the end.
			if(string.CompareOrdinal(text, position, literal, 0, literal.Length) != 0)
				return false;

			position += literal.Length;
			return true;
		}

		private static void Expect(string text, ref int position, char expected)
		{
			if(position >= text.Length || text[position] != expected)
				throw new FormatException("Expected '" + expected + "' at " + position);

			position++;
		}

		private static void SkipWhiteSpace(string text, ref int position)
		{
			while(position < text.Length && char.IsWhiteSpace(text[position]))
				position++;
		}
	}
}
