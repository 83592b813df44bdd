/*
 * Plays stories through GameSession on the real thornwake pack. The tests cover the opening and
 * resuming it, a scripted turn, a failing storyteller, background jobs, save upgrades, language
 * switches and backup restore. Open loads or starts a save and builds a session from
 * BrainSettings, with auto-save pointed at that path. Other tests build GameSession directly with
 * a ScriptedTransport whose reply depends on the request's phase. Each save goes to its own
 * temporary folder, and the constructor resets the process-wide language to English.
 */
using Lorrotia.Brain.Packs;
using Lorrotia.Brain.Prompts;
using Lorrotia.Brain.Session;
using Lorrotia.Brain.Transport;
using Lorrotia.Core.Localization;
using Lorrotia.Core.Persistence;
using Lorrotia.Core.Rules;
using Lorrotia.Core.Story;
using Lorrotia.Core.World;

namespace Lorrotia.Tests;

/// <summary>A story played through <see cref="GameSession"/> as the game joins it, on the real content/.</summary>
public class SessionTests
{
    /// <summary>
    /// Content is found by searching from the test binary's folder and is shared by every test in
    /// the class.
    /// </summary>
    public static readonly ContentLibrary Content = ContentLibrary.Find(AppContext.BaseDirectory);

    public SessionTests() => Loc.Current = GameLanguage.English;

    public static string TempSave() => Path.Combine(Path.GetTempPath(), "lorrotia-" + Guid.NewGuid().ToString("N"), "save.json");

    /// <summary>Loads or starts the save and builds the session from settings, as GameRoot does.</summary>
    public static GameSession Open(string save, BrainSettings settings, bool jobs = false)
    {
        var (world, pack) = SaveSlot.LoadOrStart(save, Content, "thornwake");
        // The world's own seed drives the random source, so a resumed save rolls from the seed it
        // was saved with.
        var session = GameSession.Create(world, pack, settings, new SeededRandom(world.Seed), jobs);
        session.AutoSavePath = save;
        return session;
    }

    /// <summary>
    /// Returns the kinds of the journal entries from seq on, in order.
    /// </summary>
    private static IEnumerable<EntryKind> KindsFrom(WorldState world, int seq) => world.Journal.From(seq).Select(e => e.Entry.Kind);

    [Fact]
    public async Task The_opening_plays_once_offers_its_choices_and_is_not_replayed_on_resume()
    {
        string save = TempSave();
        // The opening is played in an inner scope, then the same save path is opened again as a
        // resume.
        using (var session = Open(save, BrainSettings.For(Providers.Offline)))
        {
            await session.StartAsync();
            Assert.Equal([EntryKind.Prologue, EntryKind.System, EntryKind.Narration], KindsFrom(session.World, 0));
            Assert.Equal(["Refuse the demand", "Ask their terms", "Look around"], session.View.Actions.Select(a => a.Label));
        }

        using var resumed = Open(save, BrainSettings.For(Providers.Offline));
        int entries = resumed.World.Journal.Count;
        // A resumed story has already played its opening, so StartAsync returns null and adds no
        // entries.
        Assert.Null(await resumed.StartAsync());
        Assert.Equal(entries, resumed.World.Journal.Count);
        Assert.Equal("wren", resumed.World.PlayerId);
    }

    [Fact]
    public async Task A_typed_turn_records_the_line_rolls_narration_and_changes_and_passes_time()
    {
        var (world, pack) = SaveSlot.LoadOrStart(null, Content, "thornwake");
        // The intent reply asks for one Athletics check at DC 10 over 20 minutes; every other
        // phase gets narration with one item change and one action.
        var storyteller = new ScriptedTransport(r => r.Phase == BrainPhase.Intent
            ? """{"echo": "You climb the quay wall.", "summary": "Climb", "checks": [{"skill": "Athletics", "dc": 10}], "minutes": 20}"""
            : """{"narration": "You haul yourself up onto the wet stones.", "changes": [{"op": "add_item", "item": "Rope"}], "actions": [{"label": "Look out to sea", "command": "I look out to sea."}]}""");
        using var session = new GameSession(world, pack, storyteller, new SeededRandom(3));
        // The count before the turn serves as the seq, and the index, of the turn's first new
        // entry.
        int seq = world.Journal.Count;
        long minute = world.Clock.TotalMinutes;

        var turn = await session.SubmitAsync("I climb the quay wall");

        Assert.Null(turn!.Error);
        // The expected order is the typed line, the roll, the narration, then the applied change.
        Assert.Equal([EntryKind.Player, EntryKind.Roll, EntryKind.Narration, EntryKind.Change], KindsFrom(world, seq));
        Assert.Equal(turn.Rolls.Single().Summary, world.Journal.Entries[seq + 1].Text);
        Assert.Contains("Rope", world.Player.Inventory.Items.Select(i => i.Name));
        // The intent's 20 minutes move the clock forward.
        Assert.Equal(minute + 20, world.Clock.TotalMinutes);
        Assert.Equal("I look out to sea.", session.View.Actions.Single().Command);
    }

    [Fact]
    public async Task A_failed_storyteller_leaves_the_warning_line_and_no_actions()
    {
        var (world, pack) = SaveSlot.LoadOrStart(null, Content, "thornwake");
        // Every call throws, so the turn's error carries the exception's message.
        using var session = new GameSession(world, pack, new ScriptedTransport(_ => throw new BrainException("no reply")), new SeededRandom(1));

        var turn = await session.SubmitAsync("I knock on the chapel door");

        Assert.Equal("no reply", turn!.Error);
        Assert.Empty(turn.Narration.Actions);
        Assert.Equal((EntryKind.Warning, "The storyteller lost the thread. Try that again."),
            (world.Journal.Entries[^1].Kind, world.Journal.Entries[^1].Text));
    }

    [Fact]
    public async Task Background_jobs_apply_their_replies_and_stop_when_turned_off()
    {
        var world = WorldState.CreateCustom("A salt marsh at dusk.");
        // 24 turns with 600-character narrations make a long journal, giving the chronicle job
        // pages to fold into a chapter.
        for (int i = 0; i < 24; i++)
        {
            world.Journal.Add(0, EntryKind.Player, "I wade on.");
            world.Journal.Add(0, EntryKind.Narration, new string('~', 600));
        }
        // The helper gives each background phase a fixed reply, while the storyteller itself stays
        // offline.
        var helper = new ScriptedTransport(r => r.Phase switch
        {
            BrainPhase.Genesis => """{"changes": [{"op": "set_spine", "centralCrisis": "The marsh is rising.", "fronts": [{"title": "The Tide", "portents": ["wet boots", "drowned lanes"]}]}]}""",
            BrainPhase.StateKeeper => """{"changes": [{"op": "add_item", "item": "Reed pipe"}]}""",
            BrainPhase.Notes => """{"notes": [{"id": "lights", "category": "knowledge", "title": "Marsh lights", "text": "They move against the wind."}]}""",
            BrainPhase.Chronicle => """{"title": "Into the Reeds", "description": "Wet going.", "synopsis": "The wanderer waded on."}""",
            BrainPhase.WorldPulse => """{"changes": [{"op": "set_fact", "key": "marsh", "value": "rising"}]}""",
            _ => "{}",
        });
        using var session = new GameSession(world, Content.Pack("thornwake"), ScriptedTransport.Offline(), new SeededRandom(1), helper);

        // Waiting after each of the five turns lets the background jobs run between them.
        for (int turn = 0; turn < 5; turn++)
        {
            await session.SubmitAsync("I wade on");
            await session.WhenIdleAsync();
        }

        Assert.Equal("The marsh is rising.", world.Spine.CentralCrisis);
        Assert.Contains("Reed pipe", world.Player.Inventory.Items.Select(i => i.Name));
        Assert.Contains(world.Notes, n => n.Title == "Marsh lights");
        Assert.Equal("Into the Reeds", world.Chronicle.Chapters.Single().Title);
        Assert.Equal("rising", world.Facts["marsh"]);

        session.SetJobsEnabled(false);
        // After jobs are turned off, a further turn must make no new helper request.
        int calls = helper.Requests.Count;
        await session.SubmitAsync("I wade on");
        await session.WhenIdleAsync();
        Assert.Equal(calls, helper.Requests.Count);
    }

    [Fact]
    public void An_older_save_is_upgraded_from_its_pack_and_a_custom_story_is_left_alone()
    {
        string save = TempSave();
        var (world, _) = SaveSlot.LoadOrStart(null, Content, "thornwake");
        // A fresh start holds only its prologue.
        Assert.Equal(EntryKind.Prologue, world.Journal.Entries.Single().Kind);
        // The save is written without the lighthouse, so loading it must restore that location
        // from the pack.
        world.Locations.Remove("lighthouse");
        WorldJson.Save(world, save);

        var (upgraded, _) = SaveSlot.LoadOrStart(save, Content, "thornwake", out var report);
        Assert.True(report.ContentAdditions > 0);
        Assert.Contains("lighthouse", upgraded.Locations.Keys);

        WorldJson.Save(WorldState.CreateCustom("A desert of glass."), save);
        // A custom story has nothing to upgrade from, so its one location stays as it is.
        var (custom, _) = SaveSlot.LoadOrStart(save, Content, "thornwake", out var none);
        Assert.Equal(0, none.ContentAdditions);
        Assert.Equal(["opening_scene"], custom.Locations.Keys);
    }

    [Fact]
    public async Task Switching_to_Chinese_swaps_the_starter_world_and_back()
    {
        using var session = Open(TempSave(), BrainSettings.For(Providers.Offline));
        string english = session.World.Player.Description;
        // A hand-added player line stands for text that the starter swap must not touch.
        session.World.Journal.Add(0, EntryKind.Player, "I walk down to the quay.");

        await session.SetLanguageAsync(GameLanguage.SimplifiedChinese);
        Assert.Equal("荆痕港", session.World.Name);
        Assert.True(Loc.HasCjk(session.World.Player.Description));
        Assert.Equal("I walk down to the quay.", session.World.Journal.Entries[^1].Text); // left for a real translator, not half swapped

        await session.SetLanguageAsync(GameLanguage.English);
        Assert.Equal("Thornwake", session.World.Name);
        Assert.Equal(english, session.World.Player.Description);
    }

    [Fact]
    public async Task A_second_switch_still_shows_its_translation_after_the_first_one_is_cancelled()
    {
        using var session = Open(TempSave(), BrainSettings.For(Providers.Offline));
        session.World.Journal.Add(0, EntryKind.Player, "I walk down to the quay.");
        ManualResetEventSlim[] replies = [new(), new()];
        int calls = 0;
        // Each helper call blocks on its own event, so the test decides when each translation
        // reply arrives.
        session.SetHelper(new ScriptedTransport(_ => { replies[Interlocked.Increment(ref calls) - 1].Wait(); return """{"items": {}}"""; }, "claude"));

        var first = Task.Run(() => session.SetLanguageAsync(GameLanguage.SimplifiedChinese));
        Assert.True(SpinWait.SpinUntil(() => calls == 1, 5000));
        var second = Task.Run(() => session.SetLanguageAsync(GameLanguage.SimplifiedChinese)); // cancels the first
        // Both calls are in flight before either is released.
        Assert.True(SpinWait.SpinUntil(() => calls == 2, 5000));
        // Releasing the first, cancelled call must not clear the status that the second switch
        // set.
        replies[0].Set();
        await first;

        // The status must still say work is running, with the expected Chinese status line for the
        // second switch.
        Assert.Equal((true, "正在将故事与笔记译为简体中文"), (session.View.Background.Working, session.View.Background.Current));
        replies[1].Set();
        await second;
        Assert.False(session.View.Background.Working);
    }

    [Fact]
    public void Restoring_the_oldest_backup_of_a_full_history_brings_it_back()
    {
        string save = TempSave();
        // Fills the backup history up to DefaultMaxBackups; the short sleep keeps each backup's
        // time apart from the next.
        for (int i = 0; i < SaveSlot.DefaultMaxBackups; i++)
        {
            WorldJson.Save(WorldState.CreateCustom($"Backdrop {i}."), save);
            SaveSlot.BackupOnOpen(save);
            Thread.Sleep(5);
        }
        WorldJson.Save(WorldState.CreateCustom("The newest backdrop."), save);

        // ListBackups(save)[0] is expected to be the oldest backup, the one holding "Backdrop 0.".
        SaveSlot.RestoreBackup(SaveSlot.ListBackups(save)[0], save);

        Assert.Equal("Backdrop 0.", WorldJson.Load(save).Backdrop);
        // The number of backups stays at the maximum after a restore.
        Assert.Equal(SaveSlot.DefaultMaxBackups, SaveSlot.ListBackups(save).Count);
    }
}
