/*
 * Immutable records that hold a coin total and a read-only list of item entries.
 */
using Lorrotia.Core.Items;

namespace Lorrotia.Core.Views;

public sealed record InventoryView(int Coins, IReadOnlyList<ItemView> Items);

/// <summary>
/// Only name, count and description are required; the other fields default to Misc, unequipped and
/// empty text.
/// </summary>
public sealed record ItemView(
    string Name,
    int Count,
    string Description,
    ItemKind Kind = ItemKind.Misc,
    bool Equipped = false,
    string Condition = "",
    string Notes = "");
