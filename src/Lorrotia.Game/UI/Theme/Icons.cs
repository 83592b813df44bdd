using System;
using System.Collections.Generic;
using Godot;

namespace Lorrotia.Game.UI.Theme;

/// <summary>
/// Every structural icon on every pane, keyed by filename. Icons are loaded
/// once from <c>res://assets/icons/</c> and cached; a missing icon is warned
/// about and yields null.
/// </summary>
public static class Icons
{
    // Tab/nav icons.
    public const string Journal = "journal";
    public const string Inventory = "inventory";
    public const string People = "people";
    public const string Places = "places";
    public const string Notes = "notes";
    public const string Create = "create";
    public const string Compass = "compass";
    public const string Settings = "settings";
    public const string Medallion = "profile-medallion";
    public const string Spark = "spark";
    public const string Return = "arrow-return";
    public const string Hourglass = "hourglass";
    public const string Recipes = "recipes";
    public const string Knowledge = "knowledge";
    public const string Hub = "hub";
    public const string Archive = "archive";
    public const string Coin = "coin";
    public const string Quill = "quill";
    public const string Feather = "feather";
    public const string Map = "map";
    public const string Close = "close";                  // close/dismiss
    public const string Check = "check";
    public const string Chevron = "chevron";              // expand/open

    // Story screen motifs.
    public const string Scroll = "scroll";
    public const string Candle = "candle";
    public const string Door = "door";
    public const string Key = "key";
    public const string Crest = "crest";

    // Screen action slot icons.
    public const string Plus = "plus";     // add
    public const string Edit = "edit";     // write
    public const string Search = "search"; // search
    public const string Sword = "sword";   // attack
    public const string Shield = "shield"; // defense

    /// <summary>
    /// Null results are cached too, so a missing icon is warned about once per name and its path is
    /// never checked again.
    /// </summary>
    static readonly Dictionary<string, Texture2D?> Cache = new();

    public static Texture2D? Get(String name)
    {
        // A cached null is returned as is; the warning is not repeated.
        if (Cache.TryGetValue(name, out var cached)) return cached;
        var path = $"res://assets/icons/{name}.svg";
        // Existence is checked first so that a missing file takes the null-and-warning path below
        // instead of going to the loader.
        var tex = ResourceLoader.Exists(path) ? GD.Load<Texture2D>(path) : null;
        if (tex == null) GD.PushWarning($"[lorrotia] missing icon '{name}' ({path})");
        Cache[name] = tex;
        return tex;
    }
}
