using System.Globalization;
using System.Text.Json;
using Lorrotia.Core.Changes;
using Lorrotia.Core.Rules;
using Lorrotia.Core.Persistence;
using Lorrotia.Core.Views;

namespace Lorrotia.Brain.Protocol;

/// <summary>
/// Turns the hub's reply text into the engine's typed values.
///
/// The replies are JSON, but they may arrive with prose wrapped around them.
/// <c>TryReadObject</c> tries each <c>{</c> paired with its matching <c>}</c>
/// (brace-aware, so a <c>{</c> inside a string value doesn't end it); anything
/// outside is ignored. Each element is then
/// deserialised on its own into the SAME records a save file uses
/// (<see cref="WorldJson.Options"/>), so reading a change, a check, or an
/// action is one serialiser — the wire format and the save format are not
/// separate things.
///
/// Two shapes are read as JSON because JSON is the natural form for them, and
/// their validation lives here exactly as it would: an action without a label
/// is dropped and a blank command falls back to the label; a check whose
/// difficulty is outside the declared table is dropped, not repaired.
/// </summary>
public static class ReplyParser
{
    /// <summary>At most this many checks per beat.</summary>
    public const int MaxChecks = 3;

    /// <summary>At most this many retained references per decision.</summary>
    public const int MaxRefs = 3;

    /// <summary>At most this many offered actions per action set.</summary>
    public const int MaxActions = 6;

    /// <summary>At most this many notes per reconcile pass.</summary>
    public const int MaxNotes = 5;

    /// <summary>The intent, a turn's first reply.</summary>
    public static IntentReply ParseIntent(string raw)
    {
        // With no JSON object, the whole reply becomes the summary, with no checks or refs.
        if (!TryReadObject(raw, out var root))
            return new IntentReply { Summary = raw.Trim() };

        var checks = new List<CheckRequest>();
        // Take runs before the filter, so an invalid check still uses a slot. For example, four
        // checks where the first has DC 50 yield two.
        if (root.TryGetProperty("checks", out var arr) && arr.ValueKind == JsonValueKind.Array)
            foreach (var element in arr.EnumerateArray().Take(MaxChecks))
                // A difficulty the hub invented is dropped, not repaired.
                if (TryDeserialize<CheckRequest>(element, out var check)
                    && check.Dc is >= 1 and <= 40)
                    checks.Add(check);

        var refs = new List<string>();
        // As with checks, non-string or empty entries still consume one of the MaxRefs slots.
        if (root.TryGetProperty("refs", out var refsEl) && refsEl.ValueKind == JsonValueKind.Array)
            foreach (var element in refsEl.EnumerateArray().Take(MaxRefs))
                if (element.ValueKind == JsonValueKind.String
                    && element.GetString() is { Length: > 0 } name)
                    refs.Add(name.Trim());

        // Minutes must be an integer JSON number. If it is missing, 5 is used. Values are clamped
        // into 0..AdvanceTime.MaxMinutes, e.g. -10 becomes 0.
        return new IntentReply
        {
            Echo = GetString(root, "echo"),
            Summary = GetString(root, "summary"),
            Checks = checks,
            Refs = refs,
            Minutes = root.TryGetProperty("minutes", out var m) && m.TryGetInt32(out var minutes)
                ? Math.Clamp(minutes, 0, AdvanceTime.MaxMinutes) : 5,
        };
    }

    /// <summary>The narration reply: narration, changes, and the next actions.</summary>
    public static NarrationReply ParseNarration(string raw)
    {
        // A prose-only reply is shown as narration, flagged as a problem, with no changes or
        // actions.
        if (!TryReadObject(raw, out var root))
            return new NarrationReply { Narration = raw.Trim(), Problems = ["Reply had no JSON object."] };

        var problems = new List<string>();
        // Changes have no count cap, unlike checks, refs, actions and notes.
        var changes = ReadChanges(root, "changes", problems);

        // The MaxActions cap applies before the label test, so label-less entries still use a
        // slot.
        var actions = new List<ActionOption>();
        if (root.TryGetProperty("actions", out var arr) && arr.ValueKind == JsonValueKind.Array)
            foreach (var element in arr.EnumerateArray().Take(MaxActions))
            {
                var label = GetString(element, "label");
                var command = GetString(element, "command");
                // An action whose command is absent or blank plays its
                // label instead, so no button is drawn with nothing behind it.
                if (label.Length > 0)
                    actions.Add(new ActionOption(label, command is { Length: > 0 } ? command : label, null, true));
            }

        var narration = GetString(root, "narration");
        // Missing narration is recorded, but the reply still returns its changes and actions.
        if (narration.Length == 0)
            problems.Add("Reply had no narration.");

        var image = GetString(root, "image");
        return new NarrationReply
        {
            Narration = narration,
            Image = image.Length > 0 ? image : null,   // absent when scarce
            Changes = changes,
            Actions = actions,     // may be empty; the renderer sees
            Problems = problems,   // plainly that there are no actions.
        };
    }

    /// <summary>The chronicle's reply; null when it carries no chapter.</summary>
    public static ChapterReply? ParseChapter(string raw)
    {
        if (!TryReadObject(raw, out var root)) return null;
        var title = GetString(root, "title");
        var synopsis = GetString(root, "synopsis");
        // A chapter needs both title and synopsis. The description may be empty.
        return title.Length == 0 || synopsis.Length == 0
            ? null
            : new ChapterReply(title, GetString(root, "description"), synopsis);
    }

    /// <summary>A job's reply: changes and what it left out.</summary>
    public static ChangesReply ParseChanges(string raw)
    {
        if (!TryReadObject(raw, out var root))
            return new ChangesReply { Problems = ["Reply had no JSON object."] };
        var problems = new List<string>();
        return new ChangesReply
        {
            Summary = GetString(root, "summary"),
            Changes = ReadChanges(root, "changes", problems),
            Problems = problems,
        };
    }

    /// <summary>The notes job's reply: notes, capped at five.</summary>
    public static ChangesReply ParseNotes(string raw)
    {
        if (!TryReadObject(raw, out var root))
            return new ChangesReply { Problems = ["Reply had no JSON object."] };
        var problems = new List<string>();
        var notes = new List<WorldChange>();
        // Only the first MaxNotes entries are read. Each one that fails to deserialise is reported
        // with its raw JSON.
        if (root.TryGetProperty("notes", out var arr) && arr.ValueKind == JsonValueKind.Array)
            foreach (var element in arr.EnumerateArray().Take(MaxNotes))
                if (TryDeserialize<WriteNote>(element, out var note, out var why))
                    notes.Add(note);
                else problems.Add("Skipped note " + element.GetRawText() + ": " + why);
        return new ChangesReply { Changes = notes, Problems = problems };
    }

    /// <summary>
    /// The translation reply: each item's key paired with its translated text.
    /// </summary>
    public static Dictionary<string, string> ParseTranslationMap(string raw)
    {
        // Keys are compared exactly, case included.
        var map = new Dictionary<string, string>(StringComparer.Ordinal);
        if (!TryReadObject(raw, out var root)) return map;
        // Accept `{"items": {ref: name}}` too: the pair sits in an "items"
        // object in the original pipeline, and the hub may echo that shape.
        var holder = root.TryGetProperty("items", out var items) && items.ValueKind == JsonValueKind.Object ? items : root;
        // Non-string or empty values are skipped. A repeated key keeps its last value.
        foreach (var pair in holder.EnumerateObject())
            if (pair.Value.ValueKind == JsonValueKind.String
                && pair.Value.GetString() is { Length: > 0 } name)
                map[pair.Name] = name.Trim();
        return map;
    }

    /// <summary>
    /// The narration, read out of a reply in progress — everything
    /// after <c>"narration": "</c>, decoded, with the closing quote (and
    /// anything behind it) left out, because a reply still streaming has no
    /// closing quote yet and its <c>changes</c> mustn't apply before the beat
    /// does. Best-effort: a reply still inside its object's opening prose
    /// yields "".
    /// </summary>
    public static string ExtractStreamingNarration(string partial)
    {
        if (string.IsNullOrEmpty(partial)) return "";
        // The key counts only when followed by a colon and a string, so
        // "narration" quoted inside other prose can't hijack it. Raw JsonElement
        // byte offsets can't be probed on a document that is still going to
        // grow, so this walks the text and honours escapes by hand.
        var from = 0;
        while (true)
        {
            // The search is ordinal, and after each rejected hit it resumes one character past it.
            var key = partial.IndexOf("\"narration\"", from, StringComparison.Ordinal);
            if (key < 0) return "";
            // An odd run of backslashes before the quote means this "narration" sits inside
            // another string value.
            if (IsEscaped(partial, key)) { from = key + 1; continue; }
            var i = key + "\"narration\"".Length;
            while (i < partial.Length && char.IsWhiteSpace(partial[i])) i++;
            if (i >= partial.Length) return "";          // key seen, value not begun
            if (partial[i] != ':') { from = key + 1; continue; }
            i++;
            while (i < partial.Length && char.IsWhiteSpace(partial[i])) i++;
            if (i >= partial.Length) return "";
            if (partial[i] != '"') { from = key + 1; continue; }   // or a nested object, perhaps
            // The value is decoded only up to its closing quote, so anything after it (such as
            // changes) is never read here.
            return DecodeJsonString(partial, i + 1);
        }
    }

    private static bool IsEscaped(string s, int quoteIndex)
    {
        var backslashes = 0;
        for (var i = quoteIndex - 1; i >= 0 && s[i] == '\\'; i--) backslashes++;
        // For example, two backslashes before a quote escape each other, leaving the quote real.
        // Three escape it.
        return backslashes % 2 == 1;
    }

    /// <summary>
    /// <paramref name="start"/> is just past the value's opening quote; the
    /// result is everything up to the closing one, decoded. Stops at a lone
    /// trailing backslash (the next chunk will complete it) and at a
    /// truncated \u; an unknown escape keeps its character.
    /// </summary>
    private static string DecodeJsonString(string s, int start)
    {
        var sb = new System.Text.StringBuilder();
        var i = start;
        while (i < s.Length)
        {
            var c = s[i];
            if (c == '"') return sb.ToString();                     // the value is complete
            if (c != '\\') { sb.Append(c); i++; continue; }
            if (i + 1 >= s.Length) break;                           // escape in flight
            switch (s[i + 1])
            {
                case '"': sb.Append('"'); i += 2; break;
                case '\\': sb.Append('\\'); i += 2; break;
                case '/': sb.Append('/'); i += 2; break;
                case 'b': sb.Append('\b'); i += 2; break;
                case 'f': sb.Append('\f'); i += 2; break;
                case 'n': sb.Append('\n'); i += 2; break;
                case 'r': sb.Append('\r'); i += 2; break;
                case 't': sb.Append('\t'); i += 2; break;
                case 'u':
                    if (i + 6 > s.Length) return sb.ToString();     // truncated \u
                    if (int.TryParse(s.AsSpan(i + 2, 4), NumberStyles.HexNumber,
                            CultureInfo.InvariantCulture, out var code))
                    { sb.Append((char)code); i += 6; }
                    else { sb.Append('u'); i += 2; }                // malformed: drop the backslash
                    break;
                default: sb.Append(s[i + 1]); i += 2; break;        // unknown escape: the char stands
            }
        }
        // The text ran out before the closing quote, so the value still streaming is returned as
        // far as it goes.
        return sb.ToString();
    }

    private static List<WorldChange> ReadChanges(JsonElement root, string property, List<string> problems)
    {
        var changes = new List<WorldChange>();
        if (!root.TryGetProperty(property, out var arr) || arr.ValueKind != JsonValueKind.Array)
            return changes;
        // Every element is attempted. A failed one is reported with its raw JSON, and the rest are
        // still kept.
        foreach (var element in arr.EnumerateArray())
            // The element IS the change's own wire shape — `kind` plus its
            // fields — so it deserialises into the concrete record directly.
            if (TryDeserialize<WorldChange>(element, out var change, out var why))
                changes.Add(change);
            else problems.Add("Skipped change " + element.GetRawText() + ": " + why);
        return changes;
    }

    /// <summary>
    /// Hunts for a JSON object inside <paramref name="raw"/>: the first
    /// <c>{...}</c> candidate that parses; false when none does.
    /// </summary>
    public static bool TryReadObject(string raw, out JsonElement root)
    {
        root = default;
        // The hub's reply is usually ONE JSON object, but it is not always
        // pure: a thinking model narrates its reasoning around the JSON, and
        // the narration prose itself quotes inner objects. Walking the
        // candidates — each `{` paired with its own matching brace — lands
        // on the reply root rather than gluing the prose into a single
        // unparseable blob.
        for (var start = raw.IndexOf('{'); start >= 0; start = raw.IndexOf('{', start + 1))
        {
            // Every { is tried in order, including those nested inside an earlier candidate. After
            // an outer object fails, an inner one can still be returned.
            var end = MatchingBrace(raw, start);
            // MatchingBrace gives -1 for an object that never closes, and that start is skipped.
            if (end <= start) continue;
            try
            {
                // Trailing commas and comments are accepted rather than failing the candidate.
                using var doc = JsonDocument.Parse(raw[start..(end + 1)],
                    new JsonDocumentOptions { AllowTrailingCommas = true, CommentHandling = JsonCommentHandling.Skip });
                // Clone detaches the element from the document, which is disposed at the end of
                // this block.
                root = doc.RootElement.Clone();
                return root.ValueKind == JsonValueKind.Object;
            }
            catch (JsonException)
            {
                // Not this candidate — try the next one.
            }
        }
        return false;
    }

    /// <summary>
    /// Index of the brace closing the one at <paramref name="start"/>,
    /// skipping braces inside string values (and their escapes); -1 when the
    /// text ends before the object does.
    /// </summary>
    private static int MatchingBrace(string s, int start)
    {
        var depth = 0;
        var inString = false;
        // Counting starts at start itself, so its { takes the depth to 1.
        for (var i = start; i < s.Length; i++)
        {
            var c = s[i];
            if (inString)
            {
                if (c == '\\') i++;                 // the escaped char is not a quote
                else if (c == '"') inString = false;
                continue;
            }
            switch (c)
            {
                case '"': inString = true; break;
                case '{': depth++; break;
                // Only the brace that brings depth back to zero closes the object.
                case '}' when --depth == 0: return i;
            }
        }
        return -1;
    }

    private static bool TryDeserialize<T>(JsonElement element, out T value)
        => TryDeserialize(element, out value, out _);

    private static bool TryDeserialize<T>(JsonElement element, out T value, out string error)
    {
        try
        {
            value = JsonSerializer.Deserialize<T>(element, WorldJson.Options)!;
            error = "";
            // Deserialising a JSON null gives null, which counts as a failure with an empty error.
            return value is not null;
        }
        // Any of these is one proposal lost, not the turn — a record that
        // won't deserialise is skipped, with the why kept.
        catch (Exception ex) when (ex is JsonException or NotSupportedException or InvalidOperationException)
        {
            value = default!;
            error = ex.Message;
            return false;
        }
    }

    /// <summary>
    /// A non-object, a missing property or a non-string value yields "". Values are trimmed, so
    /// callers treat an empty result as absent.
    /// </summary>
    private static string GetString(JsonElement obj, string name)
        => obj.ValueKind == JsonValueKind.Object
           && obj.TryGetProperty(name, out var e)
           && e.ValueKind == JsonValueKind.String
            ? (e.GetString() ?? "").Trim()
            : "";
}
