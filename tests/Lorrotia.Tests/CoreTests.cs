/*
 * Unit tests for the core model: a JSON save round trip, errors on bad loads, reading a change by
 * its op, the dice check rules, and the change applier. The Dice class feeds fixed rolls so each
 * check's outcome can be stated exactly.
 */
using System.Text.Json;
using Lorrotia.Core.Changes;
using Lorrotia.Core.Characters;
using Lorrotia.Core.Persistence;
using Lorrotia.Core.Rules;
using Lorrotia.Core.Story;
using Lorrotia.Core.World;

namespace Lorrotia.Tests;

public class CoreTests
{
    /// <summary>Hands out the given dice in order.</summary>
    private sealed class Dice(params int[] rolls) : IRandom
    {
        /// <summary>
        /// Rolls come out in the order given and min and max are ignored; asking for more rolls
        /// than were given makes Dequeue throw.
        /// </summary>
        private readonly Queue<int> _rolls = new(rolls);
        public int Between(int min, int max) => _rolls.Dequeue();
    }

    [Fact]
    public void A_saved_world_reads_back_whole()
    {
        var world = WorldState.CreateCustom("A fog-bound harbour.", seed: 7);
        world.Journal.Add(0, EntryKind.Prologue, "Fog on the water.");
        world.Player.Inventory.Add("Rope", 2, "", Lorrotia.Core.Items.ItemKind.Gear, null, "", "");
        // A new GUID folder is used per run, so Save is expected to create the folder itself.
        string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "save.json");

        WorldJson.Save(world, path);
        string text = File.ReadAllText(path);
        var back = WorldJson.Load(path);

        Assert.Equal("player", back.PlayerId);
        Assert.Equal(world.Player.Name, back.Player.Name);
        Assert.Equal(world.Locations.Keys, back.Locations.Keys);
        Assert.Equal(EntryKind.Prologue, back.Journal.Entries.Single().Kind);
        // Enums are written as their names, so the text holds "Prologue" in quotes.
        Assert.Contains("\"Prologue\"", text);
        Assert.DoesNotContain("\"dayLabel\"", text);   // computed properties are not written
        Assert.Equal(7, back.Seed);
    }

    [Fact]
    public void A_malformed_or_empty_save_throws()
    {
        // GetTempFileName creates an empty file, so the first Load reads zero bytes.
        string path = Path.GetTempFileName();
        Assert.ThrowsAny<JsonException>(() => WorldJson.Load(path));
        File.WriteAllText(path, "{\"name\": ");
        Assert.ThrowsAny<JsonException>(() => WorldJson.Load(path));
    }

    [Fact]
    public void A_change_is_picked_by_op_wherever_it_stands()
    {
        var change = JsonSerializer.Deserialize<WorldChange>(
            "{ \"item\": \"Lantern\", /* a comment */ \"op\": \"add_item\", \"count\": 2, }", WorldJson.Options);

        var add = Assert.IsType<AddItem>(change);
        Assert.Equal(("Lantern", 2), (add.Item, add.Count));
    }

    [Fact]
    public void Checks_follow_the_dice_rules()
    {
        var hero = new Character { Id = "h", Name = "Hero", Proficiencies = ["Athletics"] };
        hero.Abilities[Ability.Strength] = 14;
        // Strength 14 with Athletics proficiency gives the modifier of 4 expected below.
        CheckRequest climb = new() { Skill = "Athletics", Dc = 30 };

        // 20 + 4 cannot reach DC 30, so success here comes only from the natural 20 rule; the next
        // line fails a natural 1 against DC 2 the same way.
        Assert.True(CheckResolver.Resolve(hero, climb, new Dice(20)).Success);          // natural 20
        Assert.False(CheckResolver.Resolve(hero, climb with { Dc = 2 }, new Dice(1)).Success); // natural 1

        var proficient = CheckResolver.Resolve(hero, climb with { Dc = 15 }, new Dice(11));
        // 11 + 4 = 15 meets DC 15, so a total equal to the DC succeeds.
        Assert.Equal((4, 15, true), (proficient.Modifier, proficient.Total, proficient.Success));

        var advantage = CheckResolver.Resolve(hero, climb with { Edge = Edge.Advantage }, new Dice(3, 17));
        var disadvantage = CheckResolver.Resolve(hero, climb with { Edge = Edge.Disadvantage }, new Dice(3, 17));
        // Given rolls 3 and 17, advantage keeps 17 and disadvantage keeps 3.
        Assert.Equal((17, 3), (advantage.Natural, disadvantage.Natural));
    }

    [Fact]
    public void The_applier_applies_a_good_change_and_rejects_a_bad_one()
    {
        var world = WorldState.CreateCustom("A quiet road.");
        var results = WorldChangeApplier.ApplyAll(world,
        [
            new AddItem { Item = "Lantern" },
            new AddItem { Item = "Ghost", Character = "nobody" },
        ]);

        Assert.True(results[0].Outcome.Applied);
        Assert.Contains(world.Player.Inventory.Items, i => i.Name == "Lantern");
        Assert.False(results[1].Outcome.Applied);
        Assert.Contains("nobody", results[1].Outcome.Message);
    }
}
