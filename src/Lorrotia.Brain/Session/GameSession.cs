using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Lorrotia.Brain.Jobs;
using Lorrotia.Brain.Localization;
using Lorrotia.Brain.Packs;
using Lorrotia.Brain.Transport;
using Lorrotia.Brain.Turns;
using Lorrotia.Core.Changes;
using Lorrotia.Core.Localization;
using Lorrotia.Core.Persistence;
using Lorrotia.Core.Rules;
using Lorrotia.Core.Story;
using Lorrotia.Core.Views;
using Lorrotia.Core.World;

namespace Lorrotia.Brain.Session;

/// <summary>
/// Ties the world, the world-brain and the Storyteller together for a
/// playing session. Every turn runs through one serialized gate; the
/// session publishes a fresh <see cref="GameView"/> after each state
/// change via <see cref="ViewChanged"/>.
/// </summary>
public sealed class GameSession : IDisposable
{
    /// <summary>
    /// Every path that touches World enters this one gate: turns, player changes, saves and
    /// translation writes. The job scheduler is handed the same gate.
    /// </summary>
    private readonly WorldGate _gate = new();
    private readonly object _viewLock = new();
    private readonly Lorrotia.Core.Rules.IRandom _random;
    private readonly Lorrotia.Brain.Jobs.JobScheduler? _jobs;
    private List<ActionOption> _actions = [];
    private IModelTransport _storytellerTransport;
    private IModelTransport? _helperTransport;        // background jobs
    private readonly object _translateLock = new();   // serializes SetLanguageAsync
    private CancellationTokenSource? _translateCts;   // cancels a prior in-flight translation
    private string? _translatingLabel;                // set while a batch translation is running
    private CancellationTokenSource? _translatingRun; // the run that set the label, and so clears it
    private TurnEngine _engine;
    private GameView _view;

    public GameSession(WorldState world, WorldPack pack, IModelTransport storyteller,
                       Lorrotia.Core.Rules.IRandom random, IModelTransport? helper = null,
                       IReadOnlyList<Lorrotia.Brain.Jobs.IBackgroundJob>? jobs = null,
                       IModelTransport? intentTransport = null)
    {
        World = world;
        Pack = pack;
        _random = random;
        _storytellerTransport = storyteller;
        _helperTransport = helper;
        // NewEngine reads World, Pack and _random, so those must be assigned before this line.
        _engine = NewEngine(storyteller, intentTransport);
        world.NoticeSurroundings();
        if (helper is not null)
        {
            _jobs = new Lorrotia.Brain.Jobs.JobScheduler(
                world, pack, _gate, helper,
                jobs ?? Lorrotia.Brain.Jobs.StandardJobs.Create(),
                applied: OnJobApplied);
            _jobs.Changed += OnJobsChanged;
        }
        // The first view has no actions and is not busy. When there is no scheduler, _jobs?.View
        // is null.
        _view = ViewBuilder.Build(world, _actions, false, _jobs?.View);
    }

    /// <summary>Builds a session from settings: one transport per role, the
    /// helper also reading intents when it is a different model of the
    /// Storyteller's provider.</summary>
    public static GameSession Create(WorldState world, WorldPack pack, BrainSettings settings,
                                     Lorrotia.Core.Rules.IRandom random, bool backgroundJobs = true)
    {
        var storyteller = settings.Storyteller.CreateTransport();
        var helper = settings.Helper.CreateTransport();
        // The helper also reads intents only when it is a different model from the Storyteller's
        // own provider. Otherwise the WorldBrain gets no separate intent transport.
        var intent = settings.Storyteller.Provider == settings.Helper.Provider
                     && settings.Storyteller.Model != settings.Helper.Model
            ? helper
            : null;
        var session = new GameSession(world, pack, storyteller, random, helper, null, intent);
        // Besides toggling the scheduler, this swaps in a Background view that matches the toggle.
        session.SetJobsEnabled(backgroundJobs);
        return session;
    }

    /// <summary>Name of the Storyteller's transport.</summary>
    public string BrainName => _engine.Brain.TransportName;
    /// <summary>
    /// Null both when no scheduler exists and when it is disabled.
    /// </summary>
    public string? HelperName => _jobs is not null && _jobs.Enabled ? _jobs.TransportName : null;
    public Lorrotia.Brain.Jobs.JobScheduler? Jobs => _jobs;
    public WorldState World { get; }
    public WorldPack Pack { get; }
    public bool Busy { get; private set; }
    public TurnResult? LastTurn { get; private set; }

    /// <summary>Latest view snapshot — immutable, safe to read from any thread.</summary>
    public GameView View { get { lock (_viewLock) return _view; } }

    /// <summary>Raised (on the producing thread) with a fresh view after any state change.</summary>
    public event Action<GameView>? ViewChanged;

    /// <summary>A turn finished (Narrator approved, world applied) — UI re-renders.</summary>
    public event Action<TurnResult>? TurnCompleted;

    /// <summary>When set, the session re-saves after every completed turn
    /// and applied translation, so a crash never strands a half-translated
    /// world outside the save dir.</summary>
    public string? AutoSavePath { get; set; }

    /// <summary>Re-skins the world (terms + presentation text) to the new
    /// language and batch-translates the free-text: locations, story beats,
    /// facts, and the visible actions. Called at session start when the
    /// opening language differs from English, and again whenever the
    /// player picks a new language mid-game.</summary>
    public async Task SetLanguageAsync(GameLanguage target, CancellationToken ct = default)
    {
        // Serialize translations against each other AND against the main
        // gate: run-then-swap must be atomic, otherwise a fast toggle lets
        // the later translation apply first and the earlier one win the
        // final ApplyTranslations + AutoSave.
        CancellationTokenSource linked;
        // Cancel, dispose and replace happen as one step, so at most one source is live. The new
        // source is linked to ct, so either the caller or a later call can stop this run.
        lock (_translateLock)
        {
            _translateCts?.Cancel();              // cancel any prior in-flight translation
            _translateCts?.Dispose();
            _translateCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            linked = _translateCts;
        }
        // The token comes from the local source because a later call may replace and dispose
        // _translateCts.
        var token = linked.Token;

        // Sync version swap + offline map + AutoSave + Publish
        // under the main gate (atomic against other game turns).
        List<(string Prompt, List<(string Key, string Text)> Items)> batches;
        IModelTransport transport;
        using (await _gate.EnterAsync(token))
        {
            // Loc.Current is set under the gate. Each later model batch compares against it to
            // detect that a newer language was chosen.
            Loc.Current = target;
            WorldLocalizer.ApplyPackSwap(World, Pack, target);
            batches = WorldLocalizer.BuildBatches(World, _actions, Pack, target);
            transport = PickTranslationTransport();
            // The offline path translates synchronously while still inside the gate. Batches are
            // then rebuilt from the updated world.
            if (batches.Count > 0 && transport.Name == Providers.Offline)
            {
                foreach (var (_, items) in batches)
                    WorldLocalizer.ApplyTranslations(
                        World, _actions, target,
                        WorldLocalizer.TranslateOffline(items, target));
                batches = WorldLocalizer.BuildBatches(World, _actions, Pack, target);
            }
            AutoSave();
            Publish();
        }
        // With nothing left to translate, or only an offline transport, no background run starts
        // and the label is never set.
        if (batches.Count == 0 || transport.Name == Providers.Offline)
            return;

        // Real model translation, published as background work.
        _translatingLabel = Loc.Pick(target, "Translating story & notes", "正在将故事与笔记译为简体中文");
        // This marks which run owns the label, so only this run clears it in finally.
        _translatingRun = linked;
        Swap(v => v with { Background = CurrentBackgroundView() });
        TranslationStatusChanged?.Invoke(target, true);
        var appliedAny = false;
        try
        {
            var systemPrompt = Pack.SystemPrompt(target);
            foreach (var (prompt, _) in batches)
            {
                // Checked between model calls, so a superseding call stops the loop before the
                // next request.
                token.ThrowIfCancellationRequested();
                var raw = await transport.CompleteAsync(new ModelRequest(
                    BrainPhase.Translate, systemPrompt, prompt), token);
                var map = Lorrotia.Brain.Protocol.ReplyParser.ParseTranslationMap(raw);
                // An empty map skips the batch without entering the gate.
                if (map.Count == 0) continue;
                using (await _gate.EnterAsync(token))
                {
                    // Once the language changes, batches still pending are dropped rather than
                    // written over the newer language.
                    if (!Loc.Current.Equals(target)) break; // user toggled again mid-translation
                    var wrote = WorldLocalizer.ApplyTranslations(World, _actions, target, map);
                    if (wrote > 0) { appliedAny = true; AutoSave(); Publish(); }
                }
            }
        }
        catch (OperationCanceledException) { }
        catch (Lorrotia.Brain.Transport.BrainException) { }
        finally
        {
            // Whatever ended the run, the label of this run is cleared here. A cancelled run or a
            // BrainException keeps every batch already applied and saved.
            if (_translatingRun == linked) _translatingLabel = null; // a newer run's label stays
            Swap(v => v with { Background = CurrentBackgroundView() });
            // Only signal completion when this run wrote back at least one line.
            if (appliedAny) TranslationStatusChanged?.Invoke(target, false);
        }
    }

    /// <summary>Raised when a background batch translation begins (true), and
    /// with false once a run has written back at least one translation. Lets
    /// a host UI show a "Translating…" indicator without polling the
    /// translation lock.</summary>
    public event Action<GameLanguage, bool>? TranslationStatusChanged;

    /// <summary>
    /// The helper is preferred unless it is absent or offline. The Storyteller may itself be
    /// offline, which sends SetLanguageAsync down the synchronous path.
    /// </summary>
    private IModelTransport PickTranslationTransport()
        => _helperTransport is { Name: not Providers.Offline } h ? h : _storytellerTransport;

    private BackgroundView CurrentBackgroundView()
    {
        // While a translation label is set, it overrides Current and forces Working to true,
        // whatever the jobs report.
        var bg = _jobs?.View ?? BackgroundView.Idle;
        if (!string.IsNullOrEmpty(_translatingLabel))
            bg = bg with { Working = true, Current = _translatingLabel };
        return bg;
    }

    /// <summary>Applies a WorldChange on the player's behalf — same gate as a
    /// turn: no NPC thinks during it, the change applies atomically, the view
    /// republishes, the world auto-saves. Returns the apply outcome so the
    /// host can report it.</summary>
    public async Task<ChangeOutcome> ApplyPlayerChangeAsync(
        WorldChange change, CancellationToken ct = default)
    {
        using (await _gate.EnterAsync(ct))
        {
            var outcome = change.ApplyTo(World);
            AutoSave();
            Publish();
            return outcome;
        }
    }

    /// <summary>Runs the opening scene once, for an empty journal. No-op
    /// (returns null) when the story has already begun — so it is safe to call
    /// on startup whether or not a game was loaded.</summary>
    public Task<TurnResult?> StartAsync(CancellationToken ct = default)
        => World.Journal.Entries.Any(e => e.Kind == EntryKind.System)
            ? Task.FromResult<TurnResult?>(null)
            : RunAsync(PlayerAction.Opening(), ct);

    /// <summary>A typed/heard action. Returns null when one is already running.</summary>
    public Task<TurnResult?> SubmitAsync(string text,
        ActionSource source = ActionSource.Typed, CancellationToken ct = default)
        => string.IsNullOrWhiteSpace(text)
            ? Task.FromResult<TurnResult?>(null)
            : RunAsync(new PlayerAction(text.Trim(), source), ct);

    /// <summary>Completes once background jobs have nothing left to run.</summary>
    public Task WhenIdleAsync() => _jobs?.WhenIdleAsync() ?? Task.CompletedTask;

    /// <summary>Saves the world under the gate so no turn mutates it mid-write.</summary>
    public async Task SaveAsync(string path, CancellationToken ct = default)
    {
        using (await _gate.EnterAsync(ct))
        {
            WorldJson.Save(World, path);
        }
    }

    /// <summary>
    /// A call made while Busy returns null instead of queueing. Busy is set before awaiting the
    /// gate, so a submit arriving during that wait also gets null.
    /// </summary>
    private async Task<TurnResult?> RunAsync(PlayerAction action, CancellationToken ct)
    {
        if (Busy) return null;
        Busy = true;
        IDisposable? held = null;
        try
        {
            held = await _gate.EnterAsync(ct);
            // Published once the gate is held, so the view shows the turn as busy.
            Publish();
            var result = await _engine.RunAsync(action, ct);
            // A failed Storyteller call (timeout, API error) still
            // returns a turn with zero actions. Don't overwrite the
            // player's last valid options with that empty list — keep
            // whatever was on screen so they can pick again.
            if (result.Narration.Actions.Count > 0)
                _actions = result.Narration.Actions.ToList();
            LastTurn = result;
            // Jobs are notified, the world is saved and TurnCompleted is raised, all while the
            // gate is still held.
            _jobs?.AfterTurn();
            AutoSave();
            TurnCompleted?.Invoke(result);
            return result;
        }
        finally
        {
            // Busy is cleared before the final publish so the view shows the session idle. If the
            // gate was never acquired (for example the wait was cancelled), only the flag is
            // flipped, without a rebuild.
            Busy = false;
            // The view is published before the gate is released, so the next holder cannot change
            // World before this turn's view goes out.
            if (held is not null) { Publish(); held.Dispose(); }
            else Swap(v => v with { Busy = false });
        }
    }

    /// <summary>Same state, new Storyteller — the turn engine is rebuilt
    /// over the new transport.</summary>
    public void SetStoryteller(IModelTransport transport, IModelTransport? intentTransport = null)
    {
        // This does not take the gate. A turn already running keeps the engine it started with.
        _storytellerTransport = transport;
        _engine = NewEngine(transport, intentTransport);
    }

    public void SetHelper(IModelTransport transport)
    {
        _helperTransport = transport;
        // The new helper also becomes the first choice for the next translation.
        _jobs?.SetTransport(transport);
    }

    /// <summary>Toggles background jobs. Publishes immediately so the
    /// view reflects the new state without waiting for the next state
    /// change.</summary>
    public void SetJobsEnabled(bool enabled)
    {
        _jobs?.SetEnabled(enabled);
        Swap(v => v with { Background = CurrentBackgroundView() });
    }

    private TurnEngine NewEngine(IModelTransport transport, IModelTransport? intentTransport = null)
        => new(World, new WorldBrain(transport, Pack, null, intentTransport), _random, Publish);

    private void AutoSave()
    {
        // Without an AutoSavePath, nothing is written.
        if (AutoSavePath is not null) WorldJson.Save(World, AutoSavePath);
    }

    private void OnJobApplied() { AutoSave(); Publish(); }

    private void OnJobsChanged()
        => Swap(v => v with { Background = CurrentBackgroundView() });

    /// <summary>
    /// Build the new model off-lock (ViewBuilder touches only data that
    /// mutations of <c>World</c> don't reshape during a turn), then take
    /// the lock just long enough to atomically replace the reference.
    /// Concurrent readers see either the old or the new view — never a
    /// torn one.
    /// </summary>
    private void Publish()
    {
        // Busy is read here, so the rebuilt view carries the current flag.
        var built = ViewBuilder.Build(World, _actions, Busy);
        // Publish() never assigns Background — that's the cheap-change
        // side-channel (SetJobsEnabled uses Swap to flip it without
        // running ViewBuilder). Carry the latest jobs/translation state
        // through here so a turn-driven Publish can't accidentally clear
        // a translation notice.
        Swap(_ => built with { Background = CurrentBackgroundView() });
    }

    /// <summary>
    /// Atomically build-and-replace the current view. Used for cheap state
    /// changes (busy flip) that don't need a full <see cref="ViewBuilder"/>
    /// rebuild — still goes through <c>_viewLock</c> so a reader can't see
    /// the change half-applied.
    /// </summary>
    private void Swap(Func<GameView, GameView> change)
    {
        GameView snapshot;
        // The change runs under _viewLock. ViewChanged is raised outside it, with the exact
        // snapshot this call stored, so handlers never run under the lock.
        lock (_viewLock) snapshot = _view = change(_view);
        ViewChanged?.Invoke(snapshot);
    }

    public void Dispose()
    {
        // Disposing cancels a running translation. Its loop then ends through the
        // OperationCanceledException catch.
        lock (_translateLock)
        {
            _translateCts?.Cancel();
            _translateCts?.Dispose();
            _translateCts = null;
        }
        _jobs?.Dispose();
    }
}
