/*
 * Round-trips objects through XmlSerializer as indented in-memory strings, building a new
 * serializer on each call.
 */
using System.IO;
using System.Xml;
using System.Xml.Serialization;

namespace Launcher.Utils
{
    public static class XmlConverter
    {
        /// <summary>
        /// Without an XML declaration, since the text is written to disk as UTF-8.
        /// </summary>
        public static string Serialize<T>(T value)
        {
            using var writer = new StringWriter();
            // The XmlWriter is disposed before writer.ToString(), so all of its output has been
            // flushed into the StringWriter.
            using (var xmlWriter = XmlWriter.Create(writer, new XmlWriterSettings { Indent = true, OmitXmlDeclaration = true }))
                new XmlSerializer(typeof(T)).Serialize(xmlWriter, value);
            return writer.ToString();
        }

        public static T Deserialize<T>(string xml)
        {
            using var reader = new StringReader(xml);
            // XmlSerializer throws InvalidOperationException when the XML does not match T.
            return (T) new XmlSerializer(typeof(T)).Deserialize(reader);
        }
    }
}
