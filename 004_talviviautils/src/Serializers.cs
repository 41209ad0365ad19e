/*
 * Turns objects into indented XML or binary bytes and back. Every XML path builds its
 * XmlSerializer through a per-type cache guarded by a lock. Readers and writers are created with
 * character checking turned off, and the writer turns newlines into entities. Saving to a file
 * writes a .tmp file first and then moves it over the target.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.IO;
using System.Xml.Serialization;
using System.Xml.Xsl;
using System.Runtime.Serialization.Formatters;
using System.Runtime.Serialization.Formatters.Binary;

namespace talvivia.utils
{
    /// <summary>
    /// Provides xml serialization/deserialization support
    /// </summary>
    public static class Serializers
    {
        /// <summary>
        /// Shared across threads and guarded by a lock on itself. Entries are never removed, so
        /// each type keeps one serializer for the process lifetime.
        /// </summary>
        private static readonly Dictionary<Type, XmlSerializer> m_serializers = new Dictionary<Type, XmlSerializer>();

        /// <summary>
        /// Builds an XmlReader for deserialization purpuses.
        /// </summary>
        /// <param name="text"></param>
        /// <returns></returns>
        private static XmlReader CreateXmlReader(string text)
        {
            StringReader sr = new StringReader(text);
            XmlReaderSettings settings = new XmlReaderSettings();
            // With character checking off, characters outside the XML character range are read
            // without throwing.
            settings.CheckCharacters = false;
            XmlReader reader = XmlReader.Create(sr, settings);

            return reader;
        }

        /// <summary>
        /// Builds an XmlWriter for serialization purposes
        /// </summary>
        /// <param name="writer"></param>
        private static XmlWriter CreateXmlWriter(TextWriter writer)
        {
            XmlWriterSettings settings = new XmlWriterSettings();
            // Entitize writes line breaks as character references, so text values keep their exact
            // newlines when read back.
            settings.NewLineHandling = NewLineHandling.Entitize;
            settings.CheckCharacters = false;
            settings.Indent = true;

            XmlWriter outWriter = XmlWriter.Create(writer, settings);

            return outWriter;
        }

        /// <summary>
        /// Saves an instance of serializers in a cache to increase
        /// performance.
        /// </summary>
        /// <param name="t"></param>
        /// <returns></returns>
        private static XmlSerializer GetXmlSerializer(Type t)
        {
            XmlSerializer res;

            lock (m_serializers)
            {
                // Building an XmlSerializer is costly, so it happens only on the first request for
                // a type; later calls return the cached instance.
                if (!m_serializers.TryGetValue(t, out res))
                {
                    res = new XmlSerializer(t);
                    m_serializers[t] = res;
                }
            }

            return res;
        }

        #region Xml

        #region Serialization

        /// <summary>
        /// A null item gives an empty string. Because the output is a StringWriter, the XML
        /// declaration names utf-16 as the encoding.
        /// </summary>
        public static string XmlSerialize(object pItem)
        {
            if (pItem != null)
            {
                XmlSerializer serializer = GetXmlSerializer(pItem.GetType());

                StringWriter output = new StringWriter();
                XmlWriter writer = CreateXmlWriter(output);
                serializer.Serialize(writer, pItem);
                writer.Flush();

                return output.ToString();
            }

            return String.Empty;
        }

        public static void XmlSerializeToFile(object item, string path)
        {
            if (string.IsNullOrEmpty(path))
            {
                throw new ArgumentException("Can't be null or empty", "path");
            }

            // A bare file name such as data.xml has no directory part and is rejected here. A
            // missing directory is created.
            string dir = Path.GetDirectoryName(path);

            if (string.IsNullOrEmpty(dir))
            {
                throw new ArgumentException("Should be a path to a file", "path");
            }
            if (!Directory.Exists(dir))
            {
                Directory.CreateDirectory(dir);
            }

            // The item is written to a file beside the old one, which it replaces only once the
            // serialization has succeeded.
            XmlSerializer serializer = GetXmlSerializer(item.GetType());
            // File.CreateText overwrites any earlier temp file. The item must not be null, because
            // its runtime type selects the serializer.
            string temp = path + ".tmp";

            using (TextWriter output = File.CreateText(temp))
            {
                XmlWriter writer = CreateXmlWriter(output);

                serializer.Serialize(writer, item);
                writer.Flush();
            }

            // The target is replaced only after the temp file is complete and closed. File.Delete
            // does nothing when the target does not exist yet.
            File.Delete(path);
            File.Move(temp, path);
        }

        #endregion

        #region Deserialization

        /// <summary>
        /// The string overloads wrap the text in a reader with character checking off and hand it
        /// to the reader overloads.
        /// </summary>
        public static T XmlDeserialize<T>(string text)
        {
            return XmlDeserialize<T>(CreateXmlReader(text));
        }

        public static object XmlDeserialize(Type type, string text)
        {
            return XmlDeserialize(type, CreateXmlReader(text));
        }

        public static T XmlDeserialize<T>(XmlReader reader)
        {
            XmlSerializer serializer = GetXmlSerializer(typeof(T));

            // Deserialize throws InvalidOperationException when the XML does not match the
            // serializer's type.
            return (T)serializer.Deserialize(reader);
        }

        public static object XmlDeserialize(Type type, XmlReader reader)
        {
            XmlSerializer serializer = GetXmlSerializer(type);

            return serializer.Deserialize(reader);
        }

        public static T XmlDeserializeFromFile<T>(string path)
        {
            return XmlDeserialize<T>(File.ReadAllText(path));
        }

        public static object XmlDeserializeFromFile(Type type, string path)
        {
            return XmlDeserialize(type, File.ReadAllText(path));
        }

        #endregion

        #endregion

        #region Binary

        public static byte[] BinarySerialize(object item)
        {
            using (MemoryStream ms = new MemoryStream())
            {
                BinaryFormatter bf = new BinaryFormatter();
                // The same TypeFormat flag is set in BinaryDeserialize, so both sides use the same
                // formatter configuration.
                bf.TypeFormat |= FormatterTypeStyle.XsdString;

                bf.Serialize(ms, item);

                return ms.ToArray();
            }
        }

        public static T BinaryDeserialize<T>(byte[] bytes)
        {
            using (var memoryStream = new MemoryStream(bytes))
            {
                BinaryFormatter bf = new BinaryFormatter();
                bf.TypeFormat |= FormatterTypeStyle.XsdString;

                // The cast throws InvalidCastException when the stored object is not a T.
                T res = (T)bf.Deserialize(memoryStream);

                return res;
            }
        }

        #endregion
    }
}
