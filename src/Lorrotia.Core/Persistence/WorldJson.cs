using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using Lorrotia.Core.World;

namespace Lorrotia.Core.Persistence;

/// <summary>
/// The one JSON form for saves, pack files and model replies: camelCase names, enums as strings,
/// a world change picked by its "op" wherever it stands, comments and trailing commas allowed.
/// </summary>
public static class WorldJson
{
    /// <summary>
    /// Out-of-order metadata lets "op" appear after other fields in a change. Case-insensitive
    /// names and enums as strings accept loosely written replies. Read-only getters are left out of
    /// saves.
    /// </summary>
    public static readonly JsonSerializerOptions Options = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        Converters = { new JsonStringEnumConverter() },
        AllowOutOfOrderMetadataProperties = true,
        ReadCommentHandling = JsonCommentHandling.Skip,
        AllowTrailingCommas = true,
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
        IgnoreReadOnlyProperties = true,
        WriteIndented = true,
    };

    /// <summary>Reads a world; a malformed or empty file throws rather than giving a partial world.</summary>
    public static WorldState Load(string path) =>
        JsonSerializer.Deserialize<WorldState>(File.ReadAllText(path), Options)
        ?? throw new JsonException($"{path} holds no world.");

    /// <summary>Writes a world atomically: a temp file beside it, then moved over the old one.</summary>
    public static void Save(WorldState world, string path)
    {
        var full = Path.GetFullPath(path);
        Directory.CreateDirectory(Path.GetDirectoryName(full)!);
        // The temp file is written beside the target. If writing fails, the old save is left
        // untouched and Move then replaces it in one step.
        var temp = full + ".tmp";
        File.WriteAllText(temp, JsonSerializer.Serialize(world, Options));
        File.Move(temp, full, overwrite: true);
    }
}
