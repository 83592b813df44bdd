using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Lorrotia.Brain.Packs;
using Lorrotia.Brain.Prompts;
using Lorrotia.Brain.Session;
using Lorrotia.Brain.Transport;
using Lorrotia.Brain.Turns;
using Lorrotia.Core;
using Lorrotia.Core.Changes;
using Lorrotia.Core.Localization;
using Lorrotia.Core.Persistence;
using Lorrotia.Core.Rules;
using Lorrotia.Core.Story;
using Lorrotia.Core.Views;
using Lorrotia.Core.World;
using Lorrotia.Game.UI.Localization;
using Godot;

namespace Lorrotia.Game.Boot;

/// <summary>
/// The one boot: owns the game session, relays its projection to the shell, and handles
/// new stories, storyteller/helper/language switches, per-key art textures and updates.
///
/// Presentation (world view, input row, side tabs, backend bar) lives in
/// <see cref="Lorrotia.Game.UI.Shell.AppShell"/>; GameRoot owns the session and tells the shell when
/// the projection changes.
/// </summary>
public partial class GameRoot : Node
{
    /// <summary>
    /// Set in _EnterTree, and null until this node enters the tree.
    /// </summary>
    public static GameRoot Instance { get; private set; } = null!;

    public ContentLibrary Content { get; private set; } = null!;
    public ReleaseInfo? Release { get; private set; }
    public AppUpdater? Updater { get; private set; }
    public GameSession Session { get; private set; } = null!;
    public WorldPack Pack => Session.Pack;
    public GameView View => Session.View;
    public BrainSettings Brain { get; private set; } = BrainSettings.Default;
    public string SavePath { get; private set; } = "";

    /// <summary>Fires after every accepted turn with the fresh projection (shell observes).</summary>
    public event Action<GameView>? ViewChanged;
    /// <summary>Fires when the whole brain is swapped (new story): tabs bind to the new session.</summary>
    public event Action? SessionChanged;

    private readonly CancellationTokenSource _quit = new();
    private readonly Dictionary<string, Texture2D?> _art = new();
    private readonly HashSet<string> _knownNoteIds = new();
    private int _printedSeq = -1;
    private int _knownChapters;
    private int _viewPending; // 0/1 — Interlocked latch, one deferred flush at a time

    public override void _EnterTree()
    {
        Instance = this;
        // Before any screen is built: the UI reads Loc.Current once at construction.
        Loc.Current = PlayerSettings.Current.EffectiveLanguage;
    }

    public override void _Ready()
    {
        Content = ContentLibrary.Find(ContentSearchStart());
        Release = ReleaseInfo.LoadNear(Content.Root);
        // The updater reads Release for its version, so it is built only after Release is loaded.
        Updater = new AppUpdater(this);
        StartSession(fresh: false);
        Updater.StartBackgroundCheck(_quit.Token);
    }

    /// <summary>First world text. The overlay calls this after the shell is up.</summary>
    public async void Begin()
    {
        // Async void entry points go through Guard so that no exception escapes to the caller.
        await Guard(Session.StartAsync(_quit.Token));
    }

    // ─── turn paths (engine work is off the main thread; views are marshaled back) ───

    public async void Submit(string text, ActionSource source = ActionSource.Typed)
    {
        await Guard(Session.SubmitAsync(text, source, _quit.Token));
    }

    /// <summary>
    /// Structural change from the city editor view.
    /// </summary>
    public async void ApplyPlayerChange(WorldChange change)
    {
        await Guard(Session.ApplyPlayerChangeAsync(change, _quit.Token));
    }

    /// <summary>New world from the editor library. The old save is parked (.previous), not lost.</summary>
    public void NewStory(string packId)
    {
        if (File.Exists(SavePath))
            File.Move(SavePath, Path.ChangeExtension(SavePath, ".previous.json"), overwrite: true);

        PlayerSettings.Update(s => s.World = packId);
        StartSession(fresh: true, packId);
        // The new journal starts from seq 0, so printing starts over too.
        _printedSeq = -1;
        SessionChanged?.Invoke();
        ViewChanged?.Invoke(View);
        Begin();
    }

    /// <summary>The player's own city: dream it into a textual backdrop, then step into it.</summary>
    public void NewCustomStory(string backdropPrompt)
    {
        if (string.IsNullOrWhiteSpace(backdropPrompt)) return;
        if (File.Exists(SavePath))
            File.Move(SavePath, Path.ChangeExtension(SavePath, ".previous.json"), overwrite: true);

        PlayerSettings.Update(s => s.World = "thornwake"); // custom world seeds THORNWAKE's grammar
        // Masking the sign bit keeps the seed a non-negative int.
        var seed = (int)(Godot.Time.GetTicksMsec() & 0x7FFFFFFF);
        WorldJson.Save(WorldState.CreateCustom(backdropPrompt, "thornwake", seed), SavePath);

        // The world was just written to SavePath, so the resume path loads it instead of starting
        // the pack fresh.
        StartSession(fresh: false, packId: "thornwake"); // resume path adopts the authored world
        _printedSeq = -1;
        SessionChanged?.Invoke();
        ViewChanged?.Invoke(View);
        Begin();
    }
    /// <summary>Switch storyteller/helper providers live; keeps the same city & history.</summary>
    public void SetStoryteller(string provider, string? model = null)
    {
        // A blank model falls back to the provider's default.
        var m = string.IsNullOrWhiteSpace(model) ? Providers.Defaults(provider).DefaultModel : model;
        PlayerSettings.Update(s => { s.Storyteller = provider; s.StorytellerModel = m; });
        Brain = Brain with { Storyteller = new BrainChoice(provider, m) };
        Session.SetStoryteller(Providers.Create(provider, m), PairedIntentTransport());
        FlushView();
    }

    public void SetHelper(string provider, string? model = null)
    {
        var m = string.IsNullOrWhiteSpace(model) ? Providers.Defaults(provider).HelperModel : model;
        PlayerSettings.Update(s => { s.Helper = provider; s.HelperModel = m; });
        Brain = Brain with { Helper = new BrainChoice(provider, m) };
        Session.SetHelper(Providers.Create(provider, m));
        // re-pair the lead after a helper hot-swap — the lead may have been riding on the old one
        Session.SetStoryteller(
            Providers.Create(Brain.Storyteller.Provider, Brain.Storyteller.Model),
            PairedIntentTransport());
        FlushView();
    }

    public void SetBackgroundJobs(bool enabled)
    {
        PlayerSettings.Update(s => s.BackgroundJobs = enabled);
        Session.SetJobsEnabled(enabled);
        FlushView();
    }

    public async void SetLanguage(string code)
    {
        var target = Loc.Parse(code);
        PlayerSettings.Update(s => s.Language = Loc.Code(target));
        await Guard(Session.SetLanguageAsync(Loc.Current, _quit.Token));
    }

    public Texture2D? ArtTexture(string key)
    {
        var path = Pack.ArtPath(key);
        if (path == null) return null;
        // Cached by resolved file path, so keys that share a file share one texture.
        if (_art.TryGetValue(path, out var cached)) return cached;

        var image = Image.LoadFromFile(path);
        Texture2D? texture = null;
        if (image is not null && !image.IsEmpty())
        {
            image.GenerateMipmaps(false);
            texture = ImageTexture.CreateFromImage(image);
        }

        _art[path] = texture; // memoize misses too — one disk probe per key
        return texture;
    }

    public override void _ExitTree()
    {
        // Cancel first so in-flight turns stop before the session is disposed; the token source is
        // disposed last, after the update is scheduled.
        _quit.Cancel();
        Session?.Dispose();
        Updater?.ApplyOnQuitIfReady(); // a downloaded update installs when the game closes cleanly
        _quit.Dispose();
    }

    public void CheckForUpdates() => Updater?.CheckNow(_quit.Token);

    /// <summary>Installed update, applied: quit cleanly, the launcher relaunches the new version.</summary>
    public async void RestartAndApplyUpdate()
    {
        await Guard(Updater!.ApplyAndRestartAsync(_quit.Token));
    }

    private void StartSession(bool fresh, string? packId = null)
    {
        Loc.Current = PlayerSettings.Current.EffectiveLanguage;
        SavePath = ResolveSavePath();
        Brain = PlayerSettings.Current.ToBrain();
        // A fresh start passes no save path, so any existing save is ignored.
        var (state, pack) = SaveSlot.LoadOrStart(fresh ? null : SavePath, Content, packId ?? Brain.World, out var upgrade);

        if (Session is not null) // hot-swap away from the previous session
        {
            // Unhook before disposing so the old session can no longer push views or whispers into
            // this root.
            Session.ViewChanged -= OnSessionView;
            Session.TurnCompleted -= OnTurnCompleted;
            Session.TranslationStatusChanged -= OnTranslationStatusChanged;
            Session.Dispose();
        }

        // Mixing in the tick count means dice differ between launches, even for the same save.
        Session = GameSession.Create(state, pack, Brain, new SeededRandom(state.Seed ^ (int)Godot.Time.GetTicksMsec()), PlayerSettings.Current.BackgroundJobs);
        Session.AutoSavePath = SavePath; // GameSession writes the save
        Session.ViewChanged += OnSessionView;
        Session.TurnCompleted += OnTurnCompleted;
        Session.TranslationStatusChanged += OnTranslationStatusChanged;

        // arrival detection: notes and chapters known before the first frame don't whisper at the player
        _knownNoteIds.Clear();
        foreach (var n in Session.View.Notes) _knownNoteIds.Add(n.Id);
        _knownChapters = Session.View.Story.Chapters.Count;
        // The cache is cleared because the new session may use a different pack.
        _art.Clear();

        // Resuming in another language → one catch-up pass, so the text is in the right language.
        if (!fresh && Loc.Parse(state.Language) != Loc.Current)
            _ = Guard(Session.SetLanguageAsync(Loc.Current, _quit.Token));

        var build = Release is { } r ? $" · build: {r.Label}" : "";
        GD.Print($"[lorrotia] {pack.Name} ({Loc.Code(Loc.Current)}){build} · storyteller: {Session.BrainName} · background: {Session.HelperName ?? "off"} · save: {SavePath}");
        if (upgrade.ContentAdditions > 0)
        {
            GD.Print($"[lorrotia] upgraded save: {upgrade.Summary()}");
            // The shell may not exist yet (early boot); whisper once it's up.
            Callable.From(() =>
                Lorrotia.Game.UI.Shell.AppShell.Instance?.Whisper(
                    Lorrotia.Game.UI.Localization.UiStrings.WhisperWorldUpdated)).CallDeferred();
        }
    }

    /// <summary>
    /// A dedicated paired intent voice on the helper's model when lead and helper share a provider
    /// but run different models; null otherwise.
    /// </summary>
    private IModelTransport? PairedIntentTransport()
    {
        if (Brain.Storyteller.Provider != Brain.Helper.Provider
            || Brain.Storyteller.Model == Brain.Helper.Model) return null;
        return Providers.Create(Brain.Helper.Provider, Brain.Helper.Model);
    }

    // ─── view projection (session may fire from a worker thread; UI work stays on main) ───

    private void OnSessionView(GameView _)
    {
        // Coalesces bursts: however many views arrive before the main thread runs, only one flush
        // is queued.
        if (Interlocked.Exchange(ref _viewPending, 1) == 0)
            Callable.From(FlushView).CallDeferred();
    }

    private void FlushView()
    {
        // The latch is cleared before reading, so a view arriving mid-flush queues another flush
        // instead of being lost.
        Interlocked.Exchange(ref _viewPending, 0);
        var view = Session.View; // single read
        PrintStory(view);
        NotifyArrivals(view);
        ViewChanged?.Invoke(view);
    }

    private static void OnTurnCompleted(TurnResult result)
    {
        // Successful turns log nothing; only errors are reported.
        if (string.IsNullOrWhiteSpace(result.Error)) return;
        GD.PushError($"[lorrotia] turn failed ({result.Action.Source}): {result.Error}");
    }

    private void OnTranslationStatusChanged(GameLanguage target, bool running)
    {
        var msg = running
            ? UiStrings.WhisperTranslating(target)
            : UiStrings.WhisperTranslated(target);
        Callable.From(() => Lorrotia.Game.UI.Shell.AppShell.Instance?.Whisper(msg)).CallDeferred();
    }

    /// <summary>Background arrivals (new notes, new chapters) surface as a whisper.</summary>
    private void NotifyArrivals(GameView view)
    {
        foreach (var note in view.Notes)
            if (_knownNoteIds.Add(note.Id) && note.Source != NoteSource.Player)
                Lorrotia.Game.UI.Shell.AppShell.Instance?.Whisper(UiStrings.WhisperNoted(note.Title));

        if (view.Story.Chapters.Count > _knownChapters)
        {
            // Only chapters past the last seen count are announced, in order.
            foreach (var chapter in view.Story.Chapters.Skip(_knownChapters))
                Lorrotia.Game.UI.Shell.AppShell.Instance?.Whisper(UiStrings.WhisperChapter(chapter.Numeral, chapter.Title));
            _knownChapters = view.Story.Chapters.Count;
        }
    }

    /// <summary>Since-last-print story lines go to the log. Skip while busy.</summary>
    private void PrintStory(GameView view)
    {
        // While busy nothing prints and _printedSeq stays put, so those lines print on the next
        // idle view.
        if (view.Busy) return;
        foreach (var line in view.Story.Lines.Where(l => l.Seq > _printedSeq))
        {
            var tag = line.Kind switch
            {
                EntryKind.Player => $"> {line.Text}",
                EntryKind.Narration or EntryKind.Prologue => $"\n{line.Text}\n",
                _ => $"  [{line.Kind}] {line.Text}",
            };
            GD.Print(tag);
            // Lines arrive oldest first, so the last printed seq is the highest.
            _printedSeq = line.Seq;
        }
    }

    // ─── plumbing ───

    private static async Task Guard(Task task)
    {
        // Never rethrows: cancellation at quit is silent and everything else is logged, keeping
        // exceptions out of async void callers.
        try { await task; }
        catch (OperationCanceledException) { /* quitting */ }
        catch (Exception ex) { GD.PushError($"[lorrotia] turn failed: {ex}"); }
    }

    private static string ResolveSavePath()
    {
        // env override → source-tree save (dev convenience) → user:// for shipped builds
        if (SaveSlot.FromEnvironment() is { } env) return env;
        if (SaveSlot.FindRepoRoot(ProjectSettings.GlobalizePath("res://")) is { } root) return Path.Combine(root, "saves", "dev.json");
        // Shipped builds save in Godot's per-user data folder.
        return ProjectSettings.GlobalizePath("user://saves/current.json");
    }

    /// <summary>Generated games ship packs next to the executable; editor runs find the pack by walking up from the project.</summary>
    private static string ContentSearchStart()
    {
        if (!OS.HasFeature("editor") && !OS.IsDebugBuild())
            return Path.GetDirectoryName(OS.GetExecutablePath())!;
        return ProjectSettings.GlobalizePath("res://");
    }
}
