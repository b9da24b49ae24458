/*
 * Flattens an XML document into path/value pairs and looks values up by path. Names are local
 * names joined by dots, so namespaces and attributes are dropped, and leaves with empty text are
 * skipped.
 */
using System.Xml.Linq;

namespace Telbeto.Utility.Xml;

public class XmlNodePath
{
    public string Name { get; set; } = string.Empty;

    public string Value { get; set; } = string.Empty;
}

public static class Xml2Dictionary
{
    /// <summary>
    /// XDocument.Parse throws XmlException on malformed text.
    /// </summary>
    public static List<XmlNodePath> Convert(string xml) => Convert(XDocument.Parse(xml));

    /// <summary>
    /// Metin taşıyan her element için kökten noktalı yolu ile bir XmlNodePath verir, ör. PayforResponse.ProcReturnCode
    /// </summary>
    public static List<XmlNodePath> Convert(XDocument document) =>
        document.Descendants()
            .Where(element => !element.HasElements && !string.IsNullOrEmpty(element.Value))
            .Select(element => new XmlNodePath
            {
                Name = string.Join(".", element.AncestorsAndSelf().Reverse().Select(node => node.Name.LocalName)),
                Value = element.Value
            })
            .ToList();

    public static bool TryGetXmlNodePathValue(this List<XmlNodePath> nodes, string path, out string value)
    {
        // When a path repeats, the first entry wins; a missing path gives an empty value and
        // false.
        var found = nodes.FirstOrDefault(node => node.Name == path);
        value = found?.Value ?? string.Empty;
        return found != null;
    }
}
