/*
 * Checks the Inventory screen's item buttons: unequipping and equipping the coat flip its flag and
 * its card's tag and button, while using and examining an item each switch to the story and play a
 * player line that names the item, answered by narration.
 */
using Lorrotia.Core.Changes;
using Lorrotia.Core.Items;
using Lorrotia.Core.Story;
using Lorrotia.Game.Boot;
using Lorrotia.Game.UI.Components;
using Lorrotia.Game.UI.Localization;
using Lorrotia.Game.UI.Shell;

namespace Lorrotia.Game.Tests;

public class InventoryTests
{
    [Fact]
    public void Equip_and_unequip_flip_the_item_and_use_and_examine_play_a_turn()
    {
        using var game = new RunningGame();
        var world = GameRoot.Instance.Session.World;
        var coat = world.Player.Inventory.Items.Single(i => i.Name == "Oilskin coat");
        GameRoot.Instance.ApplyPlayerChange(new AddItem { Item = "Dried fish", Kind = ItemKind.Consumable });
        AppShell.Instance.Open("inventory");
        game.Settle();
        var screen = AppShell.Instance.Host.Current!;
        // Cards are looked up anew on each call by the text they start with, because pressing a
        // button can rebuild the rows under the screen.
        EntryRow Card(string name) => game.All<EntryRow>(screen).Single(r => game.Shown(r).StartsWith(name));

        // The coat starts out equipped, so the first button it offers is Unequip.
        game.Press(Card("Oilskin coat"), UiStrings.Unequip);
        Assert.False(coat.Equipped);
        Assert.DoesNotContain(UiStrings.EquippedTag, game.Shown(Card("Oilskin coat")));
        game.Press(Card("Oilskin coat"), UiStrings.Equip);
        Assert.True(coat.Equipped);
        Assert.Contains(UiStrings.Unequip, game.Shown(Card("Oilskin coat")));

        game.Press(Card("Dried fish"), UiStrings.Use);
        Assert.Equal("story", AppShell.Instance.Host.CurrentId);
        Assert.Contains(world.Journal.Entries, e => e is { Kind: EntryKind.Player, Text: "I use my Dried fish." });
        // Use leaves the story screen showing, so Inventory is opened and settled again before the
        // next press.
        AppShell.Instance.Open("inventory");
        game.Settle();
        game.Press(Card("Sister's letter"), UiStrings.Examine);
        Assert.Equal(EntryKind.Narration, world.Journal.Entries[^1].Kind);
        Assert.Contains(world.Journal.Entries, e => e is { Kind: EntryKind.Player, Text: "I examine my Sister's letter." });
    }
}
