/*
 * Maps storyteller ids to catalogue entries and transports, and provides a scripted transport that
 * can stand in for a real model. Describe overlays an install check on the fixed Defaults entry,
 * and Create turns an id plus an optional model into a live transport. ScriptedTransport logs each
 * request, waits for its optional delay, then calls its reply function. That function either pops
 * queued strings or, in offline mode, builds a phase-specific JSON reply. The offline reply
 * depends on a shared turn counter, the current UI language and the player action pulled out of
 * the prompt.
 */
using System.Text.Json;
using Lorrotia.Core.Localization;

namespace Lorrotia.Brain.Transport;

/// <summary>A storyteller provider. DefaultModel drives the main generation; HelperModel the small chores.</summary>
public sealed record ProviderInfo(string Id, string Label, string DefaultModel, string HelperModel, IReadOnlyList<string> Models, bool Installed);

/// <summary>
/// The storyteller registry. Four providers:
/// Claude Code, Codex, OpenCode and Offline (no AI at all).
/// </summary>
public static class Providers
{
    /// <summary>
    /// These ids are the keys every switch below matches on, so renaming a value changes what
    /// callers must pass and what the error messages list.
    /// </summary>
    public const string Claude = "claude";
    public const string Codex = "codex";
    public const string OpenCode = "opencode";
    public const string Offline = "offline";

    /// <summary>
    /// The order here fixes the order All returns and the order the unknown-id error messages list
    /// the choices in.
    /// </summary>
    public static IReadOnlyList<string> Ids { get; } = [Claude, Codex, OpenCode, Offline];

    /// <summary>Install-free descriptions of the catalogue; Describe checks whether each CLI is found on this machine.</summary>
    public static ProviderInfo Defaults(string id) => id switch
    {
        Claude => new ProviderInfo(Claude, "Claude Code", "sonnet", "haiku", ["sonnet", "opus", "haiku"], true),
        Codex => new ProviderInfo(Codex, "Codex", "default", "default", ["default"], true),
        OpenCode => new ProviderInfo(OpenCode, "OpenCode", "opencode-go/deepseek-v4.1-flash", "opencode-go/deepseek-v4.1-flash",
            ["opencode-go/deepseek-v4.1-flash", "opencode-go/claude-haiku-5-5", "opencode-go/kimi-k3"], true),
        Offline => new ProviderInfo(Offline, "Offline (no AI)", Offline, Offline, [Offline], true),
        _ => throw new ArgumentException($"Unknown storyteller '{id}'. Use one of: {string.Join(", ", Ids)}.")
    };

    /// <summary>
    /// Offline is always marked installed because it needs no executable. The other providers are
    /// installed only if CliTransport.Locate finds their CLI. An unknown id throws from Defaults
    /// before any lookup happens.
    /// </summary>
    public static ProviderInfo Describe(string id) => Defaults(id) with { Installed = id == Offline || CliTransport.Locate(id) is not null };
    /// <summary>
    /// This probes every provider in Ids order on each call, so the result reflects the machine at
    /// call time.
    /// </summary>
    public static IReadOnlyList<ProviderInfo> All() => Ids.Select(Describe).ToList();

    /// <summary>
    /// Matching is exact and case-sensitive through the default string equality, so "Claude" is not
    /// known while "claude" is. A null id returns false instead of throwing.
    /// </summary>
    public static bool IsKnown(string id) => id is not null && Ids.Contains(id);

    /// <summary>Factory from an id and an optional model override (blank = the provider's own default).</summary>
    public static IModelTransport Create(string id, string? model = null)
    {
        // A null, empty or whitespace-only model falls back to the catalogue default, and any
        // other model is trimmed and passed through, so " opus " becomes "opus". With a blank
        // model, an unknown id throws here from Defaults, before the switch below is reached.
        string pick = string.IsNullOrWhiteSpace(model) ? Defaults(id).DefaultModel : model.Trim();
        return id switch
        {
            Claude => new ClaudeCliTransport(pick),
            Codex => new CodexCliTransport(pick),
            OpenCode => new OpenCodeCliTransport(pick),
            Offline => ScriptedTransport.Offline(),
            _ => throw new ArgumentException($"Unknown storyteller '{id}'. Use one of: {string.Join(", ", Ids)}.")
        };
    }
}

/// <summary>
/// A transport that answers from a script: either queued replies, or the offline storyteller's
/// deterministic, phase-aware output. Offline narration is honest about being scripted;
/// everything else is valid JSON so the pipeline runs without a model.
/// </summary>
public sealed class ScriptedTransport(Func<ModelRequest, string> reply, string name = "scripted") : IModelTransport
{
    /// <summary>
    /// Every request is appended before any delay, so calls that are later cancelled still show up
    /// in this log.
    /// </summary>
    public List<ModelRequest> Requests { get; } = [];
    public string Name => name;

    /// <summary>
    /// Replies come back in the order given, one per call. Once they are used up, each further call
    /// throws BrainException instead of repeating the last reply.
    /// </summary>
    public static ScriptedTransport Queue(params string[] replies)
    {
        var queue = new Queue<string>(replies);
        return new ScriptedTransport(_ => queue.Count > 0 ? queue.Dequeue() : throw new BrainException("Scripted transport ran out of replies."));
    }

    public static ScriptedTransport Offline()
    {
        // The counter is captured by the closure, so it belongs to this one transport instance and
        // keeps counting across calls; the first reply sees n = 1.
        int turn = 0;
        return new ScriptedTransport(request =>
        {
            // Interlocked gives concurrent calls distinct turn numbers, so two overlapping
            // requests never rotate to the same title or paragraph by accident.
            int n = Interlocked.Increment(ref turn);
            // The language is checked on every call, so switching Loc mid-session changes the very
            // next offline reply.
            return Loc.IsChinese ? OfflineChinese(request, n) : OfflineEnglish(request, n);
        }, Providers.Offline)
        {
            // The variable holds seconds read with the invariant culture and clamped to the range
            // 0 to 60. For example, "2.5" gives a 2.5 s pause, "-3" gives none and "120" gives 60
            // s. A missing or unparsable value means no delay.
            Delay = double.TryParse(Environment.GetEnvironmentVariable("LORROTIA_OFFLINE_DELAY"),
                System.Globalization.CultureInfo.InvariantCulture, out double seconds)
                ? TimeSpan.FromSeconds(Math.Clamp(seconds, 0, 60)) : TimeSpan.Zero
        };
    }

    /// <summary>
    /// English offline replies are chosen by phase. Intent echoes the player's action back in the
    /// second person. Narrate always advances time by five minutes. When the prompt has no action,
    /// it offers three opening choices that match the fixed opening scene, otherwise just "Look
    /// around". Chronicle picks a title by n modulo five, so n = 7 gives "A Question Asked Twice".
    /// Notes produce one note only on every third turn, for example id offline_note_6 at n = 6. Any
    /// phase not listed gets "{}".
    /// </summary>
    private static string OfflineEnglish(ModelRequest request, int n) => request.Phase switch
    {
        BrainPhase.Intent => Json(new { echo = Echo(Action(request.User)), summary = "The player acts.", checks = Array.Empty<object>(), minutes = 5 }),
        BrainPhase.Narrate => Json(new
        {
            narration = Narration(n, Action(request.User)),
            changes = new object[] { new { op = "advance_time", minutes = 5 } },
            actions = Action(request.User).Length == 0
                ? new object[] { new { label = "Refuse the demand", command = "I keep a hand near my weapon and refuse to hand anything over." },
                                 new { label = "Ask their terms", command = "I ask what it takes to settle this without trouble." },
                                 new { label = "Look around", command = "I look around carefully." } }
                : new object[] { new { label = "Look around", command = "I look around carefully." } }
        }),
        BrainPhase.Genesis => Json(new
        {
            summary = "Master plan seeded (offline).",
            changes = new object[]
            {
                new { op = "set_spine", centralCrisis = "Forces in the dark gather around your path, waiting to see which way you turn.", playerAnchor = "You stand at the edge of an opening crisis that demands an answer.", environment = new { managed_stakes_delta = "tense, expectant dusk", rumor = "rumors moving ahead of you" },
                    fronts = new object[]
                    {
                        new { id = "gathering_shadow", title = "The Gathering Shadow", impulse = "Seize control before dawn", portents = new[] { "Scouts test the outer gates.", "Roads are closed to travelers.", "An ally is cornered.", "The usurper strikes openly." }, impendingDoom = "The realm locks down under hostile rule.", pivotRule = "If thwarted early, scattered lieutenants raid the countryside instead." },
                        new { id = "unquiet_rumor", title = "Whispered Betrayal", impulse = "Turn trusted hands against each other", portents = new[] { "A forged order circulates.", "A watch captain changes loyalties.", "Innocent messengers are arrested." }, impendingDoom = "No sanctuary remains safe from suspicion.", pivotRule = "If exposed, the conspirators burn their ledgers and hire mercenaries." }
                    }
                },
                new { op = "clue", id = "offline_clue_1", truth = "Someone near the gate accepted coin before dark.", hints = new[] { "muddy bootprints by the side postern", "a nervous stable hand", "an unsealed wax receipt" }, front = "gathering_shadow" },
                new { op = "butterfly", id = "offline_opening_ripple", cause = "You survived the opening shock.", effect = "Those who expected your silence now scramble to adjust.", pendingPayoff = "A patrol or scout arrives carrying orders meant for someone else." }
            }
        }),
        BrainPhase.StateKeeper => "{\"summary\": \"Ledger checked (offline).\", \"changes\": []}",
        BrainPhase.Chronicle => Json(new
        {
            title = ChapterTitles[n % ChapterTitles.Length],
            description = "The night went on, and nothing was quite as it looked.",
            synopsis = "You moved through the dark and the wet, asking questions and keeping your own counsel. People answered some of them, and lied about others. (Offline chapter: set a real storyteller for real summaries.)"
        }),
        BrainPhase.Notes => n % 3 == 0 ? Json(new { notes = new[] { new { id = $"offline_note_{n}", category = "knowledge", title = "Something I noticed", text = "The wind has turned. I should remember where I left the path. (Offline note.)" } } }) : "{\"notes\": []}",
        BrainPhase.WorldPulse => "{\"summary\": \"Nothing moved (offline).\", \"changes\": []}",
        BrainPhase.Translate => "{\"items\": {}}",
        _ => "{}"
    };

    /// <summary>
    /// The Chinese version mirrors the English one phase for phase. It keeps the same ops, ids and
    /// field names and translates only the text, so downstream code sees the same structure in
    /// either language.
    /// </summary>
    private static string OfflineChinese(ModelRequest request, int n) => request.Phase switch
    {
        BrainPhase.Intent => Json(new
        {
            echo = EchoZh(Action(request.User)),
            summary = "玩家采取行动。",
            checks = Array.Empty<object>(),
            minutes = 5
        }),
        BrainPhase.Narrate => Json(new
        {
            narration = NarrationZh(n, Action(request.User)),
            changes = new object[] { new { op = "advance_time", minutes = 5 } },
            actions = Action(request.User).Length == 0
                ? new object[] { new { label = "按住兵刃拒绝交出", command = "我手按随身兵刃，拒绝把怀里的东西交出去。" },
                                 new { label = "试探对方条件", command = "我开口试探对方究竟开什么价码才肯罢休。" },
                                 new { label = "环顾四周", command = "我仔细环顾四周。" } }
                : new object[] { new { label = "环顾四周", command = "我仔细环顾四周。" } }
        }),
        BrainPhase.Genesis => Json(new
        {
            summary = "已布下主线骨架（离线模式）。",
            changes = new object[]
            {
                new
                {
                    // set_spine carries the central crisis, the player's anchor, the environment
                    // and two fronts, each with an id, impulse, portents, impending doom and pivot
                    // rule.
                    op = "set_spine",
                    centralCrisis = "暗处的势力正悄悄向你落脚之处合拢，观望你会往哪边踏出第一步。",
                    playerAnchor = "你就站在风波骤起的门槛上，局势迫使你不得不作出回应。",
                    environment = new { managed_stakes_delta = "暮色沉沉，人心紧绷", rumor = "流言比行人走得更快" },
                    fronts = new object[]
                    {
                        new
                        {
                            // The clue below points at this id through its front field, so the two
                            // must stay spelled the same.
                            id = "gathering_shadow",
                            title = "暗流逼近",
                            impulse = "趁天明前抢占要道与实权",
                            portents = new[] { "暗哨开始试探外围通道。", "过往行旅遭到盘查阻拦。", "一名知情者被逼进死角。", "幕后主使撕破脸皮直接出手。" },
                            impendingDoom = "整片地界在敌意搜捕与封锁下彻底闭门。",
                            pivotRule = "若早期受挫，散落的同伙会转为沿途劫掠与灭口。"
                        },
                        new
                        {
                            id = "unquiet_rumor",
                            title = "暗中生变",
                            impulse = "挑拨原本互信的人手反目成仇",
                            portents = new[] { "一纸伪造的命令在暗中流传。", "某个把门守卫悄然换了立场。", "无辜的信使在半道被扣押。" },
                            impendingDoom = "猜忌蔓延，再无一处落脚地可称安稳。",
                            pivotRule = "若败露，同谋者会烧毁账册并另雇刀手灭口。"
                        }
                    }
                },
                new { op = "clue", id = "offline_clue_1", truth = "天黑前有人在门旁偷偷收过钱。", hints = new[] { "侧门石阶旁的泥泞靴印", "神色慌张的马夫", "一张没有盖印的油蜡收据" }, front = "gathering_shadow" },
                new { op = "butterfly", id = "offline_opening_ripple", cause = "你安然熬过了最初那场变故。", effect = "原本料定你会闭嘴或失手的人不得不临时变阵。", pendingPayoff = "一支巡逻人马或信使不久后将带着发给别人的密令赶来。" }
            }
        }),
        BrainPhase.StateKeeper => "{\"summary\": \"账本已核对（离线模式）。\", \"changes\": []}",
        BrainPhase.Chronicle => Json(new
        {
            title = ChapterTitlesZh[n % ChapterTitlesZh.Length],
            description = "夜色渐深，眼见的一切都未必如表面那般安分。",
            synopsis = "你在湿冷与暗影中来回奔走，四处打听消息，也守着自己的秘密。有人回答了你的几句追问，另一些问题则只换来半真半假的敷衍。（离线章节：切换真实叙事者即可生成完整剧情回顾。）"
        }),
        BrainPhase.Notes => n % 3 == 0 ? Json(new { notes = new[] { new { id = $"offline_note_{n}", category = "knowledge", title = "留意到的事", text = "风向变了。我得记牢自己是从哪条岔路走过来的。（离线笔记。）" } } }) : "{\"notes\": []}",
        BrainPhase.WorldPulse => "{\"summary\": \"周边暂未起大波澜（离线模式）。\", \"changes\": []}",
        BrainPhase.Translate => "{\"items\": {}}",
        _ => "{}"
    };

    /// <summary>Artificial latency before each reply; zero answers at once.</summary>
    public TimeSpan Delay { get; init; }

    /// <summary>
    /// The steps run as record, then wait, then reply. If the token cancels during the delay,
    /// Task.Delay throws before reply runs, so the offline turn counter only advances for answers
    /// that are actually produced.
    /// </summary>
    public async Task<string> CompleteAsync(ModelRequest request, CancellationToken ct)
    {
        // The list itself serves as the lock so that overlapping calls never add to it at the same
        // time.
        lock (Requests) Requests.Add(request);
        if (Delay > TimeSpan.Zero) await Task.Delay(Delay, ct);
        return reply(request);
    }

    /// <summary>
    /// Both title arrays have five entries and are indexed by n modulo their own length, so they
    /// must stay non-empty.
    /// </summary>
    private static readonly string[] ChapterTitles = ["Salt and Lantern Light", "What the Tide Left", "A Question Asked Twice", "The Long Way Round", "Small Debts"];
    private static readonly string[] ChapterTitlesZh = ["盐味与提灯光", "潮水留下的东西", "同一句追问", "绕远的路", "零碎旧账"];
    /// <summary>
    /// Narration takes entries n and n + 1 modulo four, so one reply always shows two different,
    /// consecutive paragraphs. For example, n = 3 gives entries 3 and 0.
    /// </summary>
    private static readonly string[] Paragraphs =
    [
        "The wind keeps coming off the water, cold and steady, and carries the smell of tar and wet rope. Somewhere behind you a gull complains about nothing.",
        "A lamp is lit in a window further along. Someone inside is arguing about money in a low, tired voice, and then the shutter closes.",
        "The ground is soft underfoot. Your boots leave prints that fill slowly with water, and you notice older prints beside them, smaller, going the same way.",
        "Far off, a bell rings twice and stops. Nobody around you looks up; whatever it means, it is ordinary here."
    ];
    private static readonly string[] ParagraphsZh =
    [
        "风依旧稳定而阴冷地从水面上吹过来，裹着焦油与湿绳的气味。在你身后某处，一只海鸥无端聒噪了一声。",
        "前头有扇窗子亮起一盏油灯。屋里有人压低嗓音疲惫地争执着钱财归属，随即木窗咔哒一声关严了。",
        "脚下地面湿软松动。你的靴底踩出印子，很快渗满积水；旁侧还有一行更旧、更小的脚印，正往同一方向延伸。",
        "远处不知哪儿敲响两声钟，又归于沉寂。周围无人抬头；无论那钟声意味着什么，在这里都稀松平常。"
    ];

    /// <summary>
    /// An empty action means the prompt had no player action. In that case the fixed opening
    /// confrontation is returned, and it pairs with the three refusal, terms and look-around
    /// choices.
    /// </summary>
    private static string Narration(int n, string action) => action.Length == 0
        ? "Cold damp clings to your coat and sore limbs, your equipped gear still within reach at your hip and your coins and parcel tucked close against your side.\n\nLantern light swings up to chest height right in front of you. Iron taps once against wood, and an expectant hand stays out between you and the way ahead. \"Let's see what you're carrying—or pay your share right now before the watch comes down on both of us.\" (Offline storyteller: set LORROTIA_BRAIN=claude for real stories.)"
        : $"You do it, and the world answers slowly. {Paragraphs[n % Paragraphs.Length]}\n\n{Paragraphs[(n + 1) % Paragraphs.Length]} (Offline storyteller: set LORROTIA_BRAIN=claude for real stories.)";

    private static string NarrationZh(int n, string action) => action.Length == 0
        ? "湿冷寒气裹着你酸沉的四肢，随身装备仍挂在伸手可及的腰侧，仅存的几枚钱币与贴身信物紧抵在肋旁。\n\n一盏提灯正正抬到你胸前，铁器在木柄上轻敲了一下，一只摊开的手掌横在你与前路之间：“巡查的人马转眼就到——把你怀里护着的东西亮出来，或者现在交出买路钱，你自己选。”（离线叙事模式：在设置中切回 Claude Code、Codex 或 OpenCode 即可体验真实 AI 讲述。）"
        : $"你照着做了，周围的世界缓缓给出回应。{ParagraphsZh[n % ParagraphsZh.Length]}\n\n{ParagraphsZh[(n + 1) % ParagraphsZh.Length]}（离线叙事模式：在设置中切回 Claude Code、Codex 或 OpenCode 即可体验真实 AI 讲述。）";

    /// <summary>Pull the action out of "# PLAYER ACTION\n{action}\n" (or Chinese heading) in the prompt.</summary>
    private static string Action(string user)
    {
        // The pattern finds the English or Chinese heading, then captures the single line after it
        // up to the next newline. Only the first line of a multi-line action is taken, and an
        // action with no newline after it does not match and yields "".
        var match = System.Text.RegularExpressions.Regex.Match(user, @"# (?:PLAYER ACTION|玩家行动)\s*\n(.+?)\n");
        return match.Success ? match.Groups[1].Value.Trim() : "";
    }

    private static string Echo(string action)
    {
        // Returning early here also keeps the rest[0] access below from running on an empty
        // string.
        if (action.Length == 0) return "";
        // Only a leading "I" followed by whitespace becomes "You ", so "look at my map" gets no
        // "You" and ends up as "Look at your map".
        string rest = System.Text.RegularExpressions.Regex.Replace(action, @"^\s*I\s+", "You ", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        // "I check my remaining goods and gear" -> "You check your remaining goods and gear": swap the owner words too.
        rest = System.Text.RegularExpressions.Regex.Replace(rest, @"\b(my)\b", "your", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        // This pass is case-sensitive, unlike the two before it, so only a capital standalone "I"
        // becomes "you". A bare "I" with nothing after it ends up as "You".
        rest = System.Text.RegularExpressions.Regex.Replace(rest, @"\bI\b", "you");
        // The first character is capitalised only when it is a letter, so an action starting with
        // a quote or a digit is left as is.
        return char.IsLetter(rest[0]) ? char.ToUpper(rest[0]) + rest[1..] : rest;
    }

    /// <summary>Mechanical Chinese re-voicing of the player's action into the second person.</summary>
    private static string EchoZh(string action)
    {
        if (action.Length == 0) return "";
        // Unlike the English echo, a Chinese action always gains a leading 你. For example, "看看我的包"
        // becomes "你看看你的包".
        string rest = System.Text.RegularExpressions.Regex.Replace(action, @"^\s*我", "你");
        if (!rest.StartsWith("你", StringComparison.Ordinal)) rest = "你" + rest;
        return rest.Replace("我的", "你的", StringComparison.Ordinal).Replace("我", "你", StringComparison.Ordinal);
    }

    private static string Json(object value) => JsonSerializer.Serialize(value);
}
