using System.Text.Json;
using System.Text.Json.Serialization;
using Lorrotia.Core.Characters;
using Lorrotia.Core.Localization;
using Lorrotia.Core.Story;

namespace Lorrotia.Core.World;

/// <summary>In-world time. One tick is one minute; the calendar is 24h days, four 90-day seasons.</summary>
public sealed class GameClock
{
    public const int MinutesPerHour = 60;
    public const int MinutesPerDay = 24 * MinutesPerHour;
    public const int DaysPerSeason = 90;
    public const int DaysPerYear = 4 * DaysPerSeason;

    public long TotalMinutes { get; set; }

    /// <summary>Clock anchored to an explicit calendar moment.</summary>
    public static GameClock At(int year, int dayOfYear, int hour, int minute = 0) =>
        new()
        {
            TotalMinutes = (((year * (long)DaysPerYear) + dayOfYear) * 24L + hour) * MinutesPerHour + minute,
        };

    /// <summary>
    /// Year, DayOfYear, Hour and Minute all derive from TotalMinutes. At(1, 0, 8) gives 518880
    /// minutes: 518880 / 1440 = 360 days, which is Year 1, DayOfYear 0, Hour 8.
    /// </summary>
    public int Year => (int)(TotalMinutes / MinutesPerDay / DaysPerYear);
    public int DayOfYear => (int)((TotalMinutes / MinutesPerDay) % DaysPerYear);
    public int Hour => (int)((TotalMinutes / MinutesPerHour) % 24);
    public int Minute => (int)(TotalMinutes % MinutesPerHour);

    public Season Season => (Season)(DayOfYear / DaysPerSeason);
    /// <summary>
    /// This is 1-based, while DayOfYear is 0-based. DayOfYear 95 gives Season value 1 and
    /// DayOfSeason 6.
    /// </summary>
    public int DayOfSeason => (DayOfYear % DaysPerSeason) + 1;

    /// <summary>
    /// The default arm covers both 23:00–23:59 and 00:00–04:59, so Night wraps midnight.
    /// </summary>
    public TimeOfDay TimeOfDay => Hour switch
    {
        >= 5 and < 7 => TimeOfDay.Dawn,
        >= 7 and < 12 => TimeOfDay.Morning,
        >= 12 and < 17 => TimeOfDay.Afternoon,
        >= 17 and < 20 => TimeOfDay.Dusk,
        >= 20 and < 23 => TimeOfDay.Evening,
        _ => TimeOfDay.Night,
    };

    /// <summary>
    /// Negative amounts are clamped to zero, so this call never moves the clock backward.
    /// </summary>
    public void Advance(int minutes) => TotalMinutes += Math.Max(0, minutes);

    public string DayLabel => Loc.FormatClockDayLabel(this);

    public string Label => Loc.FormatClockFullLabel(this);
}

/// <summary>A place.</summary>
public sealed class Location
{
    public required string Id { get; init; }
    public required string Name { get; set; }
    public string Description { get; set; } = "";
    public List<string> Exits { get; set; } = new();
    public List<string> Features { get; set; } = new();
    public List<string> StateNotes { get; set; } = new();
    public Dictionary<string, string> ExitNotes { get; set; } = new();
}

/// <summary>An open plot thread: a promise the story owes a resolution.</summary>
public sealed class StoryThread
{
    public required string Id { get; init; }
    public required string Title { get; set; }
    public ThreadStatus Status { get; set; } = ThreadStatus.Open;
    public List<string> Notes { get; set; } = new();

    /// <summary>Active elsewhere in the world, not near the player.</summary>
    public bool Offstage { get; set; }
}

/// <summary>The world's generated skeleton.</summary>
public sealed class WorldSpine
{
    public const int MinActiveFronts = 2;
    public const int MaxCausalLinks = 25;
    public const int MaxClues = 20;
    public const int StallThresholdTurns = 4;

    public bool Initialized { get; set; }
    public bool NeedsGenesis { get; set; }
    public int TurnsSinceShift { get; set; }

    public string CentralCrisis { get; set; } = "";
    public string PlayerAnchor { get; set; } = "";

    public Dictionary<string, string> Environment { get; set; } = new();

    public List<StoryFront> Fronts { get; set; } = new();

    /// <summary>The fronts whose status is <see cref="FrontStatus.Active"/>.</summary>
    [JsonIgnore]
    public IEnumerable<StoryFront> ActiveFronts => Fronts.Where(f => f.Status == FrontStatus.Active);

    public List<FloatingClue> Clues { get; set; } = new();
    public List<CausalLink> CausalLedger { get; set; } = new();

    /// <summary>Resolves by <see cref="StoryFront.Id"/> or <see cref="StoryFront.Title"/>.</summary>
    public StoryFront FindFront(string idOrTitle)
    {
        if (string.IsNullOrWhiteSpace(idOrTitle))
        {
            return null;
        }

        string key = idOrTitle.Trim();
        // Ids are tried before titles, so a front whose Id equals another front's Title wins. Both
        // comparisons ignore case.
        return Fronts.FirstOrDefault(f => f.Id.Equals(key, StringComparison.OrdinalIgnoreCase))
               ?? Fronts.FirstOrDefault(f => f.Title.Equals(key, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>Resolves by <see cref="FloatingClue.Id"/> or exact <see cref="FloatingClue.Truth"/> text.</summary>
    public FloatingClue FindClue(string idOrTruth)
    {
        if (string.IsNullOrWhiteSpace(idOrTruth))
        {
            return null;
        }

        string key = idOrTruth.Trim();
        // Despite "exact", the Truth comparison ignores case. It still matches the whole trimmed
        // text.
        return Clues.FirstOrDefault(c => c.Id.Equals(key, StringComparison.OrdinalIgnoreCase))
               ?? Clues.FirstOrDefault(c => c.Truth.Equals(key, StringComparison.OrdinalIgnoreCase));
    }
}

/// <summary>One pressure pushing against the hero's anchor.</summary>
public sealed class StoryFront
{
    public required string Id { get; init; }
    public required string Title { get; set; }
    public string Impulse { get; set; } = "";
    public FrontStatus Status { get; set; } = FrontStatus.Active;
    public List<string> Portents { get; set; } = new();

    public int CurrentStep { get; set; }

    public string ImpendingDoom { get; set; } = "";

    public string PivotRule { get; set; } = "";

    /// <summary>The front that replaced this one, if any.</summary>
    public string ReplacedByFrontId { get; set; } = "";
}

/// <summary>A detail floated into the world that may later be revealed.</summary>
public sealed class FloatingClue
{
    public required string Id { get; init; }
    public required string Truth { get; set; }
    public List<string> SurfaceHints { get; set; } = new();
    public bool Revealed { get; set; }

    /// <summary>Front that planted this clue; empty when unknown.</summary>
    public string FrontId { get; set; } = "";

    public string RevealedHow { get; set; } = "";
}

/// <summary>A cause and the effect a later turn owes for it.</summary>
public sealed class CausalLink
{
    public required string Id { get; init; }
    public long Minute { get; set; }
    public required string Cause { get; set; }
    public required string Effect { get; set; }
    public bool PaidOff { get; set; }
    public string PendingPayoff { get; set; } = "";
}

/// <summary>Everything the game knows about the story so far. Serialized as the save file.</summary>
public sealed class WorldState
{
    public required string Name { get; set; }

    public string PackId { get; set; } = "";

    public string Language { get; set; } = "";

    public string Premise { get; set; } = "";

    public string Backdrop { get; set; } = "";

    public GameClock Clock { get; set; } = new();

    public Dictionary<string, Character> Characters { get; set; } = new();

    public required string PlayerId { get; set; }

    public Dictionary<string, Location> Locations { get; set; } = new();

    public Dictionary<string, string> Facts { get; set; } = new();

    public List<StoryThread> Threads { get; set; } = new();

    public WorldSpine Spine { get; set; } = new();

    public Journal Journal { get; set; } = new();

    public Chronicle Chronicle { get; set; } = new();

    public List<Note> Notes { get; set; } = new();
    public KnownWorld Known { get; set; } = new();
    /// <summary>
    /// The dictionary indexer throws KeyNotFoundException if PlayerId has no entry in Characters.
    /// </summary>
    public Character Player => Characters[PlayerId];

    public Dictionary<string, JobCursor> JobCursors { get; set; } = new();
    public int Seed { get; set; }

    /// <summary>
    /// This has no default, so CreateCustom leaves it null.
    /// </summary>
    public WorldMap Map { get; set; }

    public int SurvivalMinutes { get; set; }

    /// <summary>
    /// Marks the player's place as visited and every other person there as met,
    /// recording where and when each was last seen.
    /// </summary>
    public void NoticeSurroundings()
    {
        // If the player stands somewhere not in Locations, nothing is marked visited or met.
        Location place = LocationOf(Player);
        if (place == null)
        {
            return;
        }

        Known.MarkPlaceVisited(place.Id);
        // NpcsAt excludes the player, so the player is never recorded as met or seen.
        foreach (Character person in NpcsAt(place.Id))
        {
            Known.MarkPersonMet(person.Id);
            person.LastSeenLocationId = place.Id;
            person.LastSeenMinute = Clock.TotalMinutes;
        }
    }

    /// <summary>
    /// Returns null for an unknown location id. A null LocationId throws, since Dictionary rejects
    /// null keys.
    /// </summary>
    public Location LocationOf(Character character) =>
        Locations.GetValueOrDefault(character.LocationId);

    public IEnumerable<Character> NpcsAt(string locationId) =>
        Characters.Values.Where(c => c.LocationId == locationId && c.Id != PlayerId);

    /// <summary>
    /// Resolves the tool's way of naming someone: the player when blank or named as the
    /// player, otherwise the character list by id or by name (case-insensitive). Returns
    /// null when nobody matches.
    /// </summary>
    public Character FindCharacter(string idOrName)
    {
        // Blank input means the player, whereas FindLocation returns null for blank input.
        if (string.IsNullOrWhiteSpace(idOrName))
        {
            return Player;
        }

        string key = idOrName.Trim();

        // Aliases for the player: "player" in any case, and the Chinese words for "player" and
        // "you".
        if (key.Equals("player", StringComparison.OrdinalIgnoreCase)
            || key == "玩家"
            || key == "你")
        {
            return Player;
        }

        // An exact-case key lookup comes first, then a case-insensitive id scan, then a name scan.
        // With duplicate names, the first in enumeration order wins.
        return Characters.GetValueOrDefault(key)
               ?? Characters.Values.FirstOrDefault(c => c.Id.Equals(key, StringComparison.OrdinalIgnoreCase))
               ?? Characters.Values.FirstOrDefault(c => c.Name.Equals(key, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Resolves how the tool names a place: by id first, then by name (case-insensitive).
    /// Returns null when nothing matches.
    /// </summary>
    public Location FindLocation(string idOrName)
    {
        if (string.IsNullOrWhiteSpace(idOrName))
        {
            return null;
        }

        string key = idOrName.Trim();
        return Locations.GetValueOrDefault(key)
               ?? Locations.Values.FirstOrDefault(l => l.Id.Equals(key, StringComparison.OrdinalIgnoreCase))
               ?? Locations.Values.FirstOrDefault(l => l.Name.Equals(key, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// A fresh world grown from a free-text backdrop: one opening place, a default player
    /// standing in it, and a spine that still waits for genesis.
    /// </summary>
    public static WorldState CreateCustom(string backdrop, string packId = "thornwake", int seed = 1001)
    {
        // backdrop must be non-null. Its trimmed text seeds both Premise and Backdrop.
        string premise = backdrop.Trim();

        Location opening = new()
        {
            Id = "opening_scene",
            Name = Loc.Pick("Where It Begins", "故事伊始之地"),
            Description = Loc.Pick(
                "The threshold of your story as events break around you.",
                "你故事的起点，四周的风波正悄然酝酿。"),
        };

        Character player = new()
        {
            Id = "player",
            Name = Loc.Pick("Wanderer", "旅人"),
            Ancestry = Loc.Pick("Adventurer", "冒险者"),
            Background = Loc.Pick("Custom", "自定义"),
            Class = Loc.Pick("Traveler", "行者"),
            Level = 1,
            Description = Loc.Pick("Shaped by the opening scene.", "由开篇之境塑成的行者。"),
            Title = Loc.Pick("Unbound", "无拘者"),
            LocationId = opening.Id,
            Vitals =
            {
                [VitalKind.Health] = new Vital(12, 12),
                [VitalKind.Stamina] = new Vital(20, 20),
                [VitalKind.Food] = new Vital(8, 10),
                [VitalKind.Water] = new Vital(8, 10),
            },
        };

        return new WorldState
        {
            Name = Loc.Pick("Uncharted Realm", "未知之境"),
            PackId = packId,
            Language = Loc.Code(Loc.Current),
            Premise = premise,
            Backdrop = premise,
            PlayerId = player.Id,
            Seed = seed,
            Clock = GameClock.At(1, 0, 8, 0),
            Characters = { [player.Id] = player },
            Locations = { [opening.Id] = opening },
            Spine = new WorldSpine { NeedsGenesis = true },
        };
    }
}

/// <summary>A subscriber's position in the journal.</summary>
public sealed class JobCursor
{
    public long LastMinute { get; set; }
    public int TurnsSince { get; set; }
    /// <summary>
    /// -1 sits below every non-negative sequence number, so a new cursor has consumed nothing yet.
    /// </summary>
    public int LastSeq { get; set; } = -1;
}
