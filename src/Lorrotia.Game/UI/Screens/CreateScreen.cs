using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using Lorrotia.Brain.Turns;
using Lorrotia.Core.Items;
using Lorrotia.Core.Localization;
using Lorrotia.Core.Story;
using Lorrotia.Core.Views;
using Lorrotia.Game.UI.Components;
using Lorrotia.Game.UI.Localization;
using Lorrotia.Game.UI.Shell;
using Lorrotia.Game.UI.Theme;

namespace Lorrotia.Game.UI.Screens;

/// <summary>Where crafting lives: the recipes the story has noted, each marked with which of its
/// ingredients the adventurer has and which are missing, and a place to try an idea against
/// what the adventurer carries. Both submit a story turn.</summary>
public partial class CreateScreen : PageScreen
{
    private readonly LineEdit _idea = new() { PlaceholderText = UiStrings.CraftIdeaPlaceholder, SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };

    public CreateScreen()
    {
        // Pressing Enter in the box does the same as the button.
        _idea.TextSubmitted += _ => TryIdea();
        var tryButton = Ui.Button(UiStrings.TryItBtn, "Outline", TryIdea);
        TopBar.AddChild(Ui.Row(12, _idea, tryButton));
    }

    protected override void Fill(GameView view)
    {
        var carrying = view.Inventory.Items;
        // Chinese lists use the enumeration comma. This separator is used for the caption and for
        // both ingredient lists.
        var separator = Loc.IsChinese ? "、" : ", ";
        SetCaption(carrying.Count == 0
            ? UiStrings.CreateEmptyCaption
            : UiStrings.CreateCaptionWithItems(string.Join(separator, carrying.Select(i => i.Name))));

        // Only notes in the Recipe category become entries. Any other notes don't count, even when
        // the view has some.
        var recipes = view.Notes.Where(n => n.Category is NoteCategory.Recipe).ToList();
        if (recipes.Count == 0)
        {
            Body.AddChild(new EmptyState("recipes", UiStrings.CreateEmpty));
            return;
        }

        foreach (var recipe in recipes)
        {
            // The button submits the recipe's title, not its text.
            var what = recipe.Title;
            var entry = new EntryRow(recipe.Title, recipe.Text, "", recipe.When, "create");
            if (recipe.Ingredients.Count > 0)
            {
                var have = new List<string>();
                var missing = new List<string>();
                foreach (var ingredient in recipe.Ingredients)
                    (HasIngredient(carrying, ingredient) ? have : missing).Add(ingredient);
                var parts = new List<string>(2);
                if (have.Count > 0)
                    parts.Add(UiStrings.HaveIngredients(string.Join(separator, have)));
                if (missing.Count > 0)
                    parts.Add(UiStrings.MissingIngredients(string.Join(separator, missing)));
                if (parts.Count > 0)
                    entry.With(Ui.Text(string.Join(" · ", parts), TextStyle.ReadingMuted, small: true));
            }
            var make = Ui.Button(UiStrings.TryToMakeIt, "Outline", () => Make(what), UiStrings.TryToMakeItTooltip);
            make.SizeFlagsHorizontal = Control.SizeFlags.ShrinkBegin;
            entry.With(Ui.Margin(make, 0, 8, 0, 0));
            Body.AddChild(entry);
        }
    }

    /// <summary>
    /// Ignores whitespace-only input. The box is cleared before the switch to the story screen, so
    /// coming back shows it empty.
    /// </summary>
    private void TryIdea()
    {
        var idea = _idea.Text.Trim();
        if (idea.Length == 0)
            return;
        _idea.Text = "";
        AppShell.Instance.Open("story");
        GameScreen.Root.Submit(UiStrings.SubmitCraftIdea(idea));
    }

    /// <summary>Whether the named ingredient is among what the adventurer carries — by name,
    /// whole or within either way; an item name is only looked for inside the ingredient when it
    /// is long enough (two characters for CJK names, three otherwise).</summary>
    private static bool HasIngredient(IReadOnlyList<ItemView> items, string ingredient) =>
        items.Any(i => i.Count > 0 && (i.Name.Equals(ingredient, StringComparison.OrdinalIgnoreCase)
            || i.Name.Contains(ingredient, StringComparison.OrdinalIgnoreCase)
            || (i.Name.Length >= (Loc.HasCjk(i.Name) ? 2 : 3) && ingredient.Contains(i.Name, StringComparison.OrdinalIgnoreCase))));

    private static void Make(string what)
    {
        // Opens the story screen before submitting, so the turn happens where its result is shown.
        // Travel and item actions do the same.
        AppShell.Instance.Open("story");
        GameScreen.Root.Submit(UiStrings.SubmitCraftRecipe(what));
    }
}
