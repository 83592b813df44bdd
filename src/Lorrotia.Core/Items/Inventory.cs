/*
 * Keeps a character's carried goods as a list of named stacks plus a coin count. Every lookup goes
 * through Find, which compares trimmed names without regard to case, so Add, Update and Remove all
 * treat " Rope " and "rope" as the same stack. Add and Update merge into a stack that already
 * exists instead of creating a duplicate name.
 */
namespace Lorrotia.Core.Items;

public enum ItemKind { Misc, Gear, Consumable, Material, Key, Document, Treasure }

/// <summary>A stack of identical things a character carries, with its description, type, condition and notes.</summary>
public sealed class ItemStack
{
    public required string Name { get; set; }
    public int Count { get; set; } = 1;
    public string Description { get; set; } = "";
    public ItemKind Kind { get; set; } = ItemKind.Misc;
    public bool Equipped { get; set; }
    public string Condition { get; set; } = "";
    public string Notes { get; set; } = "";
}

/// <summary>A character's carried things and coins.</summary>
public sealed class Inventory
{
    public List<ItemStack> Items { get; set; } = [];
    public int Coins { get; set; }

    /// <summary>Case-insensitive match on the trimmed name.</summary>
    public ItemStack? Find(string name) => Items.FirstOrDefault(i => i.Name.Equals(name.Trim(), StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// A missing stack reads as zero rather than null.
    /// </summary>
    public int CountOf(string name) => Find(name)?.Count ?? 0;

    public ItemStack Add(string name, int count = 1, string description = "", ItemKind? kind = null, bool? equipped = null,
        string condition = "", string notes = "")
    {
        // Zero or negative counts throw here, while Remove returns false for them.
        if (count <= 0) throw new ArgumentOutOfRangeException(nameof(count), "Must add at least one.");
        // Example: after Add("Rope", 2), Add("rope", 3, "hemp") finds the same stack, giving a
        // count of 5 with the name still "Rope" and the description "hemp" filling the blank one.
        var existing = Find(name);
        if (existing is null)
        {
            // The stored name is trimmed so later lookups, which trim too, match it exactly.
            existing = new ItemStack { Name = name.Trim(), Count = count, Description = description,
                Kind = kind ?? ItemKind.Misc, Equipped = equipped ?? false, Condition = condition, Notes = notes };
            Items.Add(existing);
        }
        else
        {
            existing.Count += count;
            // When merging, text fields only fill blanks and never overwrite what the stack
            // already has.
            if (existing.Description.Length == 0 && description.Length > 0) existing.Description = description;
            // Kind is replaced only while the stack is still Misc, so a kind set earlier is kept.
            if (existing.Kind == ItemKind.Misc && kind is not null) existing.Kind = kind.Value;
            // Equipped is the exception: any given value overwrites it, so a caller can unequip
            // through Add.
            if (equipped is not null) existing.Equipped = equipped.Value;
            if (existing.Condition.Length == 0 && condition.Length > 0) existing.Condition = condition;
            if (existing.Notes.Length == 0 && notes.Length > 0) existing.Notes = notes;
        }
        return existing;
    }

    /// <summary>Patches an existing stack; <c>null</c> leaves a field as it was. When <paramref name="newName"/>
    /// collides with another stack the two merge, keeping counts summed and whatever the target already had.
    /// Returns false when <paramref name="name"/> matches nothing.</summary>
    public bool Update(string name, string? newName = null, string? description = null, ItemKind? kind = null,
        bool? equipped = null, string? condition = null, string? notes = null)
    {
        var stack = Find(name);
        if (stack is null) return false;

        var renamed = newName?.Trim();
        if (!string.IsNullOrEmpty(renamed))
        {
            // A rename that differs from the current name only in case finds the same stack, so it
            // simply re-cases the name below.
            var occupant = Find(renamed);
            if (occupant is not null && !ReferenceEquals(occupant, stack))
            {
                // On a merge the old stack's values only fill the target's blanks unless an
                // argument is given, and Equipped is true if either stack was equipped.
                occupant.Count += stack.Count;
                occupant.Description = description ?? (occupant.Description.Length == 0 ? stack.Description : occupant.Description);
                occupant.Kind = kind ?? (occupant.Kind == ItemKind.Misc ? stack.Kind : occupant.Kind);
                occupant.Equipped = equipped ?? (occupant.Equipped || stack.Equipped);
                occupant.Condition = condition ?? (occupant.Condition.Length == 0 ? stack.Condition : occupant.Condition);
                occupant.Notes = notes ?? (occupant.Notes.Length == 0 ? stack.Notes : occupant.Notes);
                // The renamed stack is dropped and the target returned as success, so the field
                // patches below are not applied a second time.
                Items.Remove(stack);
                return true;
            }
            stack.Name = renamed;
        }
        if (description is not null) stack.Description = description;
        if (kind is not null) stack.Kind = kind.Value;
        if (equipped is not null) stack.Equipped = equipped.Value;
        if (condition is not null) stack.Condition = condition;
        if (notes is not null) stack.Notes = notes;
        return true;
    }

    /// <summary>Removes <paramref name="count"/> items; false if the stack is missing or short, leaving it untouched.</summary>
    public bool Remove(string name, int count = 1)
    {
        var item = Find(name);
        // Example: with a stack of 3, Remove(x, 4) returns false and leaves 3, while Remove(x, 3)
        // empties the stack and removes it from the list.
        if (item is null || count <= 0 || item.Count < count) return false;
        item.Count -= count;
        if (item.Count == 0) Items.Remove(item);
        return true;
    }
}
