/*
 * Turns the XML text of a property list into a flat, case-insensitive string map and reads values
 * out of it with an "N/A" fallback. ParseFlatDictionary walks the top-level dict's children in
 * order, pairing each key element with the element after it. Get and GetFirst then treat missing
 * or blank values as absent.
 */
using System;
using System.Collections.Generic;
using System.Xml.Linq;

namespace IosDeviceKit.Internal;

internal static class PlistParser
{
    internal static Dictionary<string, string> ParseFlatDictionary(string xml)
    {
        var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (string.IsNullOrWhiteSpace(xml))
        {
            return result;
        }

        // XDocument.Parse throws XmlException on malformed text, and this method does not catch
        // it.
        var root = XDocument.Parse(xml).Root;
        var dictionary = root?.Element("dict");
        if (dictionary == null)
        {
            return result;
        }

        string? currentKey = null;
        foreach (var child in dictionary.Elements())
        {
            var name = child.Name.LocalName;
            if (name == "key")
            {
                currentKey = child.Value;
                continue;
            }

            if (currentKey == null)
            {
                continue;
            }

            // Nested dict or array values are not stored, but their key is still consumed by the
            // reset below.
            if (name is "string" or "integer" or "real" or "date" or "data")
            {
                result[currentKey] = child.Value;
            }
            else if (name == "true")
            {
                result[currentKey] = "true";
            }
            else if (name == "false")
            {
                result[currentKey] = "false";
            }

            // Clearing the key means a value element with no key before it is skipped.
            currentKey = null;
        }

        return result;
    }

    internal static string Get(IDictionary<string, string> values, string key)
    {
        return values.TryGetValue(key, out var value) && !string.IsNullOrWhiteSpace(value) ? value : "N/A";
    }

    /// <summary>
    /// Keys are tried in order: with A = "" and B = "x", GetFirst(values, "A", "B") returns "x".
    /// </summary>
    internal static string GetFirst(IDictionary<string, string> values, params string[] keys)
    {
        foreach (var key in keys)
        {
            if (values.TryGetValue(key, out var value) && !string.IsNullOrWhiteSpace(value))
            {
                return value;
            }
        }

        return "N/A";
    }
}
