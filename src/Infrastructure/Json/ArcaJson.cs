using System;
using System.Globalization;
using System.Text.Json;

namespace Renrelia.Hostpanel.Plugins.Arca.Infrastructure.Json;

/// <summary>Field-by-field reading of Arca's wire values, which may arrive as JSON strings or numbers.</summary>
/// <remarks>
/// Every field is read through <see cref="GetString"/>/<see cref="GetInt"/>/<see cref="GetLong"/>,
/// which accept and parse either form, so a present value does not fall back to null because of
/// the kind it was sent as.
/// </remarks>
internal static class ArcaJson
{
    /// <summary>
    /// Reads a named field as exact text. An empty or blank string and a JSON null both read as null,
    /// so no caller has to tell "absent" from "present but empty".
    /// </summary>
    /// <remarks>
    /// A number reads back as its raw text, so a field the bank emits as a JSON number is read
    /// through here too.
    /// </remarks>
    public static string? GetString(JsonElement root, string name)
    {
        // A non-object root, including the default element from GetObject, and an absent name both
        // read as null.
        if (root.ValueKind != JsonValueKind.Object || !root.TryGetProperty(name, out var value)) return null;

        // Booleans, arrays, objects and JSON null all read as null.
        var text = value.ValueKind switch
        {
            JsonValueKind.String => value.GetString(),
            JsonValueKind.Number => value.GetRawText(),
            _ => null,
        };

        return string.IsNullOrWhiteSpace(text) ? null : text;
    }

    /// <summary>
    /// Text with a fraction or exponent, such as "12.0", fails the integer parse and reads as null,
    /// as does a value past int range like 3000000000, which GetLong accepts.
    /// </summary>
    public static int? GetInt(JsonElement root, string name) =>
        int.TryParse(GetString(root, name), NumberStyles.Integer, CultureInfo.InvariantCulture, out var number) ? number : null;

    public static long? GetLong(JsonElement root, string name) =>
        long.TryParse(GetString(root, name), NumberStyles.Integer, CultureInfo.InvariantCulture, out var number) ? number : null;

    /// <summary>Reads a nested object, or returns the default (non-object) element when absent.</summary>
    /// <remarks>
    /// Returns <c>default</c> — the element with <c>ValueKind == JsonValueKind.Undefined</c> — when
    /// the name is absent or not an object rather than an exception; the readers above return null
    /// for anything other than <see cref="JsonValueKind.Object"/>, so callers need no check of their own.
    /// </remarks>
    public static JsonElement GetObject(JsonElement root, string name) =>
        root.ValueKind == JsonValueKind.Object && root.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.Object
            ? value
            : default;
}
