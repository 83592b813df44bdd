using Godot;
using Lorrotia.Brain.Session;
using Lorrotia.Core.Story;
using Lorrotia.Game.Boot;
using Lorrotia.Game.UI.Components;
using Lorrotia.Game.UI.Localization;
using Lorrotia.Game.UI.Screens;
using Lorrotia.Game.UI.Shell;

namespace Lorrotia.Game.Tests;

/// <summary>The Settings screen's jobs, each driven through its controls. PATH, the content folder and the
/// settings these tests change are put back afterwards (the harness sets the rest again).</summary>
public sealed class SettingsScreenTests : IDisposable
{
    private static readonly string Root = SaveSlot.FindRepoRoot(AppContext.BaseDirectory)!;
    private readonly string _path = System.Environment.GetEnvironmentVariable("PATH") ?? "";

    public void Dispose()
    {
        System.Environment.SetEnvironmentVariable("PATH", _path);
        System.Environment.SetEnvironmentVariable("LORROTIA_CONTENT", null);
        System.Environment.SetEnvironmentVariable("LORROTIA_SETTINGS", null);
        // Puts the chosen storyteller, helper, their models, text size and motion back to the
        // values the other tests expect.
        PlayerSettings.Update(s => { s.Storyteller = s.Helper = "claude"; s.StorytellerModel = "sonnet"; s.HelperModel = "haiku"; s.TextScale = 1; s.ReduceMotion = false; });
    }

    /// <summary>Opens the Settings screen and returns it.</summary>
    private static SettingsScreen Settings(RunningGame game)
    {
        AppShell.Instance.Open("settings");
        game.Frames(2);
        // Only a screen inside the tree counts, so Single fails if there is none or more than one.
        return game.All<SettingsScreen>().Single(s => s.IsInsideTree());
    }

    /// <summary>Presses the choice with this text in the option row with this label, as a click does.</summary>
    private static void Pick(RunningGame game, string row, string choice)
    {
        var option = game.All<OptionRow>(Settings(game)).First(r => game.All<Label>(r).Any(l => l.Text == row));
        // Setting ButtonPressed stands in for the click, and the settle then lets any turn or
        // rebuild it starts reach the screen.
        game.All<Button>(option).First(b => b.Text == choice).ButtonPressed = true;
        game.Settle();
    }

    /// <summary>
    /// Unlike RunningGame.Shown this also takes hidden labels and skips buttons and fields, listing
    /// every Label before every RichTextLabel.
    /// </summary>
    private static string Shown(RunningGame game, Node under) =>
        string.Join("\n", game.All<Label>(under).Select(l => l.Text).Concat(game.All<RichTextLabel>(under).Select(l => l.Text)));

    /// <summary>Puts the stand-in of the claude, codex and opencode programs first on PATH, so they are installed.</summary>
    private void InstallStandIns() =>
        System.Environment.SetEnvironmentVariable("PATH", Path.Combine(Root, "stubs", "StorytellerCli", "bin-path") + Path.PathSeparator + _path);

    [Fact]
    public void The_language_switch_changes_the_screens_and_the_world_text_and_back()
    {
        using var game = new RunningGame();
        var world = GameRoot.Instance.Session.World;

        // Switching language also switches text held in the world, such as the player's name, not
        // just the screens.
        Pick(game, UiStrings.LanguageLabel, "简体中文");
        Assert.Equal("zh", PlayerSettings.Current.Language);
        Assert.Equal("雷恩", world.Player.Name);
        Assert.Contains("语言", Shown(game, Settings(game)));
        Assert.Contains("雷恩", Shown(game, AppShell.Instance));
        AppShell.Instance.Open("story");
        game.Frames(2);
        Assert.Contains("雨从漆黑的海面", Shown(game, game.All<StoryScreen>().Single()));
        Assert.Equal("你要做什么？", game.All<StoryScreen>().Single().Composer.Placeholder);

        Pick(game, UiStrings.LanguageLabel, "English");
        Assert.Equal("Wren", world.Player.Name);
        Assert.Contains("Language", Shown(game, Settings(game)));
        AppShell.Instance.Open("story");
        game.Frames(2);
        Assert.Contains("Rain slants in", Shown(game, game.All<StoryScreen>().Single()));
        Assert.Equal("What do you do?", game.All<StoryScreen>().Single().Composer.Placeholder);
    }

    [Fact]
    public void Choosing_the_storyteller_and_the_helper_and_their_models_changes_the_sessions_transports()
    {
        InstallStandIns();
        using var game = new RunningGame();
        // RunningGame forces the offline storyteller; clearing it lets the picked choices pick the
        // transports as a player's settings would.
        System.Environment.SetEnvironmentVariable("LORROTIA_BRAIN", null); // as on a player's machine
        var session = GameRoot.Instance.Session;

        Pick(game, UiStrings.StorytellerLabel, "Codex");
        Assert.Equal("Codex (default)", session.BrainName);
        Assert.Contains("Now: Codex (default) tells the story", Shown(game, Settings(game)));
        Pick(game, UiStrings.StorytellerLabel, "Claude Code");
        // After a storyteller is chosen, its model choices are picked from the same row.
        Pick(game, UiStrings.StorytellerLabel, "opus");
        Assert.Equal("Claude Code (opus)", session.BrainName);
        Pick(game, UiStrings.HelperLabel, "OpenCode");
        Pick(game, UiStrings.HelperLabel, "opencode-go/kimi-k3");
        Assert.Equal("OpenCode (opencode-go/kimi-k3)", session.Jobs!.TransportName);
        Assert.Equal(("claude", "opus", "opencode", "opencode-go/kimi-k3"), (PlayerSettings.Current.Storyteller,
            PlayerSettings.Current.StorytellerModel, PlayerSettings.Current.Helper, PlayerSettings.Current.HelperModel));

        AppShell.Instance.Open("story");
        game.Type("I search the pier");
        Assert.Contains(session.World.Journal.Entries, e => e.Kind == EntryKind.Roll); // the stand-in rolled; offline never does

        // A new session is built from the saved settings, so it must come back with the same
        // storyteller and model.
        GameRoot.Instance.NewStory("thornwake"); // a new session reads the choice back from the settings
        game.Settle();
        Assert.Equal("Claude Code (opus)", GameRoot.Instance.Session.BrainName);
    }

    [Fact]
    public void Background_work_turns_the_sessions_jobs_on_and_off()
    {
        using var game = new RunningGame();
        var session = GameRoot.Instance.Session;

        Pick(game, UiStrings.BackgroundWorkLabel, UiStrings.On);
        Assert.True(PlayerSettings.Current.BackgroundJobs);
        // The helper name follows the offline storyteller that RunningGame forces.
        Assert.Equal("offline", session.HelperName);
        AppShell.Instance.Open("story");
        game.Type("I wait");
        // The wait covers both the session going idle and at least one finished job appearing in
        // the view's recent work.
        game.Until(() => session.WhenIdleAsync().IsCompleted && GameRoot.Instance.View.Background.Recent.Count > 0);
        game.Settle();
        Assert.Contains("offline works in the background", Shown(game, Settings(game)));
        Assert.Contains("Keeping the world ledger", Shown(game, Settings(game)));

        Pick(game, UiStrings.BackgroundWorkLabel, UiStrings.Off);
        Assert.False(PlayerSettings.Current.BackgroundJobs);
        Assert.Null(session.HelperName);
        Assert.Contains("no background helper works in the background", Shown(game, Settings(game)));
    }

    [Fact]
    public void Text_size_rebuilds_the_screens_at_the_chosen_size()
    {
        using var game = new RunningGame();
        Label Title() => game.All<Label>(Settings(game)).First(l => l.Text == UiStrings.TextSizeLabel);
        // The label is 27 at a text scale of 1; at 1.12 it becomes 30, as 27 × 1.12 = 30.24.
        Assert.Equal(27, Title().GetThemeFontSize("font_size"));

        Pick(game, UiStrings.TextSizeLabel, UiStrings.SizeLarger);
        Assert.Equal(1.12f, PlayerSettings.Current.TextScale);
        Assert.Equal(30, Title().GetThemeFontSize("font_size"));
        Assert.True(game.All<Button>(Settings(game)).Single(b => b.Text == UiStrings.SizeLarger).ButtonPressed);

        // Pointing the settings file at a folder makes saving fail, and the size change must still
        // apply to the screens.
        System.Environment.SetEnvironmentVariable("LORROTIA_SETTINGS", game.Home); // a folder: the settings can't be written there
        Pick(game, UiStrings.TextSizeLabel, UiStrings.SizeNormal);
        Assert.Equal(27, Title().GetThemeFontSize("font_size"));
    }

    [Fact]
    public void Margin_notes_show_and_hide_the_storys_rolls_and_changes()
    {
        InstallStandIns();
        using var game = new RunningGame();
        GameRoot.Instance.SetStoryteller("claude");
        game.Type("I search the pier");
        var roll = GameRoot.Instance.Session.World.Journal.Entries.Single(e => e.Kind == EntryKind.Roll);
        // The note is the label's parent control, found through the roll's text, and its
        // visibility is what the toggle switches.
        Control Note() => (Control)game.All<Label>(game.All<StoryScreen>().Single()).Single(l => l.Text == roll.Text).GetParent();
        Assert.True(Note().Visible);

        Pick(game, UiStrings.MarginNotesLabel, UiStrings.Off);
        Assert.False(PlayerSettings.Current.ShowMarginNotes);
        Assert.False(Note().Visible);
        Pick(game, UiStrings.MarginNotesLabel, UiStrings.On);
        Assert.True(Note().Visible);
    }

    [Fact]
    public void Reduce_motion_opens_screens_without_a_fade()
    {
        using var game = new RunningGame();
        AppShell.Instance.Open("people");
        // Checked before any frame runs, so the new screen is still faded in partway.
        Assert.True(AppShell.Instance.Host.Current!.Modulate.A < 1);

        Pick(game, UiStrings.ReduceMotionLabel, UiStrings.On);
        Assert.True(PlayerSettings.Current.ReduceMotion);
        AppShell.Instance.Open("inventory");
        Assert.Equal(1, AppShell.Instance.Host.Current!.Modulate.A);
    }

    [Fact]
    public void Begin_again_asks_first_and_starts_a_new_story_only_when_confirmed()
    {
        using var game = new RunningGame();
        game.Type("I wait");
        var session = GameRoot.Instance.Session;
        // Searches the whole tree, since the confirm dialog need not sit under the Settings
        // screen, and Single fails on a missing or repeated button.
        void Press(string text) { game.All<Button>().Single(b => b.Text == text).EmitSignal(BaseButton.SignalName.Pressed); game.Settle(); }

        Settings(game);
        Press(UiStrings.BeginAgain);
        Assert.Single(game.All<ConfirmDialog>());
        Press(UiStrings.NotNow);
        Assert.Empty(game.All<ConfirmDialog>());
        Assert.Same(session, GameRoot.Instance.Session);
        Assert.Equal("settings", AppShell.Instance.Host.CurrentId);

        Press(UiStrings.BeginAgain);
        Press(UiStrings.BeginConfirmBtn);
        var world = GameRoot.Instance.Session.World;
        Assert.NotSame(session, GameRoot.Instance.Session);
        Assert.DoesNotContain(world.Journal.Entries, e => e.Kind == EntryKind.Player);
        Assert.Contains(world.Journal.Entries, e => e.Kind == EntryKind.Narration);
        Assert.Equal("story", AppShell.Instance.Host.CurrentId);
        // The save being replaced is kept beside it, e.g. current.json becomes
        // current.previous.json.
        Assert.True(File.Exists(Path.ChangeExtension(GameRoot.Instance.SavePath, ".previous.json")));
    }

    [Fact]
    public void A_custom_story_begins_from_the_written_opening_and_an_empty_one_does_nothing()
    {
        using var game = new RunningGame();
        var session = GameRoot.Instance.Session;
        var begin = game.All<Button>(Settings(game)).Single(b => b.Text == UiStrings.BeginCustomBtn);

        // With no opening written, pressing begin shows no dialog and keeps the session.
        begin.EmitSignal(BaseButton.SignalName.Pressed);
        game.Settle();
        Assert.Empty(game.All<ConfirmDialog>());
        Assert.Same(session, GameRoot.Instance.Session);

        game.All<TextEdit>(Settings(game)).Single().Text = "A lamplighter on a frozen moon.";
        begin.EmitSignal(BaseButton.SignalName.Pressed);
        game.Settle();
        game.All<Button>(game.All<ConfirmDialog>().Single()).Single(b => b.Text == UiStrings.BeginConfirmBtn).EmitSignal(BaseButton.SignalName.Pressed);
        game.Settle();
        var world = GameRoot.Instance.Session.World;
        // The written opening becomes the world's backdrop, with a player whose id is "player".
        Assert.Equal(("A lamplighter on a frozen moon.", "player"), (world.Backdrop, world.PlayerId));
        Assert.Contains(world.Journal.Entries, e => e.Kind == EntryKind.Narration);
        Assert.Contains("Wanderer", Shown(game, AppShell.Instance));
    }

    [Fact]
    public void The_save_path_and_the_build_label_are_shown()
    {
        var release = Directory.CreateTempSubdirectory().FullName;
        // A release folder with a link to the repository's content and a release.json beside it;
        // the build label shown below is made from that file's version and builtAt.
        Directory.CreateSymbolicLink(Path.Combine(release, "content"), Path.Combine(Root, "content"));
        File.WriteAllText(Path.Combine(release, "release.json"), """{"version": "1.4.2", "builtAt": "2025-01-02"}""");
        System.Environment.SetEnvironmentVariable("LORROTIA_CONTENT", Path.Combine(release, "content"));
        using var game = new RunningGame();

        // The save sits in the test's own home folder, under saves/current.json.
        Assert.Equal(Path.Combine(game.Home, "saves", "current.json"), GameRoot.Instance.SavePath);
        Assert.Contains($"Saved after every turn to {GameRoot.Instance.SavePath} · Build 1.4.2 (2025-01-02)", Shown(game, Settings(game)));
    }
}
