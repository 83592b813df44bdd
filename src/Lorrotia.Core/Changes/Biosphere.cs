using Lorrotia.Core.World;

namespace Lorrotia.Core.Changes;

/// <summary>Set or clear an environmental factor ("weather", "alarm"...).</summary>
public sealed record SetEnvironment : WorldChange {
    /// <summary>Key, stored as a slug.</summary>
    public required string Key { get; init; }
    /// <summary>New value; empty clears the factor.</summary>
    public string Value { get; init; } = "";

    public override ChangeOutcome ApplyTo(WorldState world) {
        // Keys are slugged first, so differently written keys that slug alike name the same
        // factor.
        var key = Lookup.Slug(Key);
        if (key.Length == 0) return ChangeOutcome.Rejected("Environment factor needs a key.");
        if (string.IsNullOrWhiteSpace(Value)) {
            // Anti-fizzle: never clear the last active factor.
            if (world.Spine.Environment.Count <= 1 && world.Spine.Environment.ContainsKey(key))
                return ChangeOutcome.Rejected("Anti-fizzle rule: cannot clear the last active environmental factor.");
            world.Spine.Environment.Remove(key);
            return ChangeOutcome.Hidden($"Cleared environment '{key}'.");
        }
        // Setting never counts against the floor; only a blank value clears.
        world.Spine.Environment[key] = Value.Trim();
        return ChangeOutcome.Hidden($"Environment '{key}' = {Value.Trim()}");
    }
}

/// <summary>Track, surface, or update a floating (not yet firing) clue mechanism.</summary>
public sealed record ManageClue : WorldChange {
    /// <summary>Id of an existing clue, or omit to derive one from the truth text.</summary>
    public string Id { get; init; } = "";
    /// <summary>Plain-text mechanical truth; required for a brand-new mechanism.</summary>
    public string Truth { get; init; } = "";
    /// <summary>Surface hints to merge in (deduped).</summary>
    public List<string> Hints { get; init; } = [];
    /// <summary>Front id this floating clue feeds.</summary>
    public string Front { get; init; } = "";
    /// <summary>Whether the clue has been revealed in play.</summary>
    public bool? Revealed { get; init; }
    /// <summary>How the reveal happened.</summary>
    public string RevealedHow { get; init; } = "";

    public override ChangeOutcome ApplyTo(WorldState world) {
        // A given Id wins; otherwise the truth text serves both as lookup token and as source of
        // the slug id.
        var clueToken = Id.Length > 0 ? Id : Truth;
        var existing = world.Spine.FindClue(clueToken);
        var id = existing?.Id ?? Lookup.Slug(clueToken);
        if (id.Length == 0) return ChangeOutcome.Rejected("Clue needs an id or truth.");

        if (existing == null) {
            if (string.IsNullOrWhiteSpace(Truth)) return ChangeOutcome.Rejected($"New clue '{id}' needs truth text.");
            var clue = new FloatingClue {
                Id = id,
                Truth = Truth.Trim(),
                SurfaceHints = Lookup.CleanDistinct(Hints),
                FrontId = Lookup.Slug(Front),
                Revealed = Revealed ?? false,
                RevealedHow = RevealedHow.Trim()
            };
            world.Spine.Clues.Add(clue);
            // Revealed clues go first; with none revealed the oldest, at index 0, is dropped, so a
            // newly added clue can be pruned only if the list has no other entries.
            while (world.Spine.Clues.Count > WorldSpine.MaxClues) {
                var drop = world.Spine.Clues.FirstOrDefault(c => c.Revealed) ?? world.Spine.Clues[0];
                world.Spine.Clues.Remove(drop);
            }
            world.Spine.TurnsSinceShift = 0; // a new floating clue is real evidence (anti-fizzle)
            return ChangeOutcome.Hidden($"Floating clue '{clue.Id}' tracked.");
        }

        // Taken before Revealed is applied below; only a false-to-true change counts as surfacing.
        var wasUnrevealed = Revealed == true && !existing.Revealed;
        if (!string.IsNullOrWhiteSpace(Truth)) existing.Truth = Truth.Trim();
        if (Hints.Count > 0) Lookup.MergeDistinct(existing.SurfaceHints, Hints);
        if (!string.IsNullOrWhiteSpace(Front)) existing.FrontId = Lookup.Slug(Front);
        // Revealed=false can hide a clue again, but that does not reset the shift counter.
        if (Revealed is { } nowRevealed) existing.Revealed = nowRevealed;
        if (!string.IsNullOrWhiteSpace(RevealedHow)) existing.RevealedHow = RevealedHow.Trim();
        if (wasUnrevealed) world.Spine.TurnsSinceShift = 0; // surfacing in play is real evidence (anti-fizzle)
        return ChangeOutcome.Hidden(wasUnrevealed ? $"Clue '{existing.Id}' surfaced in play." : $"Clue '{existing.Id}' updated.");
    }
}

/// <summary>Record the mechanical cause-then-effect lesson behind a butterfly ripple.</summary>
public sealed record RecordButterfly : WorldChange {
    /// <summary>Stable slug id; omit to derive one from cause/effect.</summary>
    public string Id { get; init; } = "";
    /// <summary>What the player did (mechanically).</summary>
    public string Cause { get; init; } = "";
    /// <summary>What the player can later infer (mechanically).</summary>
    public string Effect { get; init; } = "";
    /// <summary>Optional payoff still pending.</summary>
    public string PendingPayoff { get; init; } = "";
    /// <summary>Mark a lesson paid off; pruning drops paid-off lessons first.</summary>
    public bool? PaidOff { get; init; }

    public override ChangeOutcome ApplyTo(WorldState world) {
        // With no Id, the slug is built from cause and effect joined by "_", so the same pair maps
        // to the same link.
        var id = Lookup.Slug(Id.Length > 0 ? Id : Cause + "_" + Effect);
        if (id.Length == 0) return ChangeOutcome.Rejected("Butterfly link needs an id, cause, or effect.");

        // Ids match ignoring case, so a case variant updates the existing link instead of adding
        // one.
        var existing = world.Spine.CausalLedger.FirstOrDefault(c => c.Id.Equals(id, StringComparison.OrdinalIgnoreCase));
        if (existing == null) {
            if (string.IsNullOrWhiteSpace(Cause) || string.IsNullOrWhiteSpace(Effect))
                return ChangeOutcome.Rejected($"New butterfly link '{id}' needs cause and effect.");
            world.Spine.CausalLedger.Add(new CausalLink {
                Id = id,
                Minute = world.Clock.TotalMinutes,
                Cause = Cause.Trim(),
                Effect = Effect.Trim(),
                PendingPayoff = PendingPayoff.Trim(),
                PaidOff = PaidOff ?? false
            });
            // Paid-off lessons are pruned first, then the oldest one.
            while (world.Spine.CausalLedger.Count > WorldSpine.MaxCausalLinks) {
                var drop = world.Spine.CausalLedger.FirstOrDefault(l => l.PaidOff) ?? world.Spine.CausalLedger[0];
                world.Spine.CausalLedger.Remove(drop);
            }
            world.Spine.TurnsSinceShift = 0; // a new lesson is real evidence (anti-fizzle)
            return ChangeOutcome.Hidden($"Butterfly ripple '{id}' recorded.");
        }

        // Cause is not changed on update; it may be part of the derived id.
        if (!string.IsNullOrWhiteSpace(Effect)) existing.Effect = Effect.Trim();
        if (!string.IsNullOrWhiteSpace(PendingPayoff)) existing.PendingPayoff = PendingPayoff.Trim();
        if (PaidOff is { } paid) existing.PaidOff = paid;
        // Any update resets the shift counter, even one that changes nothing.
        world.Spine.TurnsSinceShift = 0; // an updated lesson is real evidence (anti-fizzle)
        return ChangeOutcome.Hidden($"Butterfly ripple '{id}' updated.");
    }
}
