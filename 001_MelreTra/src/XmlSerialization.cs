/*
 * Turns a value into a JSON node tree through JsonSerialization, then maps each node to an element
 * named for its kind (object, array, string, number, boolean, null) under one versioned
 * serialization root. Object members carry their key in a name attribute, and array items carry
 * none. Reading parses the XML with DTDs prohibited and no resolver, and checks the root's shape.
 * ReadNode then rebuilds the node tree, rejecting unknown elements, stray attributes, text inside
 * containers, missing or duplicate member names and malformed scalars, before
 * JsonSerialization.FromNode maps the tree to the requested type.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Xml;
using System.Xml.Linq;

namespace MelreTra;

/// <summary>Converts supported serialization objects to and from versioned XML documents.</summary>
public static class XmlSerialization
{
    /// <summary>Serializes an object to a compact, versioned XML document.</summary>
    public static string Serialize<T>(T value)
    {
        return Serialize(value, typeof(T));
    }

    /// <summary>Serializes an object to a compact, versioned XML document.</summary>
    public static string Serialize(object? value, Type type)
    {
        ArgumentNullException.ThrowIfNull(type);

        var document = new XElement(
            "serialization",
            new XAttribute("version", 1),
            WriteNode(JsonSerialization.ToNode(value, type), null));
        // Output has no indentation, so {"a":1} becomes <serialization version="1"><object><number
        // name="a">1</number></object></serialization>.
        return document.ToString(SaveOptions.DisableFormatting);
    }

    /// <summary>Deserializes an object from its versioned XML document.</summary>
    public static T? Deserialize<T>(string xml)
    {
        return (T?)Deserialize(xml, typeof(T));
    }

    /// <summary>Deserializes an object from its versioned XML document.</summary>
    public static object? Deserialize(string xml, Type type)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(xml);
        ArgumentNullException.ThrowIfNull(type);

        // A DOCTYPE makes the reader throw instead of being processed, the null resolver blocks
        // external entities, and input is capped at 64 * 1024 * 1024 = 67,108,864 characters.
        using var reader = XmlReader.Create(
            new StringReader(xml),
            new XmlReaderSettings
            {
                DtdProcessing = DtdProcessing.Prohibit,
                XmlResolver = null,
                MaxCharactersInDocument = 64L * 1024 * 1024,
            });
        var document = XDocument.Load(reader);
        var root = document.Root;
        // The root must be named serialization with no namespace, carry only version="1", hold
        // exactly one child element, and have nothing but whitespace text; a missing root also
        // fails the first test.
        if (root?.Name != "serialization"
            || (string?)root.Attribute("version") != "1"
            || root.Attributes().Count() != 1
            || root.Elements().Count() != 1
            || root.Nodes().OfType<XText>().Any(node => !string.IsNullOrWhiteSpace(node.Value)))
        {
            throw new InvalidDataException("Invalid serialization XML document.");
        }
        return JsonSerialization.FromNode(ReadNode(root.Elements().Single()), type);
    }

    private static XElement WriteNode(JsonNode? node, string? name)
    {
        // A null node becomes an empty null element, and every other non-container goes through
        // WriteScalar.
        var element = node switch
        {
            JsonObject => new XElement("object"),
            JsonArray => new XElement("array"),
            null => new XElement("null"),
            _ => WriteScalar(node),
        };
        // Only object members get a name; ReadNode rejects any array item that has one.
        if (name is not null)
        {
            element.SetAttributeValue("name", name);
        }
        if (node is JsonObject obj)
        {
            foreach (var item in obj)
            {
                element.Add(WriteNode(item.Value, item.Key));
            }
        }
        else if (node is JsonArray array)
        {
            foreach (var item in array)
            {
                element.Add(WriteNode(item, null));
            }
        }
        return element;
    }

    private static XElement WriteScalar(JsonNode node)
    {
        // Round-tripping through JSON text exposes the value's kind whatever CLR type the
        // JsonValue wraps, and numbers keep their raw text instead of passing through a numeric
        // conversion.
        using var document = JsonDocument.Parse(node.ToJsonString());
        var value = document.RootElement;
        // A JsonValue holding JSON null reaches the default arm and throws.
        return value.ValueKind switch
        {
            JsonValueKind.String => new XElement("string", value.GetString()),
            JsonValueKind.Number => new XElement("number", value.GetRawText()),
            JsonValueKind.True => new XElement("boolean", "true"),
            JsonValueKind.False => new XElement("boolean", "false"),
            _ => throw new InvalidDataException("Unsupported JSON scalar in XML document."),
        };
    }

    private static JsonNode? ReadNode(XElement element)
    {
        if (!string.IsNullOrEmpty(element.Name.NamespaceName))
        {
            throw new InvalidDataException("Namespaced XML nodes are not supported.");
        }
        // Comparing whole XNames also rejects a name attribute that sits in a namespace.
        if (element.Attributes().Any(attribute => attribute.Name != "name"))
        {
            throw new InvalidDataException("Unexpected XML content or attributes.");
        }
        switch (element.Name.LocalName)
        {
            case "object":
            {
                // Whitespace between child elements is allowed; any other text is rejected.
                if (element.Nodes().OfType<XText>().Any(node => !string.IsNullOrWhiteSpace(node.Value)))
                {
                    throw new InvalidDataException("An XML object cannot contain scalar text.");
                }
                var value = new JsonObject();
                foreach (var child in element.Elements())
                {
                    var name = (string?)child.Attribute("name");
                    // A child without a name, with an empty one or with a name already added
                    // throws, so duplicate keys cannot silently overwrite each other.
                    if (string.IsNullOrEmpty(name) || value.ContainsKey(name))
                    {
                        throw new InvalidDataException("An XML object member has no unique name.");
                    }
                    value.Add(name, ReadNode(child));
                }
                return value;
            }
            case "array":
            {
                if (element.Nodes().OfType<XText>().Any(node => !string.IsNullOrWhiteSpace(node.Value)))
                {
                    throw new InvalidDataException("An XML array cannot contain scalar text.");
                }
                var value = new JsonArray();
                foreach (var child in element.Elements())
                {
                    if (child.Attribute("name") is not null)
                    {
                        throw new InvalidDataException("An XML array item cannot have a member name.");
                    }
                    value.Add(ReadNode(child));
                }
                return value;
            }
            // Every scalar case breaks to the final throw when it has child elements.
            case "string":
                if (element.HasElements)
                {
                    break;
                }
                // Element.Value joins all text content, so <string/> yields an empty string.
                return JsonValue.Create(element.Value);
            case "number":
            {
                if (element.HasElements)
                {
                    break;
                }
                // Text that parses to a non-number is rejected, for example "null" or a quoted
                // "12", while empty text makes JsonNode.Parse throw a JsonException.
                var value = JsonNode.Parse(element.Value);
                return value is JsonValue && value.GetValueKind() == JsonValueKind.Number
                    ? value
                    : throw new InvalidDataException("Invalid XML number.");
            }
            case "boolean":
                if (element.HasElements)
                {
                    break;
                }
                // Matching is exact and case-sensitive, so " true" or "True" is rejected.
                return element.Value switch
                {
                    "true" => JsonValue.Create(true),
                    "false" => JsonValue.Create(false),
                    _ => throw new InvalidDataException("Invalid XML boolean."),
                };
            case "null":
                // Only <null/> or <null></null> is accepted.
                if (element.HasElements || element.Value.Length > 0)
                {
                    throw new InvalidDataException("An XML null cannot contain data.");
                }
                return null;
            default:
                throw new InvalidDataException("Unknown serialization XML node.");
        }
        // Reached only through the scalar cases' break when child elements are present.
        throw new InvalidDataException("An XML scalar cannot contain child nodes.");
    }
}
