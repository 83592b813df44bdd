using System.Text.Json;
using Lorrotia.Brain.Session;
using Lorrotia.Brain.Transport;
using Lorrotia.Core.Localization;
using Godot;
using Path = System.IO.Path;

namespace Lorrotia.Game.Boot;

/// <summary>
/// Everything that persists between runs: which models Dax and Zoë are asked for, whether
/// background jobs run, the world, the language and the reading options.
///
/// The player's settings live under <c>user://</c>, which Godot maps to a directory it owns
/// for the game's name on every platform. A developer running from source gets the repo's
/// <c>saves/</c> instead.
/// </summary>
public sealed class PlayerSettings
{
    private const string DefaultUserPath = "user://settings.json";

    /// <summary>
    /// Case-insensitive names let a hand-edited file with different key casing still load; the
    /// indented output keeps the file readable by hand.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true, PropertyNameCaseInsensitive = true };

    /// <summary>
    /// Provider names are not checked here. ToBrain swaps an unknown provider for "claude" but
    /// passes its model string on unchanged.
    /// </summary>
    public string Storyteller { get; set; } = "claude";
    public string StorytellerModel { get; set; } = "sonnet";
    public string Helper { get; set; } = "claude";
    public string HelperModel { get; set; } = "haiku";
    public bool BackgroundJobs { get; set; } = true;
    public string World { get; set; } = "";

    /// <summary>The chosen game language code. A language set in the environment, when
    /// present, overrides this without writing it.</summary>
    public string Language { get; set; } = "en";

    /// <summary>Reading and notes text scale.</summary>
    public float TextScale { get; set; } = 1f;

    /// <summary>Whether the reading view shows the margin notes.</summary>
    public bool ShowMarginNotes { get; set; } = true;

    /// <summary>
    /// Turns the view's move and feedback motion off.
    /// </summary>
    public bool ReduceMotion { get; set; }

    /// <summary>
    /// Load runs the first time the class is touched, and Load also sets Loc.Current, so the
    /// language is applied before any settings value is read.
    /// </summary>
    public static PlayerSettings Current { get; private set; } = Load();

    /// <summary>
    /// The language text is shown in right now — the environment's choice while it's set,
    /// else the one on disk.
    /// </summary>
    public GameLanguage EffectiveLanguage => Loc.FromEnvironment() ?? Loc.Parse(Language);

    /// <summary>Settings resolved against the environment — the developer's overrides, if set.</summary>
    public BrainSettings ToBrain() => BrainSettings.FromEnvironment(new(
        new(Providers.IsKnown(Storyteller) ? Storyteller : "claude", StorytellerModel),
        new(Providers.IsKnown(Helper) ? Helper : "claude", HelperModel),
        World));

    public static event System.Action? Changed;

    /// <summary>
    /// Mutates the current settings in place, then raises <see cref="Changed"/> so panels
    /// re-read. Persists best-effort: a read-only store doesn't end the session.
    /// </summary>
    public static void Update(System.Action<PlayerSettings> change)
    {
        // The change is applied in memory first, so it holds for the session even if the write
        // below fails.
        change(Current);
        // The language is re-applied before anyone is notified, because a change to Language or to
        // the environment must show in the panels that re-read on Changed.
        Loc.Current = Current.EffectiveLanguage;
        try
        {
            var path = ResolvePath();
            // GetFullPath turns a relative override into an absolute path, so GetDirectoryName has
            // a directory to return. CreateDirectory does nothing if the folder already exists.
            System.IO.Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
            System.IO.File.WriteAllText(path, JsonSerializer.Serialize(Current, Json));
        }
        // Expected: the user:// directory is broken or read-only, or a dev's saves/ path has gone away.
        // The session still works in memory either way.
        catch (System.Exception e) when (e is System.IO.IOException or System.UnauthorizedAccessException) { GD.PushWarning($"[lorrotia] could not save settings: {e.Message}"); }
        // Changed is raised whether or not the save succeeded.
        Changed?.Invoke();
    }

    /// <summary>Where settings live: a developer's environment override, else the source repo's
    /// <c>saves/dev-settings.json</c> when running from source, else the game's own
    /// <c>user://settings.json</c>.</summary>
    public static string ResolvePath()
    {
        if (SaveSlot.SettingsFromEnvironment() is { } explicitPath) return explicitPath;
        var repo = SaveSlot.FindRepoRoot(ProjectSettings.GlobalizePath("res://"));
        return repo is null ? ProjectSettings.GlobalizePath(DefaultUserPath) : Path.Combine(repo, "saves", "dev-settings.json");
    }

    private static PlayerSettings Load()
    {
        // Only IO, permission and JSON errors are caught. Any other exception escapes Load and
        // therefore the static initializer of Current.
        try
        {
            var path = ResolvePath();
            // A file holding just the JSON literal null deserializes to null and falls back to the
            // defaults, the same as a missing file.
            var loaded = System.IO.File.Exists(path)
                ? JsonSerializer.Deserialize<PlayerSettings>(System.IO.File.ReadAllText(path), Json) ?? new PlayerSettings()
                : new PlayerSettings();
            Loc.Current = loaded.EffectiveLanguage;
            return loaded;
        }
        // A corrupt or unreadable file is reported, and the defaults are used instead.
        catch (System.Exception e) when (e is System.IO.IOException or System.UnauthorizedAccessException or JsonException)
        {
            GD.PushWarning($"[lorrotia] settings file unreadable, using defaults: {e.Message}");
            // The defaults are not written back, so the unreadable file stays on disk until the
            // next Update overwrites it.
            var loaded = new PlayerSettings();
            Loc.Current = loaded.EffectiveLanguage;
            return loaded;
        }
    }
}
