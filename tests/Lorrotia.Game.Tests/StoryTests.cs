/*
 * Exercises the story screen of a running game: sending turns from the composer, redirecting a
 * stray keystroke into it, the eased wheel scroll, pack art named by a narration, and the chapter
 * book that takes the place of folded lines. Results are checked against the world's journal,
 * against the drawn controls, or against both.
 */
using Godot;
using Lorrotia.Brain.Transport;
using Lorrotia.Core.Story;
using Lorrotia.Game.Boot;
using Lorrotia.Game.UI.Components;
using Lorrotia.Game.UI.Localization;
using Lorrotia.Game.UI.Screens;

namespace Lorrotia.Game.Tests;

public class StoryTests
{
    [Fact]
    public void The_composer_sends_a_turn_by_its_button_and_by_enter()
    {
        using var game = new RunningGame();
        var story = game.All<StoryScreen>().Single();
        var input = game.All<ComposerInput>(story).Single();

        input.Text = "I knock on the door";
        game.All<Button>(story.Composer).Single().EmitSignal(BaseButton.SignalName.Pressed);
        // Settle lets the first turn finish before the composer is reused; the second line is then
        // set into the cleared input.
        game.Settle();
        input.Text = "I wait";
        game.Press(Key.Enter);
        game.Settle();

        var typed = GameRoot.Instance.Session.World.Journal.Entries.Where(e => e.Kind == EntryKind.Player).Select(e => e.Text);
        Assert.Equal(["I knock on the door", "I wait"], typed);
        // Drawn player lines must match the journal's player entries in order, and the input must
        // be empty after sending.
        Assert.Equal(["I knock on the door", "I wait"], game.All<PlayerActionLine>(story).Select(l => l.Text));
        Assert.Equal("", input.Text);
    }

    [Fact]
    public void A_key_pressed_with_nothing_focused_starts_a_line_in_the_composer()
    {
        using var game = new RunningGame();
        var input = game.All<ComposerInput>().Single();
        // Focus is dropped first, so the key press finds no focused control and has to be routed
        // to the composer.
        input.ReleaseFocus();

        // Both the key and its unicode character are given; the composer is expected to gain focus
        // and start with that character.
        game.Press(Key.I, unicode: 'I');
        Assert.True(input.HasFocus());
        Assert.Equal("I", input.Text);
        game.Type(" whistle");

        Assert.Contains(GameRoot.Instance.Session.World.Journal.Entries, e => e is { Kind: EntryKind.Player, Text: "I whistle" });
    }

    [Fact]
    public void A_wheel_notch_glides_the_story_up_by_one_step()
    {
        using var game = new RunningGame();
        game.Type("I wait");
        // Sixty frames let the new narration lay out and the scroll settle at the bottom before
        // its position is read.
        game.Frames(60);
        var scroll = game.All<SmoothScroll>(game.All<StoryScreen>().Single()).Single();
        int bottom = scroll.ScrollVertical;

        scroll._GuiInput(new InputEventMouseButton { ButtonIndex = MouseButton.WheelUp, Pressed = true });
        // The release is sent as well, so a full press and release must move by one step, not two.
        scroll._GuiInput(new InputEventMouseButton { ButtonIndex = MouseButton.WheelUp }); // the notch's release
        game.Frames(60);

        // If bottom were 1000 and WheelStep 120, the position would have to land between 880 and
        // 886. Easing may stop a few pixels short but must not overshoot.
        Assert.InRange(scroll.ScrollVertical, bottom - SmoothScroll.WheelStep, bottom - SmoothScroll.WheelStep + 6); // eased to within a few pixels
    }

    [Fact]
    public void A_narration_naming_pack_art_shows_the_picture()
    {
        using var game = new RunningGame();
        // The scripted storyteller answers the intent phase with a bare summary, and every other
        // phase with narration naming the image "harbor_night".
        GameRoot.Instance.Session.SetStoryteller(new ScriptedTransport(r => r.Phase == BrainPhase.Intent
            ? """{"summary": "looks"}""" : """{"narration": "Fog lies on the black water.", "image": "harbor_night"}"""));

        game.Type("I look at the harbor");
        // Ninety frames give the art time to load and fade in, since the last check wants full
        // opacity.
        game.Frames(90);

        Assert.Equal("harbor_night", GameRoot.Instance.Session.World.Journal.Entries[^1].Image);
        var art = game.All<SceneArt>().Single();
        var picture = game.All<TextureRect>(art).Single().Texture;
        Assert.NotNull(picture);
        // The scene must show the very texture GameRoot hands out for that name, not a separately
        // loaded copy.
        Assert.Same(GameRoot.Instance.ArtTexture("harbor_night"), picture);
        Assert.Equal(1f, art.Modulate.A);
    }

    [Fact]
    public void The_chapter_book_shows_the_chronicle_s_chapters_above_the_story()
    {
        using var game = new RunningGame();
        var world = GameRoot.Instance.Session.World;
        Assert.Empty(game.All<ChapterCard>());

        // The chapter covers seqs 0 to 1, so the opening is folded into the book and its first
        // paragraph must not be drawn as a story line.
        world.Chronicle.TryAdd(new Chapter { Title = "Salt", Description = "Rain.", Synopsis = "You came ashore.", FirstSeq = 0, LastSeq = 1 });
        game.Type("I wait");

        var story = game.All<StoryScreen>().Single();
        var book = game.Shown(story);
        // The book opens with its heading, then the chapter numeral "I", then the title,
        // description and synopsis in that order.
        Assert.StartsWith($"{UiStrings.TheStorySoFar}\nI\n", book);
        Assert.Contains("Salt\nRain.\nYou came ashore.", book);
        Assert.DoesNotContain(world.Journal.Entries[0].Text.Split("\n\n")[0], book);
    }

    [Fact]
    public void A_chapter_that_folds_every_drawn_line_leaves_no_gap_above_the_next_first_line()
    {
        using var game = new RunningGame();
        var world = GameRoot.Instance.Session.World;
        // LastSeq is the journal's last seq, so every line drawn before the turn is folded into
        // the chapter.
        world.Chronicle.TryAdd(new Chapter { Title = "Salt", Synopsis = "You came ashore.", FirstSeq = 0, LastSeq = world.Journal.LastSeq });

        game.Type("I wait");

        var first = game.All<PlayerActionLine>(game.All<StoryScreen>().Single()).Single();
        // The new player line must sit at the top of its parent. A gap would mean the folded rows
        // still took up space when it was placed.
        Assert.Equal(((Control)first.GetParent()).GlobalPosition.Y, first.GlobalPosition.Y); // the new first row, drawn while the folded rows were still freeing
    }
}
