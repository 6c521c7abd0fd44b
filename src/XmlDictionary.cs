/*
 * Makes a Dictionary serializable by XmlSerializer through IXmlSerializable, writing each pair as
 * an item element holding a key and a value element under a dictionary root. Keys and values go
 * through the serializer for their own type, so ReadXml and WriteXml must stay mirror images.
 */
using System.Collections.Generic;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;
using VALSAFEN.Client.Core.Helpers;

/// <summary>
/// Dictionary that can be written to and read from XML
/// </summary>
[XmlRoot("dictionary")]
public class XmlDictionary<TKey, TValue> : Dictionary<TKey, TValue>, IXmlSerializable
{
	private const string ItemElement = "item";
	private const string KeyElement = "key";
	private const string ValueElement = "value";

	public XmlDictionary()
	{
	}

	/// <summary>
	/// Returning null is the usual IXmlSerializable answer; no schema is used.
	/// </summary>
	public XmlSchema GetSchema()
	{
		return null;
	}

	public void ReadXml(XmlReader reader)
	{
		// A self-closing dictionary element has no end tag, so the reader steps past it and
		// returns before the loop could consume the parent's content.
		bool wasEmpty = reader.IsEmptyElement;
		reader.Read();
		if (wasEmpty)
			return;

		while (reader.NodeType != XmlNodeType.EndElement)
		{
			// Each key is wrapped by its type's serializer, so the int 5 becomes an int element
			// inside key; a duplicate key in the file makes Add throw.
			reader.ReadStartElement(ItemElement);

			reader.ReadStartElement(KeyElement);
			TKey key = (TKey)XmlSerializers.Get(typeof(TKey)).Deserialize(reader);
			reader.ReadEndElement();

			reader.ReadStartElement(ValueElement);
			TValue value = (TValue)XmlSerializers.Get(typeof(TValue)).Deserialize(reader);
			reader.ReadEndElement();

			Add(key, value);

			reader.ReadEndElement();
			// Skips whitespace so the loop test sees the next item or the closing tag.
			reader.MoveToContent();
		}
		reader.ReadEndElement();
	}

	public void WriteXml(XmlWriter writer)
	{
		foreach (TKey key in Keys)
		{
			writer.WriteStartElement(ItemElement);

			writer.WriteStartElement(KeyElement);
			XmlSerializers.Get(typeof(TKey)).Serialize(writer, key);
			writer.WriteEndElement();

			writer.WriteStartElement(ValueElement);
			TValue value = this[key];
			XmlSerializers.Get(typeof(TValue)).Serialize(writer, value);
			writer.WriteEndElement();

			writer.WriteEndElement();
		}
	}
}
