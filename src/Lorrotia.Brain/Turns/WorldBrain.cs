using Lorrotia.Brain.Context;
using Lorrotia.Brain.Packs;
using Lorrotia.Brain.Protocol;
using Lorrotia.Brain.Transport;
using Lorrotia.Core.Localization;
using Lorrotia.Core.Rules;
using Lorrotia.Core.World;

namespace Lorrotia.Brain.Turns;

/// <summary>
/// The world-brain. Given the current world state + a player action, produces the next turn.
/// Pure and stateless: no hidden memory — the state is the context.
/// </summary>
public sealed class WorldBrain
{
    private IModelTransport transport = null!;
    private WorldPack pack = null!;
    private readonly ContextBuilder _context;
    private readonly IModelTransport _intentTransport;

    public WorldBrain(IModelTransport transport, WorldPack pack, ContextBuilder? context = null,
                      IModelTransport? intentTransport = null)
    {
        this.transport    = transport;
        this.pack         = pack;
        _context          = context ?? new ContextBuilder();
        _intentTransport  = intentTransport ?? transport;
    }

    public string TransportName => transport.Name;

    /// <summary>The backend this brain streams the prose narration through.</summary>
    public IModelTransport? Transport => transport;

    /// <summary>The backend used for the low-latency intent decision (same as the main transport if no separate intent transport was configured).</summary>
    public IModelTransport IntentTransport => _intentTransport;

    public WorldPack Pack => pack;

    // The pack's system prompt.
    private string System => pack.SystemPrompt();

    /// <summary>The intent phase only: reads the player's line and returns what they are trying and the checks
    /// it calls for. No narration. This is the first, light call.</summary>
    public async Task<IntentReply> InterpretAsync(WorldState world, PlayerAction action, CancellationToken ct)
    {
        // Both phases build the same context with secrets included, so the model reasons over
        // hidden state while the prompt tells it what may be shown.
        bool zh = Loc.IsChinese;
        var sb = new global::System.Text.StringBuilder()
            .AppendLine(_context.Build(world, includeSecrets: true))
            .AppendLine(zh ? "# 玩家行动\n" + action.Text + "\n" : "# PLAYER ACTION\n" + action.Text + "\n");
        string refIndex = pack.Content.Reference.FormatIndexForPrompt();
        // An empty index adds no heading or blank line, which keeps the intent prompt unchanged
        // for packs without reference chapters.
        if (refIndex.Length > 0) sb.AppendLine(refIndex).AppendLine();  // detail the player's line may bear on
        string user = sb.AppendLine(pack.Prompt("intent")).ToString();
        // Goes to the intent transport, which the constructor sets to the main transport when no
        // separate one is given.
        string raw = await _intentTransport.CompleteAsync(
            new ModelRequest(BrainPhase.Intent, System, user), ct);
        return ReplyParser.ParseIntent(raw);
    }

    /// <summary>The narration phase: takes the intent and the game-resolved rolls and returns the parsed
    /// narration reply.</summary>
    /// <remarks>
    /// <paramref name="onPartialNarration"/> (optional): fired on each streamed partial with just the
    /// accumulating prose (no metadata block) so a presentation layer can show the reply as it's written.
    /// The call still only returns once the full structured reply is available — the stream is purely a
    /// display affordance.
    /// </remarks>
    public async Task<NarrationReply> NarrateAsync(WorldState world, PlayerAction action, IntentReply intent,
        IReadOnlyList<CheckResult> rolls, CancellationToken ct,
        Action<string>? onPartialNarration = null)
    {
        // The prose turn receives the brain's intent, the game's roll results, and current world state.
        bool zh = Loc.IsChinese;
        // Art is listed before the action, so the offer of pictures is there even on the opening
        // turn.
        var sb = new global::System.Text.StringBuilder().AppendLine(_context.Build(world, includeSecrets: true));
        AppendArt(sb);
        if (action.Source == ActionSource.Opening)
        {
            // The opening has no player line or rolls: the pack's opening prompt stands in for them.
            sb.AppendLine(pack.Prompt("opening"));
        }
        else
        {
            sb.AppendLine(zh ? "# 玩家行动\n" + action.Text + "\n" : "# PLAYER ACTION\n" + action.Text + "\n");
            sb.AppendLine(zh
                ? $"# 玩家意图摘要\n{intent.Summary}（约 {intent.Minutes} 分钟）\n"
                : $"# WHAT THEY ARE TRYING\n{intent.Summary} (about {intent.Minutes} minutes)\n");
            sb.AppendLine(zh ? "# 骰子检定结果（游戏已掷出，结果为最终定局）" : "# DICE (already rolled by the game; these results are final)");
            // An empty roll list is stated outright instead of leaving the section blank, so the
            // dice heading is never followed by nothing.
            sb.AppendLine(rolls.Count == 0
                ? (zh ? "无需掷骰。" : "No roll needed.")
                : string.Join("\n", rolls.Select(r => "- " + r.Summary)));
            sb.AppendLine();
        }
        // Pack reference chapters relevant to this turn (at most 2).
        var relevant = pack.Content.Reference.SelectChapters(
            world,
            isOpening: action.Source == ActionSource.Opening,
            actionText: action.Text,
            requestedRefs: intent.Refs,
            checks: intent.Checks,
            rolls: rolls,
            2);
        if (relevant.Count > 0)
        {
            string refText = pack.Content.Reference.FormatChaptersForPrompt(relevant, 6800);
            // Formatting can still return nothing, so check the text as well as the chapter count.
            if (refText.Length > 0) sb.AppendLine(refText).AppendLine();
        }
        sb.AppendLine(pack.Prompt("narrate"));
        string raw = await transport.CompleteStreamingAsync(
            new ModelRequest(BrainPhase.Narrate, System, sb.ToString()),
            partial =>
            {
                // The transport streams either way; without a listener the partials are simply
                // ignored.
                if (onPartialNarration is null) return;
                string live = ReplyParser.ExtractStreamingNarration(partial);
                // Partials before any prose yield an empty string, and those are not forwarded, so
                // the listener never gets an empty update.
                if (live.Length > 0) onPartialNarration(live);
            }, ct);
        NarrationReply r = ReplyParser.ParseNarration(raw);

        // Keep the illustration only if the pack has that picture; otherwise drop it.
        return pack.HasArt(r.Image) ? r : r with { Image = null };
    }

    /// <summary>Lists the pack's available pictures and when to use each.</summary>
    private void AppendArt(global::System.Text.StringBuilder user)
    {
        // Uses the same HasArt test that filters the reply's image, so only pictures that would
        // survive the reply are offered.
        var visible = pack.Manifest.Art
            .Where(a => pack.HasArt(a.Key)).ToList();
        if (visible.Count == 0) return;
        user.AppendLine(Loc.IsChinese ? "# 可展示插画（极罕见：仅在氛围与转折完全契合时使用）" : "# PICTURES YOU MAY SHOW (rare: only when the moment truly fits)");
        foreach (var a in visible) user.AppendLine($"- {a.Key}: {a.When}");
        user.AppendLine();
    }
}
