/*
 * Three Dictionary subclasses read and write themselves through IXmlSerializable and differ only
 * in how an entry looks. The first writes the key and value as child elements, the enum version
 * puts the key in an attribute and the value in the content, and the converter version turns both
 * into attribute text. XmlSerializer writes the wrapper element around WriteXml and hands ReadXml
 * a reader positioned on it, so each ReadXml consumes the wrapper's start and end tags itself,
 * while WriteXml writes only the Item elements. The enum and converter versions also provide
 * GetDataHash, which folds every key and value through DataHashUtils.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;

namespace ArmadaData
{
    /// <summary>
    /// A Dictionary that XmlSerializer can read and write: each entry is an Item element holding a
    /// Key and a Value element, whose contents are written by XmlSerializer for TKey and TValue.
    /// </summary>
    public class SerializableDictionary<TKey, TValue> : Dictionary<TKey, TValue>, IXmlSerializable
    {
        /// <summary>
        /// Returns null, as IXmlSerializable expects; ReadXml and WriteXml alone set the format.
        /// </summary>
        public XmlSchema GetSchema()
        {
            return null;
        }

        public void ReadXml(XmlReader reader)
        {
            XmlSerializer keySerializer = new XmlSerializer(typeof(TKey));
            XmlSerializer valueSerializer = new XmlSerializer(typeof(TValue));

            // Checked before ReadStartElement, which moves the reader on. An empty wrapper such as
            // <Dict/> has no end tag, so the method must return without calling ReadEndElement.
            bool isEmpty = reader.IsEmptyElement;
            reader.ReadStartElement();
            if (isEmpty)
            {
                return;
            }
            reader.MoveToContent();
            // Reads Item elements until the wrapper's end tag; MoveToContent after each one skips
            // the whitespace between items.
            while (reader.NodeType == XmlNodeType.Element)
            {
                reader.ReadStartElement("Item");
                reader.ReadStartElement("Key");
                TKey key = (TKey)keySerializer.Deserialize(reader);
                reader.ReadEndElement();
                reader.ReadStartElement("Value");
                TValue value = (TValue)valueSerializer.Deserialize(reader);
                reader.ReadEndElement();
                reader.ReadEndElement();
                // Uses the indexer rather than Add, so a repeated key keeps its last value instead
                // of throwing.
                this[key] = value;
                reader.MoveToContent();
            }
            reader.ReadEndElement();
        }

        public void WriteXml(XmlWriter writer)
        {
            XmlSerializer keySerializer = new XmlSerializer(typeof(TKey));
            XmlSerializer valueSerializer = new XmlSerializer(typeof(TValue));

            // Entries are written in the dictionary's enumeration order.
            foreach (KeyValuePair<TKey, TValue> pair in this)
            {
                writer.WriteStartElement("Item");
                writer.WriteStartElement("Key");
                keySerializer.Serialize(writer, pair.Key);
                writer.WriteEndElement();
                writer.WriteStartElement("Value");
                valueSerializer.Serialize(writer, pair.Value);
                writer.WriteEndElement();
                writer.WriteEndElement();
            }
        }
    }

    /// <summary>
    /// A Dictionary keyed by an enum: each entry is an Item element whose Key attribute holds the
    /// enum member's name and whose content is the value written by XmlSerializer.
    /// </summary>
    public class SerializableDictionaryEnum<TEnum, TValue> : Dictionary<TEnum, TValue>, IXmlSerializable, IDataHash
        where TEnum : struct
    {
        public XmlSchema GetSchema()
        {
            return null;
        }

        public void ReadXml(XmlReader reader)
        {
            XmlSerializer valueSerializer = new XmlSerializer(typeof(TValue));

            bool isEmpty = reader.IsEmptyElement;
            reader.ReadStartElement();
            if (isEmpty)
            {
                return;
            }
            reader.MoveToContent();
            while (reader.NodeType == XmlNodeType.Element)
            {
                // Read before ReadStartElement because the Key attribute sits on the Item start
                // tag. Parsing ignores case, so "red" and "Red" give the same member; a missing
                // attribute gives null, and Enum.Parse throws.
                TEnum key = (TEnum)Enum.Parse(typeof(TEnum), reader.GetAttribute("Key"), true);
                reader.ReadStartElement("Item");
                // Skips whitespace up to the value's element, so the serializer starts on it.
                reader.MoveToContent();
                TValue value = (TValue)valueSerializer.Deserialize(reader);
                reader.ReadEndElement();
                this[key] = value;
                reader.MoveToContent();
            }
            reader.ReadEndElement();
        }

        public void WriteXml(XmlWriter writer)
        {
            XmlSerializer valueSerializer = new XmlSerializer(typeof(TValue));

            foreach (KeyValuePair<TEnum, TValue> pair in this)
            {
                writer.WriteStartElement("Item");
                // ToString writes the member name for a defined value; a value with no name is
                // written as its number, which Enum.Parse also accepts when reading.
                writer.WriteAttributeString("Key", pair.Key.ToString());
                valueSerializer.Serialize(writer, pair.Value);
                writer.WriteEndElement();
            }
        }

        public int GetDataHash()
        {
            // Starts from a fixed value, then for each key and then each value xors in its hash
            // and multiplies with wrap-around, so the result depends on the order of the entries.
            // Dictionary enumeration order follows the history of adds and removes, so equal
            // contents may hash differently. An empty dictionary gives the start value.
            int hash = unchecked((int)2166136261);
            foreach (KeyValuePair<TEnum, TValue> pair in this)
            {
                hash = unchecked((hash ^ DataHashUtils.GetDataHash(pair.Key)) * 16777619);
                hash = unchecked((hash ^ DataHashUtils.GetDataHash(pair.Value)) * 16777619);
            }
            return hash;
        }
    }

    /// <summary>
    /// A Dictionary whose keys and values are written as text through the given converters: each
    /// entry is an Item element with Key and Value attributes.
    /// </summary>
    public class SerializableDictionarySimple<TKey, TValue, TKeyConverter, TValueConverter> : Dictionary<TKey, TValue>, IXmlSerializable, IDataHash
        where TKeyConverter : SimpleDictionaryConverter<TKey>, new()
        where TValueConverter : SimpleDictionaryConverter<TValue>, new()
    {
        public XmlSchema GetSchema()
        {
            return null;
        }

        public void ReadXml(XmlReader reader)
        {
            TKeyConverter keyConverter = new TKeyConverter();
            TValueConverter valueConverter = new TValueConverter();

            bool isEmpty = reader.IsEmptyElement;
            reader.ReadStartElement();
            if (isEmpty)
            {
                return;
            }
            reader.MoveToContent();
            while (reader.NodeType == XmlNodeType.Element)
            {
                // Both come from attributes of the Item element; a missing attribute hands null to
                // the converter.
                TKey key = keyConverter.ConvertFromString(reader.GetAttribute("Key"));
                TValue value = valueConverter.ConvertFromString(reader.GetAttribute("Value"));
                this[key] = value;
                // Skip moves past the whole Item element, including any children, to its next
                // sibling.
                reader.Skip();
                reader.MoveToContent();
            }
            reader.ReadEndElement();
        }

        public void WriteXml(XmlWriter writer)
        {
            TKeyConverter keyConverter = new TKeyConverter();
            TValueConverter valueConverter = new TValueConverter();

            foreach (KeyValuePair<TKey, TValue> pair in this)
            {
                writer.WriteStartElement("Item");
                writer.WriteAttributeString("Key", keyConverter.ConvertToString(pair.Key));
                writer.WriteAttributeString("Value", valueConverter.ConvertToString(pair.Value));
                writer.WriteEndElement();
            }
        }

        /// <summary>
        /// The same fold as the enum version, with the same dependence on entry order.
        /// </summary>
        public int GetDataHash()
        {
            int hash = unchecked((int)2166136261);
            foreach (KeyValuePair<TKey, TValue> pair in this)
            {
                hash = unchecked((hash ^ DataHashUtils.GetDataHash(pair.Key)) * 16777619);
                hash = unchecked((hash ^ DataHashUtils.GetDataHash(pair.Value)) * 16777619);
            }
            return hash;
        }
    }
}
