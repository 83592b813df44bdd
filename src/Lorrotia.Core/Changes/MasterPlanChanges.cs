/*
 * Three world changes that edit the shared WorldSpine and the world's Facts dictionary, each
 * returning a Rejected or Hidden ChangeOutcome. SetSpine merges a crisis, player anchor,
 * environment entries and seed fronts into the spine, then marks it initialized. AdvanceFront and
 * PivotFront only act on fronts whose status is Active, so a front must already be in the spine
 * (for example, placed there by SetSpine) before either can touch it. Every check runs before any
 * write, so a rejected change leaves the world untouched. Both front changes reset TurnsSinceShift
 * when they succeed.
 */
using System.ComponentModel;
using Lorrotia.Core.World;

namespace Lorrotia.Core.Changes;

/// <summary>The campaign's inciting event / end-state sketch. Models emit this once, at genesis.</summary>
public sealed record SetSpine : WorldChange
{
    [Description("What the world is generally about: the major summons, transformation, disaster, reality fracture, shortage, migration, war-brewing, corruption, etc. Make it general enough for nations, cities, crime, folklore, and ordinary daily life. 1-3 sentences.")]
    public string CentralCrisis { get; init; } = "";

    [Description("Where is the player in relation to this? Do not spotlight them; use this for background pressure, consequences, and ordinary-life contact rather than making them the protagonist.")]
    public string PlayerAnchor { get; init; } = "";

    [Description("Durable facts about the setting's baseline reality: energy sources, magic type, government, technology, social order. e.g. {\"twilightBehavior\": \"squids bloom from sky breaks\"}")]
    public Dictionary<string, string> Environment { get; init; } = [];

    /// <summary>
    /// ApplyTo uses only entries with a non-blank title whose portents still number at least 2
    /// after Lookup.CleanDistinct.
    /// </summary>
    [Description("The numbered, named plotlines of the plan (3-6 total from genesis), INCLUDING the earliest lead-up.")]
    public List<FrontSeed> Fronts { get; init; } = [];

    public override ChangeOutcome ApplyTo(WorldState world)
    {
        var spine = world.Spine;
        // True when either the incoming crisis or the one already stored is non-blank, so an
        // already-seeded spine can accept a SetSpine that carries no crisis of its own.
        var hadCrisis = !string.IsNullOrWhiteSpace(CentralCrisis) || !string.IsNullOrWhiteSpace(spine.CentralCrisis);

        // Anti-fizzle floor: only fronts with a title and at least 2 distinct portents count.
        var fronts = Fronts
            .Where(f => !string.IsNullOrWhiteSpace(f.Title) && Lookup.CleanDistinct(f.Portents).Count >= 2)
            .ToList();
        // Rejects only when there is nothing at all: no crisis (new or stored), no usable incoming
        // front and no existing front.
        if (!hadCrisis && fronts.Count == 0 && spine.Fronts.Count == 0)
            return ChangeOutcome.Rejected("Master plan needs a central crisis or valid fronts with at least 2 portents.");

        // Blank incoming fields are skipped rather than clearing stored values, so SetSpine merges
        // instead of replacing.
        if (!string.IsNullOrWhiteSpace(CentralCrisis)) spine.CentralCrisis = CentralCrisis.Trim();
        if (!string.IsNullOrWhiteSpace(PlayerAnchor)) spine.PlayerAnchor = PlayerAnchor.Trim();
        foreach (var (key, value) in Environment)
        {
            // Keys are normalized by Lookup.Slug; keys with an empty slug and blank values are
            // dropped, and a later key with the same slug overwrites an earlier one.
            var slug = Lookup.Slug(key);
            if (slug.Length > 0 && !string.IsNullOrWhiteSpace(value)) spine.Environment[slug] = value.Trim();
        }

        foreach (var seed in fronts)
        {
            // A non-empty Id wins over the title even if it is only spaces; if that slug comes out
            // empty, the seed is skipped rather than falling back to the title.
            var id = Lookup.Slug(seed.Id.Length > 0 ? seed.Id : seed.Title);
            if (id.Length == 0) continue;
            var portents = Lookup.CleanDistinct(seed.Portents);
            // A seed whose id already exists updates that front in place instead of adding a
            // duplicate.
            var existing = spine.FindFront(id);
            if (existing is null)
            {
                spine.Fronts.Add(new StoryFront
                {
                    Id = id,
                    Title = seed.Title.Trim(),
                    Impulse = seed.Impulse.Trim(),
                    Portents = portents,
                    ImpendingDoom = seed.ImpendingDoom.Trim(),
                    PivotRule = seed.PivotRule.Trim(),
                });
            }
            else
            {
                // The filter above guarantees a non-blank title, so the title is always replaced;
                // the other fields change only when the seed supplies a value.
                existing.Title = seed.Title.Trim();
                if (!string.IsNullOrWhiteSpace(seed.Impulse)) existing.Impulse = seed.Impulse.Trim();
                if (portents.Count >= 2) existing.Portents = portents;
                if (!string.IsNullOrWhiteSpace(seed.ImpendingDoom)) existing.ImpendingDoom = seed.ImpendingDoom.Trim();
                if (!string.IsNullOrWhiteSpace(seed.PivotRule)) existing.PivotRule = seed.PivotRule.Trim();
            }
        }

        spine.Initialized = true;
        spine.NeedsGenesis = false; // the plan exists now
        return ChangeOutcome.Hidden($"Master plan anchored ({spine.ActiveFronts.Count()} active fronts).");
    }
}

/// <summary>Advance a front because player action, time, or GM machinery exposed movement along its pressure line.</summary>
public sealed record AdvanceFront : WorldChange
{
    [Description("Which front moved (by its title or id).")]
    public required string Front { get; init; }

    [Description("Optional context for continuity, e.g. 'player may have stopped it — consequences unfolding'.")]
    public string Note { get; init; } = "";

    [Description("Optional new portent discovered on the way: a fresher concrete sign of the front.")]
    public string NewPortent { get; init; } = "";

    /// <summary>
    /// ApplyTo stores this fact only when FactValue is also non-blank; otherwise the Note path is
    /// used.
    /// </summary>
    [Description("Optional durable fact revealed by this movement. Example: ext/Hag/moving.")]
    public string FactKey { get; init; } = "";

    /// <summary>
    /// ApplyTo reads this only together with a non-blank FactKey.
    /// </summary>
    [Description("Optional value paired with factKey, or a shorter note value when no factKey is supplied. Example: true.")]
    public string FactValue { get; init; } = "";

    public override ChangeOutcome ApplyTo(WorldState world)
    {
        var front = world.Spine.FindFront(Front);
        // Transformed or culminated fronts are rejected as well as unknown ones, so a closed front
        // can never advance.
        if (front is null || front.Status != FrontStatus.Active) return ChangeOutcome.Rejected($"No active front called '{Front}'.");

        if (!string.IsNullOrWhiteSpace(NewPortent))
        {
            var portent = NewPortent.Trim();
            // The new portent is added, with case-insensitive deduplication, before the step
            // moves, so it lengthens the track the step is measured against.
            if (!front.Portents.Contains(portent, StringComparer.OrdinalIgnoreCase)) front.Portents.Add(portent);
        }
        // The step is capped at the portent count. Example: with 3 portents, step 2 becomes 3, and
        // a further advance leaves it at 3 unless a new portent raises the count to 4.
        if (front.CurrentStep < front.Portents.Count) front.CurrentStep++;
        // Key and value together take priority; a Note is stored only when they are not both
        // present.
        if (!string.IsNullOrWhiteSpace(FactKey) && !string.IsNullOrWhiteSpace(FactValue))
            world.Facts[FactKey.Trim()] = FactValue.Trim();
        else if (!string.IsNullOrWhiteSpace(Note))
            world.Facts[$"front_{front.Id}_step_{front.CurrentStep}"] = Note.Trim();
        // Written on every advance that lands on or past the last portent, so repeat advances
        // rewrite the same doom_ key.
        if (front.CurrentStep >= front.Portents.Count && !string.IsNullOrWhiteSpace(front.ImpendingDoom))
            world.Facts["doom_" + front.Id] = front.ImpendingDoom;
        world.Spine.TurnsSinceShift = 0;
        return ChangeOutcome.Hidden($"Front '{front.Title}' advanced ({front.CurrentStep}/{front.Portents.Count}).");
    }
}

/// <summary>Transform or culminate a front and install an organic successor. This is the only sanctioned front-closer.</summary>
public sealed record PivotFront : WorldChange
{
    [Description("Which front is pivoting (by its title or id).")]
    public required string Front { get; init; }

    /// <summary>
    /// Any status except Active is accepted; Active is rejected in ApplyTo.
    /// </summary>
    [Description("Outcome of the front: 'transformed' (it became something else — successor implied) or 'culminated'.")]
    public FrontStatus OutcomeStatus { get; init; } = FrontStatus.Transformed;

    [Description("What became of it: the durable world fact this left behind. e.g. 'The ancient sealing failed — the city dreams now'.")]
    public required string FalloutFact { get; init; }

    /// <summary>
    /// When empty, ApplyTo derives the successor id from the slug of SuccessorTitle.
    /// </summary>
    [Description("Id to give the successor front (required for 'transformed', since that implies a successor).")]
    public string SuccessorId { get; init; } = "";

    [Description("Organic successor front title. Required whenever a front resolves.")]
    public required string SuccessorTitle { get; init; }

    [Description("Impulse of the successor front.")]
    public string SuccessorImpulse { get; init; } = "";

    [Description("Portents of the successor front (2-5).")]
    public List<string> SuccessorPortents { get; init; } = [];

    [Description("Impending doom of the successor front — it automatically becomes the new oldest active front if this is the longest-running one.")]
    public string SuccessorDoom { get; init; } = "";

    [Description("The pivot_rule of the successor front.")]
    public string SuccessorPivotRule { get; init; } = "";

    public override ChangeOutcome ApplyTo(WorldState world)
    {
        var front = world.Spine.FindFront(Front);
        if (front is null || front.Status != FrontStatus.Active) return ChangeOutcome.Rejected($"No active front called '{Front}'.");
        // A pivot must close the front, so keeping it Active is refused.
        if (OutcomeStatus == FrontStatus.Active) return ChangeOutcome.Rejected("Pivot outcomeStatus must be transformed or culminated.");
        // Anti-fizzle: the fallout is the whole point — it keeps consequences durable.
        if (string.IsNullOrWhiteSpace(FalloutFact)) return ChangeOutcome.Rejected("Anti-fizzle rule: closing a front requires a concrete falloutFact.");
        if (string.IsNullOrWhiteSpace(SuccessorTitle)) return ChangeOutcome.Rejected("Anti-fizzle rule: closing a front requires a successorTitle.");
        var seedPortents = Lookup.CleanDistinct(SuccessorPortents);
        if (seedPortents.Count < 2) return ChangeOutcome.Rejected("Anti-fizzle rule: successor front needs at least 2 portents.");

        // The successor id must differ from the closing front's id, or the front would name itself
        // as its own replacement.
        var successorId = Lookup.Slug(SuccessorId.Length > 0 ? SuccessorId : SuccessorTitle);
        if (successorId.Length == 0 || successorId == front.Id) return ChangeOutcome.Rejected("Successor front needs a distinct valid id.");
        var activeCount = world.Spine.ActiveFronts.Count();
        var existingSuccessor = world.Spine.FindFront(successorId);
        // Reviving an already-active successor adds no active front while the closed one is lost,
        // leaving activeCount - 1 active. A new or inactive successor keeps the count level, so
        // this check applies only to the active case.
        if (existingSuccessor is not null && existingSuccessor.Status == FrontStatus.Active && activeCount - 1 < WorldSpine.MinActiveFronts)
            return ChangeOutcome.Rejected("Anti-fizzle rule: cannot drop active fronts below 2.");

        // The old front stays in the list with its closing status and a link to its successor,
        // rather than being removed.
        front.Status = OutcomeStatus;
        front.ReplacedByFrontId = successorId;
        // The fallout is stored under fallout_ plus the old id, so it persists after the front
        // closes.
        world.Facts["fallout_" + front.Id] = FalloutFact.Trim();

        if (existingSuccessor is null)
        {
            world.Spine.Fronts.Add(new StoryFront
            {
                Id = successorId,
                Title = SuccessorTitle.Trim(),
                Impulse = SuccessorImpulse.Trim(),
                Portents = seedPortents,
                ImpendingDoom = SuccessorDoom.Trim(),
                PivotRule = SuccessorPivotRule.Trim(),
                Status = FrontStatus.Active,
            });
        }
        else
        {
            // Unlike SetSpine's merge, every field is overwritten, even with blanks. An inactive
            // successor is reactivated, and its step restarts at 0 against the new portents.
            existingSuccessor.Title = SuccessorTitle.Trim();
            existingSuccessor.Impulse = SuccessorImpulse.Trim();
            existingSuccessor.Portents = seedPortents;
            existingSuccessor.ImpendingDoom = SuccessorDoom.Trim();
            existingSuccessor.PivotRule = SuccessorPivotRule.Trim();
            existingSuccessor.Status = FrontStatus.Active;
            existingSuccessor.CurrentStep = 0;
        }

        world.Spine.TurnsSinceShift = 0;
        return ChangeOutcome.Hidden($"Front '{front.Title}' pivoted into '{SuccessorTitle.Trim()}'.");
    }
}
