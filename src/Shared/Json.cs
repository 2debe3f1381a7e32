using System.Text.Json;
using System.Text.Json.Serialization;

namespace CustomBuildings.Shared;

/// <summary>
/// Shared options instance; mutating it after first use would throw in System.Text.Json.
/// </summary>
public static class Json
{
    /// <summary>
    /// One set of serializer options for every file the mod's tools share (catalog.json,
    /// building.json, model info, exterior): enums round-trip by NAME, indented output,
    /// case-insensitive reading, comments and trailing commas allowed.
    /// </summary>
    public static readonly JsonSerializerOptions Options = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        ReadCommentHandling = JsonCommentHandling.Skip,
        AllowTrailingCommas = true,
        Converters = { new JsonStringEnumConverter() },
    };
}
