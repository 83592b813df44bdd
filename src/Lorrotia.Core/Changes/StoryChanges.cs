using System.Linq;
using System.Text.Json.Serialization;
using Lorrotia.Core.Characters;
using Lorrotia.Core.Items;
using Lorrotia.Core.Localization;
using Lorrotia.Core.Story;
using Lorrotia.Core.World;

namespace Lorrotia.Core.Changes;

/// <summary>
/// A report heard and taken as true: the place or person becomes rumored, and a fact about
/// the person may be noted.
/// </summary>
public sealed record Discover : WorldChange
{
    public string Character { get; init; } = "";
    public string Location { get; init; } = "";
    public string KnownFact { get; init; } = "";

    public override ChangeOutcome ApplyTo(WorldState world)
    {
        // A name that resolves to the player counts as no person, so the player is never marked
        // rumored.
        var person = string.IsNullOrWhiteSpace(Character)
            ? null
            : world.FindCharacter(Character) is { } found && found.Id != world.PlayerId ? found : null;
        var place = string.IsNullOrWhiteSpace(Location) ? null : world.FindLocation(Location);
        // Rejected only when neither a person nor a place resolves. Either one alone is enough to
        // record.
        if (person == null && place == null)
            return ChangeOutcome.Rejected("Nothing to discover.");
        if (person != null)
        {
            world.Known.MarkPersonRumored(person.Id);
            // A fact is kept only when a person resolved. A fact given with just a place is
            // dropped.
            if (!string.IsNullOrWhiteSpace(KnownFact))
                Lookup.AddDistinctCapped(person.KnownFacts, KnownFact, UpdateRelationship.MaxKnownFacts);
        }
        if (place != null)
            world.Known.MarkPlaceRumored(place.Id);
        return ChangeOutcome.Hidden("Recorded rumor discovery.");
    }
}

/// <summary>
/// A plot thread is opened, noted, or closed. Opening one announces itself; a note is quiet;
/// closing one is a beat worth showing.
/// </summary>
public sealed record UpdateThread : WorldChange
{
    /// <summary>The upsert key — a fresh id opens a new thread.</summary>
    public required string Id { get; init; }
    public string Title { get; init; } = "";
    public ThreadStatus? Status { get; init; }
    public string Note { get; init; } = "";
    /// <summary>Mark the thread happening small and quiet: a rumor, a mystery deepening.</summary>
    public bool? Offstage { get; init; }

    public override ChangeOutcome ApplyTo(WorldState world)
    {
        var id = Lookup.Slug(Id);
        if (id.Length == 0)
            return ChangeOutcome.Rejected("Thread needs an id.");

        var thread = world.Threads.FirstOrDefault(t => t.Id == id);
        var isNew = thread == null;
        // Read before Offstage is applied, so a thread moving onstage can still be announced
        // below.
        var wasOffstage = thread?.Offstage ?? false;
        if (thread == null)
        {
            // Only a new thread needs a title. An existing thread keeps its title when none is
            // given.
            if (Title.Length == 0)
                return ChangeOutcome.Rejected($"New thread '{id}' needs a title.");
            thread = new StoryThread { Id = id, Title = Title };
            world.Threads.Add(thread);
        }
        else if (Title.Length > 0)
        {
            thread.Title = Title;
        }

        if (Note.Length > 0)
            thread.Notes.Add(Note.Trim());
        // Must be computed before Status is assigned, since afterwards s always equals
        // thread.Status. Any change to a non-Open status counts as closed; reopening does not.
        var closed = Status is { } s && s != thread.Status && s != ThreadStatus.Open;
        if (Status is { } st) thread.Status = st;
        if (Offstage is { } off) thread.Offstage = off;
        // Opening or closing a thread resets the spine's shift counter. Notes and title edits do
        // not.
        if (isNew || closed) world.Spine.TurnsSinceShift = 0;

        // Offstage wins over every announcement: a new or closed offstage thread stays hidden.
        if (thread.Offstage)
            return ChangeOutcome.Hidden($"Offstage thread '{thread.Title}' updated.");
        // A thread that was offstage and is now onstage is announced the same way as a new one.
        if (isNew || (wasOffstage && !thread.Offstage))
            return ChangeOutcome.Shown(Loc.ThreadOpened(thread.Title));
        if (closed)
            return ChangeOutcome.Shown(Loc.ThreadClosed(thread.Status, thread.Title));
        return ChangeOutcome.Hidden($"Thread '{thread.Title}' updated.");
    }
}

/// <summary>
/// Pass time — a rest of an hour, an afternoon, a whole day. Needs burn on the survival clock,
/// separate from story time: one point of food and water every six hours.
/// </summary>
public sealed record AdvanceTime : WorldChange
{
    /// <summary>
    /// Seven days of minutes is the most one change may pass.
    /// </summary>
    public const int MaxMinutes = GameClock.MinutesPerDay * 7;

    public required int Minutes { get; init; }

    public override ChangeOutcome ApplyTo(WorldState world)
    {
        if (Minutes is < 1 or > MaxMinutes)
            return ChangeOutcome.Rejected($"Time can move 1 to {MaxMinutes} minutes, not {Minutes}.");
        world.Clock.Advance(Minutes);
        world.SurvivalMinutes += Minutes;
        // 360 minutes is six hours. The remainder carries over, so short rests add up: 300 stored
        // + 500 passed = 800, which burns two points and leaves 80.
        while (world.SurvivalMinutes >= 360)
        {
            world.SurvivalMinutes -= 360;
            // A character without this vital simply loses nothing.
            world.Player.Vital(VitalKind.Food)?.Adjust(-1);
            world.Player.Vital(VitalKind.Water)?.Adjust(-1);
        }
        return ChangeOutcome.Hidden($"{Minutes} minutes passed.");
    }
}

/// <summary>
/// A note goes into the world's shared knowledge, or an existing one is rewritten. A note the
/// player wrote is kept: other sources may only add to it.
/// </summary>
public sealed record WriteNote : WorldChange
{
    public const int MaxTextLength = 600;

    /// <summary>The same key always rewrites the same note — an id slug or, failing that, of the title.</summary>
    public string Id { get; init; } = "";
    public NoteCategory? Category { get; init; }
    public string Title { get; init; } = "";
    public string Text { get; init; } = "";
    /// <summary>Optional subject — a person, place, or item id or name — resolved when the note applies.</summary>
    public string About { get; init; } = "";
    public bool? Pinned { get; init; }
    /// <summary>Convenience filing: archive:true files the note under the archive category.</summary>
    public bool Archive { get; init; }
    public List<string>? Ingredients { get; init; }
    public List<string>? Tags { get; init; }
    public NoteSource? Source { get; init; }

    public override ChangeOutcome ApplyTo(WorldState world)
    {
        // Falls back to the title, so a note written by title alone is rewritten by the same
        // title.
        var id = Lookup.Slug(Id.Length > 0 ? Id : Title);
        if (id.Length == 0)
            return ChangeOutcome.Rejected("A note needs an id or a title.");

        var note = world.Notes.FirstOrDefault(n => n.Id == id);
        if (note == null)
        {
            // Existing notes may be updated with no title or text. Only a new note needs both.
            if (Title.Length == 0 || Text.Length == 0)
                return ChangeOutcome.Rejected($"New note '{id}' needs a title and text.");
            note = new Note { Id = id, Title = Title.Trim() };
            world.Notes.Add(note);
        }
        else if (note.Source == NoteSource.Player && Source.GetValueOrDefault() != NoteSource.Player && !Archive)
        {
            // A player note written from another source keeps its title, text, category and
            // source. Lists only grow, About is filled only if empty, and the pin may change.
            // Archive bypasses this path.
            if (Ingredients is { } addedIngredients)
                Lookup.MergeDistinct(note.Ingredients, addedIngredients);
            if (Tags is { } addedTags)
                Lookup.MergeDistinct(note.Tags, addedTags);
            if (note.About.Length == 0 && About.Length > 0)
                note.About = ResolveAbout(world, About);
            if (Pinned is { } keptPin)
                note.Pinned = keptPin;
            return ChangeOutcome.Hidden($"Kept player-written note '{note.Title}'.");
        }
        else if (Title.Length > 0)
        {
            note.Title = Title.Trim();
        }

        // Trimmed first, then cut to 600 characters.
        if (Text.Length > 0)
            note.Text = Text.Trim().Length > MaxTextLength
                ? Text.Trim()[..MaxTextLength]
                : Text.Trim();
        if (Category is { } cat)
            note.Category = cat;
        // Applied after Category, so archive:true overrides any category given.
        if (Archive)
            note.Category = NoteCategory.Archive;
        if (Pinned is { } pin)
            note.Pinned = pin;
        if (Source is { } src)
            note.Source = src;
        // On this path the lists are replaced whole, not merged.
        if (Ingredients is { } ing)
            note.Ingredients = Lookup.CleanDistinct(ing);
        if (Tags is { } tags)
            note.Tags = Lookup.CleanDistinct(tags);
        // An About that resolves to nothing clears the existing subject.
        if (About.Length > 0)
            note.About = ResolveAbout(world, About);
        // Only full writes are stamped. The kept-note path leaves the time alone.
        note.Minute = world.Clock.TotalMinutes;
        return ChangeOutcome.Hidden($"Note '{note.Title}' written ({note.Category}).");
    }

    /// <summary>
    /// Tries person, then place, then carried item; the first match wins. Resolving marks a person
    /// or place as rumored.
    /// </summary>
    private static string ResolveAbout(WorldState world, string about)
    {
        if (world.FindCharacter(about) is { } person && person.Id != world.PlayerId)
        {
            world.Known.MarkPersonRumored(person.Id);
            return person.Id;
        }
        if (world.FindLocation(about) is { } place)
        {
            world.Known.MarkPlaceRumored(place.Id);
            return place.Id;
        }
        if (world.Player.Inventory.Find(about) is { } item)
            return Lookup.Slug(item.Name);
        return "";
    }
}

/// <summary>
/// A note is deleted, found by its id, case-insensitively, or by its slug.
/// </summary>
public sealed record DeleteNote : WorldChange
{
    public required string Id { get; init; }

    public override ChangeOutcome ApplyTo(WorldState world)
    {
        if (string.IsNullOrWhiteSpace(Id))
            return ChangeOutcome.Rejected("Note id is required.");
        var slug = Lookup.Slug(Id);
        // Matches the exact id, the trimmed id ignoring case, or its slug. The length check stops
        // a slug that reduces to nothing from matching.
        var note = world.Notes.FirstOrDefault(n =>
            n.Id == Id || n.Id.Equals(Id.Trim(), StringComparison.OrdinalIgnoreCase)
            || (slug.Length > 0 && n.Id == slug));
        if (note == null)
            return ChangeOutcome.Rejected($"No note called '{Id}'.");
        world.Notes.Remove(note);
        return ChangeOutcome.Hidden($"Deleted note '{note.Title}'.");
    }
}
