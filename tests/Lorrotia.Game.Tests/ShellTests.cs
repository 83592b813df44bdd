/*
 * Drives the running game's shell through its nav bar, hotkeys and header. It checks that each
 * screen can be opened, that Escape returns to the story, that the header shows the player, and
 * that new notes and chapters appear as whispers. Each test builds a RunningGame, disposes it at
 * the end, and reads the live node tree through game.All and game.Shown.
 */
using Godot;
using Lorrotia.Core.Changes;
using Lorrotia.Core.Story;
using Lorrotia.Game.Boot;
using Lorrotia.Game.UI.Components;
using Lorrotia.Game.UI.Localization;
using Lorrotia.Game.UI.Shell;

namespace Lorrotia.Game.Tests;

public class ShellTests
{
    [Fact]
    public void Each_nav_button_and_its_hotkey_open_the_screen_and_escape_goes_back_to_the_story()
    {
        using var game = new RunningGame();
        var host = AppShell.Instance.Host;
        var buttons = game.All<IconButton>(game.All<NavBar>().Single()).ToList();
        foreach (var entry in ScreenCatalog.All)
        {
            // Buttons are found by tooltip, which must be the entry title, two spaces, then
            // "(Ctrl+N)". Any change to that format makes Single throw here.
            var button = buttons.Single(b => b.TooltipText == $"{entry.Title}  (Ctrl+{entry.Hotkey})");
            button.EmitSignal(BaseButton.SignalName.Pressed);
            // One frame lets the screen host apply the switch before the current id and the
            // visible screen are checked.
            game.Frames(1);
            Assert.Equal(entry.Id, host.CurrentId);
            Assert.True(button.Active);
            Assert.Equal(entry.Id, host.GetChildren().OfType<GameScreen>().Single(s => s.IsVisibleInTree()).Name.ToString());

            game.Press(Key.Escape);
            Assert.Equal("story", host.CurrentId);
            // Key.Key1 + Hotkey - 1 maps hotkey 1 to Key1 and hotkey 3 to Key3, so each hotkey
            // must be a 1-based digit.
            game.Press(Key.Key1 + entry.Hotkey - 1, ctrl: true);
            Assert.Equal(entry.Id, host.CurrentId);
            // Ctrl+1 returns to the first screen, so the next catalog entry starts from a known
            // state.
            game.Press(Key.Key1, ctrl: true);
        }
    }

    [Fact]
    public void The_header_shows_the_player_and_new_notes_and_chapters_arrive_as_whispers()
    {
        using var game = new RunningGame();
        var world = GameRoot.Instance.Session.World;
        var header = game.Shown(game.All<PlayerIdentity>().Single());
        Assert.Equal($"{world.Player.Name}\n{world.Player.Title}", header);

        // The chapter is added before the note, so both whispers are pending when Settle runs. The
        // expected order is still the note first, then the chapter numbered "I".
        Assert.True(world.Chronicle.TryAdd(new Chapter { Title = "Salt", Synopsis = "It rained.", FirstSeq = 0, LastSeq = 1 }));
        GameRoot.Instance.ApplyPlayerChange(new WriteNote { Title = "Tide tables", Text = "High water at two." });
        game.Settle();

        Assert.Contains(world.Notes, n => n is { Title: "Tide tables", Source: NoteSource.Ai });
        var whispers = game.All<Whisper>().Select(w => game.Shown(w)).ToList();
        Assert.Equal([UiStrings.WhisperNoted("Tide tables"), UiStrings.WhisperChapter("I", "Salt")], whispers);
    }
}
