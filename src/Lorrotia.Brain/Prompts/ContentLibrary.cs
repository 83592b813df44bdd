using Lorrotia.Brain.Packs;
using Lorrotia.Core.Localization;

namespace Lorrotia.Brain.Prompts;

/// <summary>
/// The content splits in two: <b>core</b> — one copy for every
/// world — holds the prompts and the tone; <b>worlds</b> holds the packs,
/// what varies per story. A caller reading from here sees only the on-disk
/// layout.
/// </summary>
public sealed class ContentLibrary
{
    /// <summary>The pack a worldless request falls back to.</summary>
    public const string DefaultWorld = "thornwake";

    /// <summary>The content folder's full path.</summary>
    public string Root { get; }

    public string CoreDir => Path.Combine(Root, "core");
    public string WorldsDir => Path.Combine(Root, "worlds");

    /// <summary>The compendium under reference/ — what a reference prompt draws on.</summary>
    public ReferenceCompendium Reference { get; }

    public ContentLibrary(string root)
    {
        // The raw argument is checked before it is made absolute. Only core/prompts is required;
        // worlds/ and reference/ may be absent.
        if (!Directory.Exists(Path.Combine(root, "core", "prompts")))
            throw new DirectoryNotFoundException(
                $"'{root}' is not a content folder (no core/prompts/ inside).");
        Root = Path.GetFullPath(root);
        Reference = ReferenceCompendium.Load(Path.Combine(Root, "reference"));
    }

    /// <summary>Ids of the packs on disk: folders that carry a pack.json.</summary>
    public IReadOnlyList<string> PackIds() => Directory.Exists(WorldsDir)
        ? Directory.GetDirectories(WorldsDir)
            .Where(d => File.Exists(Path.Combine(d, WorldPack.ManifestFile)))
            .Select(Path.GetFileName)
            .OfType<string>()
            .Order()
            .ToList()
        : [];

    /// <summary>The pack behind an id, or Thornwake — what unclaimed requests get.</summary>
    public WorldPack Pack(string? id) => WorldPack.Load(this, string.IsNullOrWhiteSpace(id) ? DefaultWorld : id.Trim().ToLowerInvariant());

    /// <summary>
    /// Loads every pack eagerly, so one pack.json that fails to load throws for the whole list.
    /// Each id goes through Pack, which trims and lower-cases it.
    /// </summary>
    public IReadOnlyList<WorldPack> Packs() => PackIds().Select(Pack).ToList();

    /// <summary>
    /// One core prompt's source file: Core/zh/prompts/ when the language
    /// ships one, Core/prompts/ otherwise, null when neither exists.
    /// <paramref name="language"/> pins the language explicitly; null
    /// falls back to the process global for callers outside a session.
    /// </summary>
    public string? CorePromptPath(string name, GameLanguage? language = null)
    {
        // Only Chinese has a localized folder. A null language means Loc.Current.
        if ((language ?? Loc.Current) == GameLanguage.SimplifiedChinese)
        {
            var zh = Path.Combine(CoreDir, "zh", "prompts", name + ".md");
            if (File.Exists(zh)) return zh;
        }
        var en = Path.Combine(CoreDir, "prompts", name + ".md");
        return File.Exists(en) ? en : null;
    }

    /// <summary>
    /// The tone files for the given language: Core/zh/tone/ when Chinese and
    /// it has some markdown, Core/tone/ otherwise — a pipeline must never
    /// lose its voice to an untranslated folder.
    /// </summary>
    public IEnumerable<string> CoreToneFiles(GameLanguage? language = null)
    {
        if ((language ?? Loc.Current) == GameLanguage.SimplifiedChinese)
        {
            var zh = Path.Combine(CoreDir, "zh", "tone");
            // A core/zh/tone folder that exists but holds no markdown falls through to core/tone
            // rather than returning nothing.
            if (Directory.Exists(zh) && Directory.GetFiles(zh, "*.md").Order().ToArray() is { Length: > 0 } zhFiles)
                return zhFiles;
        }
        // With no tone folder at all the result is an empty sequence, not an error.
        return Directory.Exists(Path.Combine(CoreDir, "tone"))
            ? Directory.GetFiles(Path.Combine(CoreDir, "tone"), "*.md").Order()
            : [];
    }

    /// <summary>
    /// First match wins: $LORROTIA_CONTENT, then, walking up from
    /// <paramref name="start"/>, a `content` folder (dev runs) or a
    /// `Resources/content` one (the published standalone).
    /// </summary>
    public static ContentLibrary Find(string start)
    {
        var env = Environment.GetEnvironmentVariable("LORROTIA_CONTENT");
        // The variable is used only when it points at a folder with core/prompts. Otherwise the
        // upward search runs as if it were unset.
        if (env is { Length: > 0 } && Directory.Exists(Path.Combine(env, "core", "prompts")))
            return new ContentLibrary(env);
        // Walks up to the filesystem root. At each level content/ is tried before
        // Resources/content.
        for (var dir = new DirectoryInfo(Path.GetFullPath(start)); dir is not null; dir = dir.Parent)
        {
            var c = Path.Combine(dir.FullName, "content");
            if (Directory.Exists(Path.Combine(c, "core", "prompts"))) return new ContentLibrary(c);
            var r = Path.Combine(dir.FullName, "Resources", "content");
            if (Directory.Exists(Path.Combine(r, "core", "prompts"))) return new ContentLibrary(r);
        }
        throw new DirectoryNotFoundException($"No content/ folder found above '{start}'.");
    }
}
