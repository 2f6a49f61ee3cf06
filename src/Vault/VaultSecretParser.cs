/*
 * Turns Vault secret data into flat configuration keys joined by colons. The service layer uses
 * ReadConfigField, which parses one JSON text field. The infrastructure layer uses
 * ReadSecretFields, which flattens every field of the secret. Both write into case-insensitive
 * dictionaries through FlattenDictionary, where a later key overwrites an earlier one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace telmeRex.ServicePlatform.Vault;

internal static class VaultSecretParser
{
    /// <summary>
    /// Parses a JSON 'config' field from Vault secret and flattens it into a dictionary.
    /// Example: { "key": { "subkey": 123 } } becomes { "key:subkey": "123" }
    /// </summary>
    /// <param name="secretData">Vault secret data containing 'config' field</param>
    /// <returns>Flattened dictionary with configuration keys</returns>
    public static Dictionary<string, string> ReadConfigField(IDictionary<string, object> secretData)
    {
        // Get the 'config' field from secret data
        if (!secretData.TryGetValue(Constants.CONFIG_FIELD_NAME, out var configValue) || configValue == null)
            throw new Exception($"Key '{Constants.CONFIG_FIELD_NAME}' not found in Vault secret");

        // Convert to string and parse JSON
        var jsonString = configValue.ToString();
        // If the value is a JsonElement, ToString gives the content of a JSON string and the raw
        // text of a JSON object, so either form parses below.
        if (string.IsNullOrWhiteSpace(jsonString))
            throw new Exception($"Key '{Constants.CONFIG_FIELD_NAME}' is empty in Vault secret");

        // The top level must be a JSON object: an array or scalar makes Deserialize throw, and the
        // literal null yields null and the exception.
        var jsonDocument = JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(jsonString)
            ?? throw new Exception($"Deserialized JSON is null");

        // Keys that differ only in case collide here, and the last one written wins.
        var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        FlattenDictionary(jsonDocument, result);

        return result;
    }

    public static Dictionary<string, string> ReadSecretFields(IDictionary<string, object> secretData)
    {
        var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var kvp in secretData)
        {
            // The field name becomes the prefix, so field "db" holding {"host":"x"} gives
            // "db:host" = "x", and a plain JSON string keeps the field name as its key.
            if (kvp.Value is JsonElement jsonElement)
            {
                FlattenDictionary(new Dictionary<string, JsonElement>() { [kvp.Key] = jsonElement }, result);
            }
            else
            {
                // Values that are not JsonElement are stored by ToString, and null becomes an
                // empty string.
                result[kvp.Key] = kvp.Value?.ToString() ?? string.Empty;
            }
        }

        return result;
    }

    /// <summary>
    /// Recursively flattens a nested dictionary into a flat dictionary with colon-separated keys
    /// </summary>
    private static void FlattenDictionary(Dictionary<string, JsonElement> source, Dictionary<string, string> target, string? prefix = null)
    {
        foreach (var kvp in source)
        {
            // At the top level the key is used unchanged; below it, parent and child are joined,
            // as in "key:subkey".
            var key = string.IsNullOrEmpty(prefix) ? kvp.Key : $"{prefix}:{kvp.Key}";
            var element = kvp.Value;
            switch (element.ValueKind)
            {
                case JsonValueKind.Object:
                    var childDict = JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(element.GetRawText());
                    if (childDict != null)
                    {
                        FlattenDictionary(childDict, target, key);
                    }
                    break;
                case JsonValueKind.Array:
                    // An array is stored twice: as raw JSON under its own key and element by
                    // element under indexes, so "hosts": ["a","b"] gives hosts = ["a","b"],
                    // hosts:0 = a and hosts:1 = b.
                    target[key] = element.GetRawText(); // копируем массив как есть
                    FlattenDictionary(
                        (JsonSerializer.Deserialize<List<JsonElement>>(element.GetRawText()) ?? []).Select((element, index) => (element, index))
                        .ToDictionary(x => x.index.ToString(), x => x.element),
                        target,
                        key);
                    break;
                case JsonValueKind.String:
                    target[key] = element.GetString() ?? string.Empty;
                    break;
                case JsonValueKind.Number:
                case JsonValueKind.True:
                case JsonValueKind.False:
                    // Numbers keep their raw JSON text, so 1.50 stays "1.50", while booleans
                    // become "True" or "False".
                    target[key] = element.ToString()!;
                    break;
                case JsonValueKind.Null:
                default:
                    // Null and any other value kind are stored as an empty string, so the key
                    // still exists.
                    target[key] = string.Empty;
                    break;
            }
        }
    }
}
