using System.Collections.Generic;
using System.Linq;
using Godot;
using Lorrotia.Core.Items;
using Lorrotia.Core.Views;
using Lorrotia.Game.UI.Components;
using Lorrotia.Game.UI.Localization;
using Lorrotia.Game.UI.Shell;

namespace Lorrotia.Game.UI.Screens;

/// <summary>What the adventurer carries, coins first. Each card offers its acts right where the
/// thing sits: equipment can be put on or taken off, and anything can be used or examined as a
/// story turn.</summary>
public partial class InventoryScreen : PageScreen
{
    protected override void Fill(GameView view)
    {
        var inventory = view.Inventory;
        // Counts pieces, not distinct items. Two ropes and three apples give 5.
        var count = inventory.Items.Sum(i => i.Count);
        SetCaption(UiStrings.InventoryCaption(inventory.Coins, count));

        // The coin row is added before the empty check, so it shows even with empty pockets.
        Body.AddChild(new EntryRow(UiStrings.CoinsLabel, "", inventory.Coins.ToString(), "", "coin"));

        if (inventory.Items.Count == 0)
        {
            Body.AddChild(new EmptyState("inventory", UiStrings.EmptyPockets));
            return;
        }

        foreach (var item in inventory.Items)
            Body.AddChild(Card(item));
    }

    private static Control Card(ItemView item)
    {
        var name = item.Name;
        var actions = Ui.Row(12);
        actions.SizeFlagsHorizontal = Control.SizeFlags.ShrinkBegin;
        if (item.Kind == ItemKind.Gear)
        {
            // The target state is fixed when the card is built, so the button's label and the
            // change it sends always agree.
            var next = !item.Equipped;
            actions.AddChild(Ui.Button(item.Equipped ? UiStrings.Unequip : UiStrings.Equip, "Ghost",
                () => GameScreen.Root.ApplyPlayerChange(new Lorrotia.Core.Changes.UpdateItem { Item = name, Equipped = next })));
        }

        // Anything that isn't a consumable gets Examine, including gear, which also has
        // Equip/Unequip.
        var consumable = item.Kind == ItemKind.Consumable;
        actions.AddChild(Ui.Button(consumable ? UiStrings.Use : UiStrings.Examine, "Ghost",
            () =>
            {
                AppShell.Instance.Open("story");
                GameScreen.Root.Submit(UiStrings.SubmitItemAction(consumable, name));
            }));

        // Only the title is capitalised. The actions above send the name as it is stored.
        return new EntryRow(Capital(item.Name), item.Description, ItemTag(item), item.Notes.Trim())
            .With(Ui.Margin(actions, -8, 2, 0, 0));
    }

    /// <summary>The small badges under each item: how many, whether in hand, what condition it
    /// is in, and what kind of thing it is.</summary>
    private static string ItemTag(ItemView item)
    {
        var tags = new List<string>(4);
        // A single item gets no count badge.
        if (item.Count > 1)
            tags.Add($"× {item.Count}");
        if (item.Equipped)
            tags.Add(UiStrings.EquippedTag);
        if (!string.IsNullOrWhiteSpace(item.Condition))
            tags.Add(item.Condition.Trim());
        // Misc items get no kind badge.
        if (item.Kind != ItemKind.Misc)
            tags.Add(Lorrotia.Core.Localization.Loc.ItemKindLabel(item.Kind));
        return string.Join(" · ", tags);
    }

    /// <summary>
    /// Only an ASCII lowercase first letter changes: "rope" becomes "Rope". Accented or CJK first
    /// letters stay as they are.
    /// </summary>
    private static string Capital(string s) => s.Length == 0 || !char.IsAsciiLetterLower(s[0])
        ? s
        : char.ToUpperInvariant(s[0]) + s[1..];
}
