/*
 * Runs the CLI-backed storytellers from Providers against a stub program, found by putting
 * stubs/StorytellerCli/bin-path first on PATH. The stub writes one JSON line per run to the file
 * named by LORROTIA_STUB_LOG, and Runs reads that file back. The tests set LORROTIA_STUB_FAIL to
 * make a named phase fail and LORROTIA_STUB_DELAY to stall a run. The constructor sets PATH, the
 * log variable and English; Dispose restores PATH and clears all three variables. Because this is
 * process-wide state, the class runs in its own non-parallel collection.
 */
using System.Diagnostics;
using System.Text.Json;
using Lorrotia.Brain.Packs;
using Lorrotia.Brain.Prompts;
using Lorrotia.Brain.Session;
using Lorrotia.Brain.Transport;
using Lorrotia.Core.Localization;
using Lorrotia.Core.Rules;
using Lorrotia.Core.Story;

namespace Lorrotia.Tests;

/// <summary>These tests change PATH, the stand-in's variables and the game language: they run alone.</summary>
[CollectionDefinition(nameof(CliStorytellerTests), DisableParallelization = true)]
public class CliStorytellerCollection;

/// <summary>The Claude Code, Codex and OpenCode storytellers, run through the stand-in in stubs/StorytellerCli.</summary>
[Collection(nameof(CliStorytellerTests))]
public sealed class CliStorytellerTests : IDisposable
{
    /// <summary>
    /// The repo root is searched for upward from the test binary's folder; if none is found, the
    /// Path.Combine on the next line throws while the type initialises.
    /// </summary>
    private static readonly string Root = SaveSlot.FindRepoRoot(AppContext.BaseDirectory)!;
    private static readonly string Stubs = Path.Combine(Root, "stubs", "StorytellerCli", "bin-path");
    private readonly string _path = Environment.GetEnvironmentVariable("PATH") ?? "";
    /// <summary>
    /// Each test instance gets a fresh log file, so Runs sees only this test's runs, and a file not
    /// yet written reads as no runs.
    /// </summary>
    private readonly string _log = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".jsonl");
    private readonly WorldPack _pack = ContentLibrary.Find(Root).Pack("thornwake");

    public CliStorytellerTests()
    {
        Loc.Current = GameLanguage.English;
        // Prepending puts the stub ahead of any real program with the same name, while the rest of
        // PATH stays usable.
        Environment.SetEnvironmentVariable("PATH", Stubs + Path.PathSeparator + _path);
        Environment.SetEnvironmentVariable("LORROTIA_STUB_LOG", _log);
    }

    public void Dispose()
    {
        // The language is reset again so a test that switched it does not leak into the next one.
        Loc.Current = GameLanguage.English;
        Environment.SetEnvironmentVariable("PATH", _path);
        foreach (string name in new[] { "LORROTIA_STUB_LOG", "LORROTIA_STUB_FAIL", "LORROTIA_STUB_DELAY" })
            Environment.SetEnvironmentVariable(name, null);
    }

    /// <summary>
    /// Seed 7 keeps the rolls fixed; the helper transport is optional and is handed to GameSession
    /// as given.
    /// </summary>
    private GameSession Session(IModelTransport storyteller, IModelTransport? helper = null) =>
        new(_pack.LoadStartWorld(), _pack, storyteller, new SeededRandom(7), helper);

    /// <summary>What the stand-in recorded of each run: program, model, phase, pid.</summary>
    private List<JsonElement> Runs() => File.Exists(_log)
        ? File.ReadAllLines(_log).Select(line => JsonDocument.Parse(line).RootElement).ToList()
        : [];

    [Theory]
    [InlineData(Providers.Claude)]
    [InlineData(Providers.Codex)]
    [InlineData(Providers.OpenCode)]
    public void Describe_sees_a_program_installed_only_when_it_is_found(string id)
    {
        Assert.True(Providers.Describe(id).Installed);

        // A fresh empty directory as the whole PATH hides the stub, so Installed must turn false.
        Environment.SetEnvironmentVariable("PATH", Directory.CreateTempSubdirectory().FullName);
        Assert.False(Providers.Describe(id).Installed);
    }

    [Theory]
    [InlineData(Providers.Claude, "opus", "opus")]
    [InlineData(Providers.Codex, "default", null)]
    [InlineData(Providers.OpenCode, "opencode-go/kimi-k3", "opencode-go/kimi-k3")]
    public async Task A_turn_plays_through_the_program_with_the_chosen_model(string id, string model, string? passed)
    {
        using var session = Session(Providers.Create(id, model));

        await session.StartAsync();
        var turn = await session.SubmitAsync("I look along the quay for my sister's boat");

        Assert.Null(turn!.Error);
        Assert.StartsWith("At Thornwake Harbor, you look along the quay for your sister's boat.", turn.Narration.Narration);
        Assert.NotEmpty(session.View.Actions);
        // StartAsync plays the opening narration, then the typed turn runs intent and then
        // narrate, giving three runs in that order.
        Assert.Equal(["narrate", "intent", "narrate"], Runs().Select(run => run.GetProperty("phase").GetString()));
        // Every recorded run must name the provider id as the program and carry the expected
        // model.
        Assert.All(Runs(), run => Assert.Equal((id, passed), (run.GetProperty("program").GetString(), run.GetProperty("model").GetString())));
    }

    [Theory]
    [InlineData(Providers.Claude)]
    [InlineData(Providers.Codex)]
    [InlineData(Providers.OpenCode)]
    public async Task A_background_job_runs_through_the_program_as_the_helper(string id)
    {
        // The storyteller is the offline transport, so only the background job goes through the
        // program.
        using var session = Session(ScriptedTransport.Offline(), Providers.Create(id));

        await session.StartAsync();
        // WhenIdleAsync waits for the background jobs, so their results and log lines are present
        // before the checks.
        await session.WhenIdleAsync();

        Assert.Contains(session.View.Background.Recent, line => line.Status == "done" && line.Detail.StartsWith("Ledger checked after: "));
        Assert.Contains(session.World.Facts.Values, fact => fact.EndsWith("was last seen at Thornwake Harbor."));
        Assert.Contains(Runs(), run => run.GetProperty("program").GetString() == id && run.GetProperty("phase").GetString() == "state-keeper");
    }

    [Fact]
    public async Task A_language_switch_translates_through_the_program()
    {
        using var session = Session(Providers.Create(Providers.OpenCode));
        await session.StartAsync();

        await session.SetLanguageAsync(GameLanguage.SimplifiedChinese);

        Assert.Contains(session.World.Journal.Entries, entry => entry.Kind == EntryKind.Narration && entry.Text.StartsWith("【译】Thornwake Harbor."));
        Assert.Contains(Runs(), run => run.GetProperty("phase").GetString() == "translate");
    }

    [Fact]
    public async Task A_failing_program_ends_in_the_warning_line_and_in_the_job_log()
    {
        using var session = Session(Providers.Create(Providers.Claude), Providers.Create(Providers.Codex));
        // Only the narrate phase is told to fail, so the opening fails while the helper is still
        // able to run.
        Environment.SetEnvironmentVariable("LORROTIA_STUB_FAIL", "narrate");

        var turn = await session.StartAsync();

        Assert.Contains("exited with code 1", turn!.Error);
        Assert.Equal((EntryKind.Warning, "The storyteller lost the thread. Try that again."),
            (session.World.Journal.Entries[^1].Kind, session.World.Journal.Entries[^1].Text));
        // A failed opening leaves no actions to offer.
        Assert.Empty(session.View.Actions);

        // Now narration works again and only the state-keeper job fails, so the failure shows in
        // the background log rather than in the turn.
        Environment.SetEnvironmentVariable("LORROTIA_STUB_FAIL", "state-keeper");
        await session.SubmitAsync("I wait by the water");
        await session.WhenIdleAsync();

        Assert.Contains(session.View.Background.Recent, line => line.Status == "failed"
            && line.Detail.Contains("exited with code 1") && line.Detail.Contains("told to fail (state-keeper)"));
    }

    [Fact]
    public async Task A_cancelled_turn_ends_the_program()
    {
        using var session = Session(Providers.Create(Providers.Claude));
        Environment.SetEnvironmentVariable("LORROTIA_STUB_DELAY", "30");
        using var cancel = new CancellationTokenSource();

        var turn = session.StartAsync(cancel.Token);
        while (Runs().Count == 0) await Task.Delay(50);
        cancel.Cancel();

        // The ten-second limit is well under the 30-second delay, so passing here shows that
        // cancelling ended the run early.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => turn.WaitAsync(TimeSpan.FromSeconds(10)));   // not the stand-in's 30 s
        int pid = Runs()[0].GetProperty("pid").GetInt32();
        // GetProcessById throws ArgumentException when no process has that id, which shows the
        // program was ended.
        Assert.Throws<ArgumentException>(() => Process.GetProcessById(pid));
    }
}
