using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using Lorrotia.Brain.Prompts;
using Lorrotia.Core.Localization;
using Lorrotia.Core.Persistence;
using Lorrotia.Core.World;

namespace Lorrotia.Brain.Packs;

/// <summary>
/// One world pack: a folder under the content library's worlds directory with a pack.json
/// manifest, a starting world, optional prompts, tone files and art.
/// </summary>
public sealed class WorldPack
{
    public const string ManifestFile = "pack.json";
    public const string ManifestZhFile = "pack.zh.json";
    public const string WorldFile = "world.json";
    public const string WorldZhFile = "world.zh.json";

    public ContentLibrary Content { get; }
    public string Folder { get; }
    readonly PackManifest _manifestEn;
    readonly PackManifest? _manifestZh;
    /// <summary>Language-resolved manifest, re-read on each access so a language switch
    /// (and a pack.zh.json on disk) are honored.</summary>
    public PackManifest Manifest => GetManifest(Loc.Current);
    public string Id => _manifestEn.Id;   // the English manifest's id is the identity
    public string Name => Manifest.Name;
    public string StartWorldPath => GetStartWorldPath(Loc.Current);

    WorldPack(ContentLibrary content, string folder, PackManifest manifestEn, PackManifest? manifestZh)
    {
        Content = content; Folder = folder; _manifestEn = manifestEn; _manifestZh = manifestZh;
    }

    public PackManifest GetManifest(GameLanguage? language = null)
    {
        var lang = language ?? Loc.Current;
        // Chinese uses pack.zh.json only when it loaded. Any other language, or a zh manifest that
        // deserialised to null, gets the English manifest.
        return lang == GameLanguage.SimplifiedChinese && _manifestZh is not null ? _manifestZh : _manifestEn;
    }

    /// <summary>
    /// True for every language but Chinese. Chinese also needs world.zh.json in the pack folder.
    /// </summary>
    public bool HasLocalizedWorld(GameLanguage language) =>
        language != GameLanguage.SimplifiedChinese || File.Exists(Path.Combine(Folder, WorldZhFile));

    public string GetStartWorldPath(GameLanguage? language = null)
    {
        var lang = language ?? Loc.Current;
        // Only Chinese has an alternate file. A missing world.zh.json falls back to world.json
        // without any error.
        if (lang == GameLanguage.SimplifiedChinese)
        {
            var zh = Path.Combine(Folder, WorldZhFile);
            if (File.Exists(zh)) return zh;
        }
        return Path.Combine(Folder, WorldFile);
    }

    public static WorldPack Load(ContentLibrary content, string id)
    {
        var folder = Path.Combine(content.WorldsDir, id);
        var manifestPath = Path.Combine(folder, ManifestFile);
        // Checking pack.json before reading turns a bad id into a message that lists the packs
        // which do exist.
        if (!File.Exists(manifestPath))
            throw new DirectoryNotFoundException($"No world pack '{id}' (expected {manifestPath}). Packs: {string.Join(", ", content.PackIds())}");
        // A manifest that deserialises to null (a literal JSON null) is rejected here. Malformed
        // JSON throws JsonException from the serializer instead.
        var manifestEn = JsonSerializer.Deserialize<PackManifest>(File.ReadAllText(manifestPath), WorldJson.Options)
                  ?? throw new InvalidDataException($"{manifestPath} is empty.");
        if (manifestEn.Id.Length == 0) manifestEn = manifestEn with { Id = id };                     // folder name is the identity
        PackManifest? manifestZh = null;
        var zhManifestPath = Path.Combine(folder, ManifestZhFile);
        if (File.Exists(zhManifestPath))
        {
            manifestZh = JsonSerializer.Deserialize<PackManifest>(File.ReadAllText(zhManifestPath), WorldJson.Options);
            // A blank Chinese id inherits the English one, so both manifests carry the same
            // identity. A null zh manifest stays null and is ignored by GetManifest.
            if (manifestZh is not null && manifestZh.Id.Length == 0) manifestZh = manifestZh with { Id = manifestEn.Id };
        }
        return new WorldPack(content, folder, manifestEn, manifestZh);
    }

    /// <summary>Parse the pack's starting world (world.json) into a fresh state.</summary>
    public WorldState LoadStartWorld(GameLanguage? language = null)
    {
        var lang = language ?? Loc.Current;
        var w = WorldJson.Load(GetStartWorldPath(lang));
        w.PackId = Id;                                                          // a save remembers its world
        // The language comes from the request, not from the file read. It is stamped Chinese even
        // when world.zh.json was missing and world.json was loaded.
        w.Language = Loc.Code(lang);
        return w;
    }

    /// <summary>Read a prompt by name, preferring the pack's own copy over the core library's.<br/>
    /// Pack prompts live at &lt;pack&gt;/prompts/&lt;name&gt;.md. In Chinese the pack's prompts/zh/
    /// copy is tried first, then the core Chinese prompt, before falling back to the English pool.</summary>
    public string Prompt(string name, GameLanguage? language = null)
    {
        var lang = language ?? Loc.Current;
        if (lang == GameLanguage.SimplifiedChinese)
        {
            var zhPromptPath = Path.Combine(Folder, "prompts", "zh", $"{name}.md");
            if (File.Exists(zhPromptPath)) return File.ReadAllText(zhPromptPath).Trim();
            // CorePromptPath itself falls back to core/prompts. So in Chinese a core English
            // prompt wins over the pack's own English prompts/ copy, which is reached only when
            // core has neither.
            var corePath = Content.CorePromptPath(name, GameLanguage.SimplifiedChinese);
            if (corePath is not null) return File.ReadAllText(corePath).Trim();
        }
        var path = Path.Combine(Folder, "prompts", $"{name}.md");
        // A prompt missing everywhere throws, so this method never returns null.
        if (!File.Exists(path)) path = Content.CorePromptPath(name, GameLanguage.English) ?? throw new FileNotFoundException($"No prompt '{name}' in pack '{Id}' or core.");
        return File.ReadAllText(path).Trim();
    }

    /// <summary>System prompt for any call made <em>in this world</em>: the "system" prompt, then
    /// tone files. Tone mode "append" (default) layers the core tone files before the pack's
    /// tone/zh/ (Chinese) or tone/ (English) files; "replace" uses only the pack's files.</summary>
    public string SystemPrompt(GameLanguage? language = null)
    {
        var lang = language ?? Loc.Current;
        var m = GetManifest(lang);
        var toneZhDir = Path.Combine(Folder, "tone", "zh");
        var toneDir = Path.Combine(Folder, "tone");
        // Pack tone files are read only for Chinese (tone/zh) or English (tone). Chinese without
        // tone/zh gets no pack tone, never the English tone/ folder. Files are sorted, so their
        // names set the layering order.
        string[] tone = lang == GameLanguage.SimplifiedChinese && Directory.Exists(toneZhDir)
            ? Directory.GetFiles(toneZhDir, "*.md").Order().ToArray()
            : lang == GameLanguage.English && Directory.Exists(toneDir)
                ? Directory.GetFiles(toneDir, "*.md").Order().ToArray()   // explicit: the pack's own English pool
                : [];
        // Only the exact, case-sensitive "replace" drops the core tone. Any other value, a typo
        // included, appends.
        IEnumerable<string> toneFiles = m.Tone == "replace"
            ? tone
            : Content.CoreToneFiles(lang).Concat(tone);
        // The system prompt always comes first. For example, system plus two tone files gives
        // three blocks joined by two separators.
        return string.Join("\n\n---\n\n",
            new[] { Prompt("system", lang) }
                .Concat(toneFiles.Select(File.ReadAllText)));
    }

    /// <summary>Absolute path of the configured art for a key, or null when the key has no
    /// entry, the file is missing, or it resolves outside the pack folder.</summary>
    public string? ArtPath(string key)
    {
        if (string.IsNullOrWhiteSpace(key)) return null;
        // The requested key is trimmed and compared without case. On duplicate keys the first
        // entry wins. The current-language manifest is used, so art can differ per language.
        var entry = Manifest.Art.FirstOrDefault(a => a.Key.Equals(key.Trim(), StringComparison.OrdinalIgnoreCase));
        if (entry is null) return null;
        var p = Path.GetFullPath(Path.Combine(Folder, entry.File));
        // The resolved path must begin with Folder (ordinal) and exist. An entry whose ".." leads
        // outside the pack yields null.
        return p.StartsWith(Folder, StringComparison.Ordinal) && File.Exists(p) ? p : null;
    }

    public bool HasArt(string key) => ArtPath(key) is not null;

    /// <summary>
    /// Get a job's pack-specific settings from the manifest. Returns defaults if the job has
    /// no settings or they fail to parse.
    /// </summary>
    public T JobSettings<T>(string jobId, GameLanguage? language = null) where T : JobSettingsBase, new()
    {
        var manifest = GetManifest(language);
        // Jobs are read from the language's manifest. A zh manifest without this job gives
        // defaults, not the English settings.
        if (!manifest.Jobs.TryGetValue(jobId, out var raw)) return new T();
        try
        {
            // A JSON null also yields defaults. Only JsonException is caught here.
            return JsonSerializer.Deserialize<T>(raw, WorldJson.Options) ?? new T();
        }
        catch (JsonException)
        {
            return new T();
        }
    }
}

/// <summary>The schema of a pack's pack.json. Every field is optional and has a default.</summary>
public sealed record PackManifest
{
    public string Id { get; init; } = "";
    public string Name { get; init; } = "";
    public string Summary { get; init; } = "";          // one line for the world picker
    public string Prompt { get; init; } = "What do you do?";
    public string Tone { get; init; } = "append";       // "append" or "replace"
    public List<ArtEntry> Art { get; init; } = new();
    public Dictionary<string, JsonElement> Jobs { get; init; } = new();
}

/// <summary>One art binding: key → path relative to the pack folder, with an optional condition.</summary>
public sealed record ArtEntry(string Key, string File, string When);

/// <summary>
/// Base type for all pack-specific job settings.
/// </summary>
public class JobSettingsBase
{
    /// <summary>
    /// Defaults to true, so a job with no settings entry (JobSettings returns new T()) runs.
    /// </summary>
    public bool Enabled { get; init; } = true;
}
