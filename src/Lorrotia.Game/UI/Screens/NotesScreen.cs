/*
 * Lists the player's notes under tabs, filtered by a search box, and lets the player write, edit,
 * pin, archive and restore them. Fill counts notes per category for the tab labels, applies the
 * trimmed search, then picks Hub or List by the current tab, and those add rows to Body. The
 * editor panel sits hidden in TopBar; ToggleNewEditor and OpenEditor load it and set _editingId,
 * and SaveNote checks it, then closes it. Every edit, including the row buttons, goes out as a
 * WriteNote through GameScreen.Root.ApplyPlayerChange rather than by changing a NoteView.
 */
using System.Collections.Generic;
using System.Linq;
using Lorrotia.Core.Changes;
using Lorrotia.Core.Localization;
using Lorrotia.Core.Story;
using Lorrotia.Core.Views;
using Lorrotia.Game.UI.Components;
using Lorrotia.Game.UI.Localization;
using Lorrotia.Game.UI.Shell;
using Lorrotia.Game.UI.Theme;
using Godot;
using GameScreen = Lorrotia.Game.UI.Shell.GameScreen;
using static Lorrotia.Game.UI.Components.Ui;

namespace Lorrotia.Game.UI.Screens;

/// Ingredient Notes + Experience Archives + Hub Notes, unified. A note carries both a category and an
/// original date, so each shelf keeps its real-world dating while sharing one home.
public partial class NotesScreen : PageScreen
{
    private readonly TabStrip _tabs = new();
    private readonly LineEdit _search = new()
    {
        PlaceholderText = UiStrings.SearchNotesPlaceholder,
        ClearButtonEnabled = true,
        SizeFlagsHorizontal = SizeFlags.ExpandFill,
    };

    private readonly PanelContainer _editorPanel = new() { Visible = false };
    private readonly Label _editorHeading = Text(UiStrings.WriteNoteHeading, TextStyle.SectionTitle, true);
    private readonly LineEdit _titleEdit = new() { PlaceholderText = UiStrings.NoteTitlePlaceholder };
    private readonly Segmented _categoryPicker = new();
    private readonly LineEdit _ingredientsEdit = new() { PlaceholderText = UiStrings.IngredientsPlaceholder, Visible = false };
    private readonly TextEdit _bodyEdit = new()
    {
        PlaceholderText = UiStrings.NoteBodyPlaceholder,
        WrapMode = TextEdit.LineWrappingMode.Boundary,
        CustomMinimumSize = new Vector2(0f, 110f),
    };
    /// <summary>
    /// Starts empty and hidden; only SaveNote shows it, and each open or close of the editor hides
    /// it again.
    /// </summary>
    private readonly Label _editorError = Text("", TextStyle.Meta, true);

    /// The note being edited, or null when a new note is being written.
    private string? _editingId;

    public NotesScreen()
    {
        // These keys are the strings Fill switches on; any key it does not match falls into the
        // archive branch.
        _tabs.Add("all", UiStrings.TabAll);
        _tabs.Add("hub", UiStrings.TabHub, "hub");
        _tabs.Add("recipe", UiStrings.TabRecipes, "recipes");
        _tabs.Add("knowledge", UiStrings.TabKnowledge, "knowledge");
        _tabs.Add("archive", UiStrings.TabArchives, "archive");
        // Picking a tab or typing in the search box calls Refresh, so the list follows each
        // keystroke.
        _tabs.Selected += _ => Refresh();

        TopBar.AddChild(_tabs);

        _search.TextChanged += _ => Refresh();
        HBoxContainer searchRow = Ui.Row(10, new Icon("search", 20, Tokens.GoldDim), _search);
        searchRow.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        Button write = Button(UiStrings.WriteNoteBtn, "Outline", ToggleNewEditor);

        TopBar.AddChild(Ui.Row(12, searchRow, write));

        // The editor is built once and placed in TopBar, so it stays above the notes in Body.
        BuildEditor();
        TopBar.AddChild(_editorPanel);
    }

    protected override void Fill(GameView view)
    {
        IReadOnlyList<NoteView> all = view.Notes;
        // Counts come from the unfiltered list, so the numbers stay put while searching; with 3
        // recipe notes the tab reads "Recipes · 3", and with none just the name. The all and hub
        // tabs get no count.
        _tabs.SetLabel("recipe", Label(UiStrings.TabRecipes, all.Count(n => n.Category == NoteCategory.Recipe)));
        _tabs.SetLabel("knowledge", Label(UiStrings.TabKnowledge, all.Count(n => n.Category == NoteCategory.Knowledge)));
        _tabs.SetLabel("archive", Label(UiStrings.TabArchives, all.Count(n => n.Category == NoteCategory.Archive)));

        // An empty query reuses the full list as is; otherwise Matches builds a new filtered list.
        string query = _search.Text.Trim();
        IReadOnlyList<NoteView> filteredNotes = query.Length == 0
            ? all
            : all.Where(n => Matches(n, query)).ToList();

        switch (_tabs.Current)
        {
            case "hub":
                Hub(view, filteredNotes, query);
                break;
            case "all":
                // The all tab leaves out archived notes, which show only on their own tab, and is
                // the only list that shows category tags.
                List(filteredNotes.Where(n => n.Category != NoteCategory.Archive), true,
                    query.Length > 0 ? UiStrings.EmptySearch : UiStrings.EmptyAllNotes);
                break;
            case "recipe":
                List(filteredNotes.Where(n => n.Category == NoteCategory.Recipe), false,
                    query.Length > 0 ? UiStrings.EmptyRecipesSearch : UiStrings.EmptyRecipes);
                break;
            case "knowledge":
                List(filteredNotes.Where(n => n.Category == NoteCategory.Knowledge), false,
                    query.Length > 0 ? UiStrings.EmptySearch : UiStrings.EmptyKnowledge);
                break;
            // Covers "archive" and any other tab key.
            default:
                List(filteredNotes.Where(n => n.Category == NoteCategory.Archive), false,
                    query.Length > 0 ? UiStrings.EmptyArchivesSearch : UiStrings.EmptyArchives);
                break;
        }
    }

    private void BuildEditor()
    {
        StyleBoxFlat panel = ThemeFactory.Flat(Tokens.Surface, 18, Tokens.Line);
        panel.ContentMarginLeft = 22;
        panel.ContentMarginRight = 22;
        panel.ContentMarginTop = 18;
        panel.ContentMarginBottom = 18;
        _editorPanel.AddThemeStyleboxOverride("panel", panel);

        // Only hub, recipe and knowledge can be written; there is no archive choice, and knowledge
        // is the default.
        _categoryPicker
            .Add("hub", UiStrings.CatHub, true)
            .Add("recipe", UiStrings.CatRecipe, true)
            .Add("knowledge", UiStrings.CatKnowledge, true)
            .Select("knowledge");
        // The ingredients field shows only while recipe is picked.
        _categoryPicker.Changed += value => _ingredientsEdit.Visible = value == "recipe";

        Button save = Button(UiStrings.SaveNote, "Outline", SaveNote);
        Button cancel = Button(UiStrings.Cancel, "Ghost", CloseEditor);
        HBoxContainer actions = Ui.Row(12, save, cancel);
        actions.SizeFlagsHorizontal = SizeFlags.ShrinkBegin;

        _editorError.Visible = false;

        _editorPanel.AddChild(Column(12, _editorHeading, _titleEdit, _categoryPicker, _ingredientsEdit, _bodyEdit, _editorError, actions));
    }

    private void ToggleNewEditor()
    {
        // Pressing Write while a new note is open closes it; while an existing note is open, it
        // switches to a blank new note instead.
        if (_editorPanel.Visible && _editingId == null)
        {
            CloseEditor();
            return;
        }

        _editingId = null;
        _editorHeading.Text = UiStrings.WriteNoteHeading;
        _titleEdit.Text = "";
        _bodyEdit.Text = "";
        _ingredientsEdit.Text = "";
        // A new note takes the current tab's category when the picker offers it; the all and
        // archive tabs fall back to knowledge.
        string category = _tabs.Current is "hub" or "recipe" or "knowledge" ? _tabs.Current : "knowledge";
        _categoryPicker.Select(category);
        _ingredientsEdit.Visible = category == "recipe";
        _editorError.Visible = false;
        _editorPanel.Visible = true;
        _titleEdit.GrabFocus();
    }

    private void OpenEditor(NoteView note)
    {
        _editingId = note.Id;
        _editorHeading.Text = UiStrings.EditNoteHeading;
        _titleEdit.Text = note.Title;
        // With no archive choice in the picker, an archived note opens under knowledge, and saving
        // it sends Knowledge.
        string category = note.Category switch
        {
            NoteCategory.Hub => "hub",
            NoteCategory.Recipe => "recipe",
            _ => "knowledge",
        };
        _categoryPicker.Select(category);
        _ingredientsEdit.Visible = category == "recipe";
        // Joins with the same marks SaveNote splits on, so the ingredients survive an edit and
        // save unchanged.
        _ingredientsEdit.Text = string.Join(Loc.IsChinese ? "、" : ", ", note.Ingredients);
        _bodyEdit.Text = note.Text;
        _editorError.Visible = false;
        _editorPanel.Visible = true;
        _titleEdit.GrabFocus();
    }

    private void CloseEditor()
    {
        // Only resets state and hides the panel; the field texts stay until ToggleNewEditor or
        // OpenEditor overwrites them.
        _editingId = null;
        _editorError.Visible = false;
        _editorPanel.Visible = false;
    }

    private void SaveNote()
    {
        string title = _titleEdit.Text.Trim();
        string body = _bodyEdit.Text.Trim();
        // The title is checked first: with both empty, only the title error shows and the title
        // field takes focus.
        if (title.Length == 0 || body.Length == 0)
        {
            _editorError.Text = title.Length == 0 ? UiStrings.ErrMissingTitle : UiStrings.ErrMissingBody;
            _editorError.Visible = true;
            if (title.Length == 0) _titleEdit.GrabFocus();
            else _bodyEdit.GrabFocus();
            return;
        }

        NoteCategory category = _categoryPicker.Value switch
        {
            "hub" => NoteCategory.Hub,
            "recipe" => NoteCategory.Recipe,
            _ => NoteCategory.Knowledge,
        };
        // Splits on ASCII, fullwidth and ideographic commas; with both flags, "flour, 、egg" gives
        // "flour" and "egg", since the blank middle part is trimmed to nothing and dropped. Other
        // categories send an empty list.
        List<string> ingredients = category == NoteCategory.Recipe
            ? _ingredientsEdit.Text.Split([',', '，', '、'], System.StringSplitOptions.RemoveEmptyEntries | System.StringSplitOptions.TrimEntries).ToList()
            : new List<string>();

        // A new note has no _editingId and is sent with an empty Id; an edit sends the existing
        // one.
        GameScreen.Root.ApplyPlayerChange(new WriteNote
        {
            Id = _editingId ?? "",
            Title = title,
            Text = body,
            Category = category,
            Ingredients = ingredients,
            Source = NoteSource.Player,
        });
        CloseEditor();
    }

    private void Hub(GameView view, IReadOnlyList<NoteView> filteredNotes, string query)
    {
        // Only threads whose status is "Open" are shown; the search matches their title or latest
        // note ignoring case, and a thread with no latest note matches only by title.
        List<ThreadView> threads = view.Threads
            .Where(t => t.Status == "Open" && (query.Length == 0
                || t.Title.Contains(query, System.StringComparison.OrdinalIgnoreCase)
                || (t.LatestNote?.Contains(query, System.StringComparison.OrdinalIgnoreCase) ?? false)))
            .ToList();
        if (threads.Count > 0)
        {
            Section(UiStrings.SectionWhatIMeanToDo);
            foreach (ThreadView t in threads)
                Body.AddChild(new EntryRow(t.Title, t.LatestNote ?? "", "", "", "candle"));
        }

        List<NoteView> hubNotes = filteredNotes.Where(n => n.Category == NoteCategory.Hub).ToList();
        if (hubNotes.Count > 0)
        {
            // The 34 spacing applies only when the thread section sits above.
            Section(UiStrings.SectionOnMyMind, threads.Count > 0 ? 34 : 0);
            foreach (NoteView n in hubNotes)
                Body.AddChild(Row(n, false));
        }

        // The empty state appears only when both sections are empty, with a search icon and text
        // if a query is active.
        if (threads.Count == 0 && hubNotes.Count == 0)
            Body.AddChild(new EmptyState(query.Length > 0 ? "search" : "hub",
                query.Length > 0 ? UiStrings.EmptySearch : UiStrings.EmptyHub));
    }

    private void List(IEnumerable<NoteView> notes, bool showCategory, string empty)
    {
        List<NoteView> shown = notes.ToList();
        if (shown.Count == 0)
        {
            // Reads the search box directly to pick the icon, while the caller has already chosen
            // the message text.
            Body.AddChild(new EmptyState(_search.Text.Trim().Length > 0 ? "search" : "feather", empty));
            return;
        }
        foreach (NoteView n in shown) Body.AddChild(Row(n, showCategory));
    }

    private Control Row(NoteView n, bool showCategory)
    {
        // Pinned wins over the category tag, and the category tag appears only where showCategory
        // is set.
        string category = n.Pinned ? UiStrings.TagPinned : showCategory ? UiStrings.NoteCategoryTag(n.Category) : "";
        // Blank parts are dropped before joining, so a player note with no date shows only the
        // my-note mark, and a game note with no date shows nothing.
        string when = string.Join(" · ", new[] { n.When, n.Source == NoteSource.Player ? UiStrings.MyNoteMeta : "" }
            .Where(s => s.Length > 0));
        EntryRow row = new EntryRow(n.Title, n.Text, category, when);

        if (n.Ingredients.Count > 0)
            row.With(Text(UiStrings.NeedsIngredients(string.Join(Loc.IsChinese ? "、" : ", ", n.Ingredients)), TextStyle.EntryBody, true));
        if (n.Tags.Count > 0)
            row.With(Text(UiStrings.TagsLine(string.Join(" · ", n.Tags)), TextStyle.Meta, true));

        // Each button sends a WriteNote carrying only the Id, the one field it changes and the
        // note's Source; the lambdas keep the NoteView from this render.
        HBoxContainer actions = Ui.Row(12,
            Button(n.Pinned ? UiStrings.Unpin : UiStrings.Pin, "Ghost", () => GameScreen.Root.ApplyPlayerChange(new WriteNote
            {
                Id = n.Id, Pinned = !n.Pinned, Source = n.Source,
            })),
            Button(UiStrings.Edit, "Ghost", () => OpenEditor(n)),
            n.Category == NoteCategory.Archive
                ? Button(UiStrings.Restore, "Ghost", () => GameScreen.Root.ApplyPlayerChange(new WriteNote
                {
                    Id = n.Id, Category = NoteCategory.Knowledge, Source = n.Source,
                }))
                : Button(UiStrings.Archive, "Ghost", () => GameScreen.Root.ApplyPlayerChange(new WriteNote
                {
                    Id = n.Id, Archive = true, Source = n.Source,
                })));
        actions.SizeFlagsHorizontal = SizeFlags.ShrinkBegin;

        row.With(Margin(actions, -8, 2, 0, 0));
        return row;
    }

    /// <summary>
    /// Searches title, text, About, tags and ingredients with ordinal ignore-case matching; the tab
    /// filter is applied afterwards in Fill.
    /// </summary>
    private static bool Matches(NoteView n, string query) =>
        n.Title.Contains(query, System.StringComparison.OrdinalIgnoreCase)
        || n.Text.Contains(query, System.StringComparison.OrdinalIgnoreCase)
        || n.About.Contains(query, System.StringComparison.OrdinalIgnoreCase)
        || n.Tags.Any(t => t.Contains(query, System.StringComparison.OrdinalIgnoreCase))
        || n.Ingredients.Any(i => i.Contains(query, System.StringComparison.OrdinalIgnoreCase));

    /// A tab label that always carries its count.
    private static string Label(string name, int count) => count <= 0 ? name : $"{name} · {count}";
}
