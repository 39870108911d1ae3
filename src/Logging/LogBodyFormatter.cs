using System.Text.Json;
using System.Text.Json.Nodes;
using System.Xml;
using System.Xml.Linq;

namespace KsefAPI.Logging;

public static class LogBodyFormatter
{
    private static readonly JsonSerializerOptions IndentedJson = new() { WriteIndented = true };

    /// <summary>
    /// Indents an XML or JSON body for the log; any other text is returned as it is.
    /// </summary>
    public static string Format(string body)
    {
        var trimmed = body.TrimStart();

        try
        {
            if (trimmed.StartsWith('<'))
                return XDocument.Parse(body).ToString();

            if (trimmed.StartsWith('{') || trimmed.StartsWith('['))
                return JsonNode.Parse(body)?.ToJsonString(IndentedJson) ?? body;
        }
        catch (Exception ex) when (ex is XmlException or JsonException)
        {
        }

        return body;
    }
}
