using System.Text.Json;
using System.Text.Json.Serialization;
using Lorrotia.Core.Persistence;

namespace Lorrotia.Brain.Session;

/// <summary>Build identity of a release directory, read from its <c>release.json</c>:
/// <see cref="Version"/> plus optional <see cref="BuiltAt"/>/<see cref="Revision"/> attribution.
/// A missing or unreadable file is no error at all.</summary>
public sealed record ReleaseInfo(string Version = "", string BuiltAt = "", string Revision = "")
{
    public const string FileName = "release.json";

    /// <summary>Read <c>release.json</c> from the parent directory of <paramref name="contentRoot"/>.
    /// Returns null when there is no such file, it cannot be read, or it carries no version —
    /// a normal "this is not a release build" answer, never an error.</summary>
    public static ReleaseInfo? LoadNear(string contentRoot)
    {
        // GetFullPath resolves relative paths first, so the parent is taken from an absolute path.
        // A filesystem root has no parent, which gives null.
        var root = Path.GetDirectoryName(Path.GetFullPath(contentRoot));
        if (root is null) return null;
        var file = Path.Combine(root, FileName);
        if (!File.Exists(file)) return null;
        try
        {
            // Fields absent from the JSON keep the record's "" defaults.
            var info = JsonSerializer.Deserialize<ReleaseInfo>(File.ReadAllText(file), WorldJson.Options);
            // A JSON literal null and an empty version both mean "not a release build".
            return !string.IsNullOrEmpty(info?.Version) ? info : null;
        }
        catch (Exception e) when (e is IOException or JsonException)
        {
            return null;
        }
    }

    /// <summary>One display string: the version, with the build date when there is one.</summary>
    public string Label => BuiltAt.Length > 0 ? $"{Version} ({BuiltAt})" : Version;
}
