/*
 * Checks the Notes screen through its controls: the new-note form resets its category when
 * reopened, refuses a missing title or a blank body with an error, saves a player note under the
 * Knowledge tab, and the note can be found by search, edited in place, pinned and unpinned,
 * archived and restored. The note's own fields and the text shown on screen are both checked after
 * each step.
 */
using Godot;
using Lorrotia.Core.Story;
using Lorrotia.Game.Boot;
using Lorrotia.Game.UI.Components;
using Lorrotia.Game.UI.Localization;
using Lorrotia.Game.UI.Shell;

namespace Lorrotia.Game.Tests;

public class NotesTests
{
    [Fact]
    public void A_note_is_written_searched_edited_pinned_archived_and_restored_and_an_empty_one_is_refused()
    {
        using var game = new RunningGame();
        var notes = GameRoot.Instance.Session.World.Notes;
        AppShell.Instance.Open("notes");
        game.Settle();
        var screen = AppShell.Instance.Host.Current!;
        LineEdit Field(string placeholder) => game.All<LineEdit>(screen).Single(e => e.PlaceholderText == placeholder);
        var body = game.All<TextEdit>(screen).Single();

        var picker = game.All<Segmented>(screen).Single();
        // The first press opens the form and the recipe category is chosen in it; the next two
        // close and reopen the form.
        game.Press(screen, UiStrings.WriteNoteBtn);
        game.All<Button>(picker).Single(b => b.Text == UiStrings.CatRecipe).ButtonPressed = true;
        game.Press(screen, UiStrings.WriteNoteBtn);
        game.Press(screen, UiStrings.WriteNoteBtn); // closed and opened again: the tab's category, alone
        Assert.Equal([UiStrings.CatKnowledge], game.All<Button>(picker).Where(b => b.ButtonPressed).Select(b => b.Text));
        body.Text = "Sefa keeps the harbor book.";
        game.Press(screen, UiStrings.SaveNote);
        // Without a title nothing is saved, even though the body has text.
        Assert.Empty(notes);
        Assert.Contains(UiStrings.ErrMissingTitle, game.Shown(screen));
        Field(UiStrings.NoteTitlePlaceholder).Text = "The harbor book";
        // A body of one space counts as empty, so the save is refused again.
        body.Text = " ";
        game.Press(screen, UiStrings.SaveNote);
        Assert.Empty(notes);
        Assert.Contains(UiStrings.ErrMissingBody, game.Shown(screen));

        body.Text = "Sefa keeps the harbor book.";
        game.Press(screen, UiStrings.SaveNote);
        var note = Assert.Single(notes);
        Assert.Equal((NoteCategory.Knowledge, NoteSource.Player), (note.Category, note.Source));
        Assert.Contains("Sefa keeps the harbor book.", game.Shown(screen));
        Assert.Contains($"{UiStrings.TabKnowledge} · 1", game.Shown(screen));

        var search = Field(UiStrings.SearchNotesPlaceholder);
        search.Text = "lighthouse";
        // Setting Text from code does not emit TextChanged, so the signal is sent by hand to make
        // the screen filter.
        search.EmitSignal(LineEdit.SignalName.TextChanged, search.Text);
        Assert.Contains(UiStrings.EmptySearch, game.Shown(screen));
        Assert.DoesNotContain("The harbor book", game.Shown(screen));
        // A match in other letter case still finds the note.
        search.Text = "HARBOR";
        search.EmitSignal(LineEdit.SignalName.TextChanged, search.Text);
        Assert.Contains("The harbor book", game.Shown(screen));

        // Edit fills the form from the note, and saving replaces its text rather than adding a
        // second note.
        game.Press(screen, UiStrings.Edit);
        Assert.Equal("The harbor book", Field(UiStrings.NoteTitlePlaceholder).Text);
        body.Text = "Sefa hides the harbor book.";
        game.Press(screen, UiStrings.SaveNote);
        Assert.Equal("Sefa hides the harbor book.", Assert.Single(notes).Text);
        Assert.Contains("Sefa hides the harbor book.", game.Shown(screen));

        game.Press(screen, UiStrings.Pin);
        Assert.True(note.Pinned);
        Assert.Contains(UiStrings.TagPinned, game.Shown(screen));
        game.Press(screen, UiStrings.Unpin);
        Assert.False(note.Pinned);
        // After unpinning, the Pin button's text appears again as a whole line of the shown text.
        Assert.Contains(UiStrings.Pin, game.Shown(screen).Split('\n'));

        game.Press(screen, UiStrings.Archive);
        Assert.Equal(NoteCategory.Archive, note.Category);
        Assert.DoesNotContain("The harbor book", game.Shown(screen));
        Assert.Contains($"{UiStrings.TabArchives} · 1", game.Shown(screen));
        // The Archives tab is chosen by its button, whose text starts with the tab name and goes
        // on with the count.
        game.All<Button>(screen).Single(b => b.Text.StartsWith(UiStrings.TabArchives)).ButtonPressed = true;
        game.Press(screen, UiStrings.Restore);
        Assert.Equal(NoteCategory.Knowledge, note.Category);
        Assert.Contains($"{UiStrings.TabKnowledge} · 1", game.Shown(screen));
        // Restore puts the note back in Knowledge, and the note leaves the Archives list being
        // shown.
        Assert.DoesNotContain("The harbor book", game.Shown(screen));
    }
}
