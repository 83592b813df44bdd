/*
 * Turns a WorldState into the view records the interface shows. Build calls each section builder
 * once and gathers the results into one GameView; the builders only read the world. People and
 * places merge known and rumoured ids and drop ids the world no longer holds. Both sort the
 * player's current location first, then met or visited, then by name.
 */
using Lorrotia.Core.Characters;
using Lorrotia.Core.Items;
using Lorrotia.Core.Localization;
using Lorrotia.Core.Story;
using Lorrotia.Core.World;

namespace Lorrotia.Core.Views;

public static class ViewBuilder
{
    /// <summary>
    /// Number of newest journal entries Build passes to Feed.
    /// </summary>
    public const int FeedLength = 60;
    /// <summary>
    /// Caps how many unfolded journal entries Story returns as pages.
    /// </summary>
    public const int MaxLiveLines = 400;
    /// <summary>
    /// An image stays on screen only while it belongs to one of this many newest narration entries.
    /// </summary>
    public const int ImageLingerTurns = 2;

    public static GameView Build(WorldState world, IReadOnlyList<ActionOption> actions, bool busy = false, BackgroundView? background = null)
    {
        return new(
            Identity(world.Player),
            Story(world),
            Inventory(world.Player),
            People(world),
            Places(world),
            Notes(world),
            Threads(world),
            background ?? BackgroundView.Idle,
            busy,
            Hud(world),
            Scene(world),
            Feed(world, FeedLength),
            actions);
    }

    public static IdentityView Identity(Character p) => new(p.Name,
        p.Title.Length > 0 ? p.Title : string.Join(" · ", new[] { p.Background, p.Class }.Where(s => s.Length > 0)));

    public static StoryView Story(WorldState world)
    {
        var c = world.Chronicle;
        List<ChapterView> chapters = c.Chapters.Select(ch => new ChapterView(
            ch.Number, Loc.ChapterNumeral(ch.Number), ch.Title, ch.Description, ch.Synopsis, When(ch.FromMinute, ch.ToMinute))).ToList();
        // Only entries not yet folded into chapters, newest MaxLiveLines of them.
        List<StoryLine> pages = [.. world.Journal.From(c.FirstLiveSeq).TakeLast(MaxLiveLines)
            .Select(x => new StoryLine(x.Seq, x.Entry.Kind, x.Entry.Text, x.Entry.Image))];
        // Takes the last image among the two newest narrations. Images on narrations [a, null]
        // give a; on [a, null, null] they give null.
        string? image = world.Journal.Entries.Where(e => e.Kind is EntryKind.Narration).TakeLast(ImageLingerTurns).LastOrDefault(e => e.Image is not null)?.Image;
        return new StoryView(world.Name, world.Premise, world.Clock.DayLabel, chapters, pages, image);
    }

    public static IReadOnlyList<PersonCard> People(WorldState world)
    {
        string here = world.Player.LocationId;
        // Distinct removes ids that are both met and rumoured. OfType drops ids with no character,
        // and the player is filtered out below.
        return world.Known.People
            .Concat(world.Known.RumoredPeople)
            .Distinct()
            .Select(id => world.Characters.GetValueOrDefault(id))
            .OfType<Character>()
            .Where(c => c.Id != world.PlayerId)
            .Select(c => new { Character = c, IsHere = c.LocationId == here, Met = world.Known.People.Contains(c.Id) })
            .OrderByDescending(x => x.IsHere).ThenByDescending(x => x.Met).ThenBy(x => x.Character.Name)
            .Select(x => new PersonCard(
                x.Character.Id,
                x.Character.Name,
                Summary(x.Character),
                x.Character.Description,
                Mood(x.Character.Disposition),
                TrustWord(x.Character.Trust),
                x.Character.Role,
                WherePerson(world, x.Character, here, x.IsHere),
                x.IsHere, x.Met,
                x.Character.Promises.ToList(),
                x.Character.KnownFacts.ToList(),
                NotesAbout(world, x.Character.Id))).ToList();
    }

    public static IReadOnlyList<PlaceCard> Places(WorldState world)
    {
        var here = world.Player.LocationId;
        return world.Known.Places.Concat(world.Known.RumoredPlaces)
            .Distinct()
            .Select(id => world.Locations.GetValueOrDefault(id))
            .OfType<Location>()
            .Select(l => new { Place = l, IsHere = l.Id == here, Visited = world.Known.Places.Contains(l.Id) })
            .OrderByDescending(x => x.IsHere).ThenByDescending(x => x.Visited).ThenBy(x => x.Place.Name)
            .Select(x =>
            {
                var l = x.Place;
                var notes = NotesAbout(world, l.Id);
                // Unvisited places show only their name and notes, with no description, exits,
                // features or state.
                if (!x.Visited) return new PlaceCard(l.Id, l.Name, "", x.IsHere, false,
                    [], [], [], [], notes);
                var exits = l.Exits.Select(id =>
                {
                    // Seen implies rumoured. An exit the player has neither seen nor heard of
                    // shows "??", and a known id missing from Locations shows the raw id.
                    bool seen = world.Known.Places.Contains(id), rumoured = seen || world.Known.RumoredPlaces.Contains(id);
                    string name = rumoured ? world.Locations.GetValueOrDefault(id)?.Name ?? id : "??";
                    string note = l.ExitNotes.GetValueOrDefault(id, "");
                    return new PlaceExitView(id, name, seen, rumoured, note);
                }).ToList();
                var exitNames = exits.Select(e => e.Name).ToList(); // a place not yet seen or heard of stays "??"
                return new PlaceCard(l.Id, l.Name, l.Description, x.IsHere, true,
                    exitNames, exits, l.Features.ToList(), l.StateNotes.ToList(), notes);
            }).ToList();
    }

    /// <summary>
    /// Pinned notes come first, then the newest by minute.
    /// </summary>
    public static IReadOnlyList<NoteView> Notes(WorldState world) => world.Notes
        .OrderByDescending(n => n.Pinned)
        .ThenByDescending(n => n.Minute)
        .Select(n => new NoteView(n.Id, n.Category, n.Title, n.Text, n.About, n.Pinned,
            new GameClock { TotalMinutes = n.Minute }.DayLabel,
            n.Ingredients.ToList(), n.Tags.ToList(), n.Source))
        .ToList();

    public static HudView Hud(WorldState world)
    {
        var p = world.Player;
        // Iterating the enum keeps bars in a fixed order and shows only the vitals the player
        // actually has.
        var vitals = Enum.GetValues<VitalKind>().Where(k => p.Vitals.ContainsKey(k))
            .Select(k => new VitalBar(k, Loc.VitalLabel(k), p.Vitals[k].Current, p.Vitals[k].Max, p.Vitals[k].Fraction))
            .ToList();
        // Chinese text uses the enumeration comma instead of ", ".
        string sep = Loc.IsChinese ? "、" : ", ";
        return new HudView(
            p.Name,
            Loc.HudSubtitle(string.Join(sep, new[] { p.Ancestry, p.Background, p.Class }.Where(s => s.Length > 0)), p.Level),
            vitals,
            p.Conditions.ToList(),
            p.Inventory.Coins,
            world.Clock.Label,
            world.LocationOf(p)?.Name ?? Loc.UnknownPlace);
    }

    public static SceneView Scene(WorldState world)
    {
        var loc = world.LocationOf(world.Player);
        // With no location, an empty scene is returned with the unknown-place label.
        if (loc is null) return new SceneView("", Loc.UnknownPlace, "", [], [], []);
        var people = world.NpcsAt(loc.Id).Select(c => new PersonView(c.Id, c.Name, Summary(c), Mood(c.Disposition))).ToList();
        // Unlike Places, the scene shows every exit by name, falling back to the id.
        var exits = loc.Exits.Select(id => new ExitView(id, world.Locations.GetValueOrDefault(id)?.Name ?? id)).ToList();
        return new SceneView(loc.Id, loc.Name, loc.Description, people, exits, loc.Features.ToList());
    }

    public static IReadOnlyList<FeedLine> Feed(WorldState world, int count)
        => world.Journal.Last(count).Select(e => new FeedLine(e.Kind, e.Text)).ToList();

    public static InventoryView Inventory(Character c) => new(
        c.Inventory.Coins,
        c.Inventory.Items.Select(i => new ItemView(i.Name, i.Count, i.Description, i.Kind, i.Equipped, i.Condition, i.Notes)).ToList());

    /// <summary>
    /// Offstage threads are hidden, and each thread shows only its newest note, or null if it has
    /// none.
    /// </summary>
    public static IReadOnlyList<ThreadView> Threads(WorldState world) => world.Threads
        .Where(t => !t.Offstage)
        .Select(t => new ThreadView(t.Id, t.Title, t.Status.ToString(), t.Notes.LastOrDefault()))
        .ToList();

    /// <summary>
    /// Present people show the current place. Absent people show their last-seen place only if the
    /// player knows or has heard of it; otherwise the result is empty, so the place isn't revealed.
    /// </summary>
    private static string WherePerson(WorldState w, Character c, string here, bool isHere)
    {
        if (isHere) return w.Locations.GetValueOrDefault(here)?.Name ?? "";
        if (c.LastSeenLocationId.Length > 0 &&
            (w.Known.Places.Contains(c.LastSeenLocationId) || w.Known.RumoredPlaces.Contains(c.LastSeenLocationId)))
            return w.Locations.GetValueOrDefault(c.LastSeenLocationId)?.Name ?? "";
        return "";
    }

    /// <summary>
    /// Archived notes are left out of the person and place cards.
    /// </summary>
    private static IReadOnlyList<string> NotesAbout(WorldState w, string id)
        => w.Notes.Where(n => n.About == id && n.Category != NoteCategory.Archive).Select(n => n.Text).ToList();

    /// <summary>
    /// Joins ancestry and class with a space, skipping whichever is empty.
    /// </summary>
    private static string Summary(Character c) => string.Join(" ", new[] { c.Ancestry, c.Class }.Where(s => s.Length > 0));

    private static string When(long from, long to) => Loc.FormatChapterWhen(from, to);

    public static string Roman(int n) => Loc.Roman(n);
    public static string Mood(int disposition) => Loc.Mood(disposition);
    public static string TrustWord(int trust) => Loc.TrustWord(trust);
}
