/*
 * Draws a read-only sketch map of places and the routes between them. Bind turns the place cards
 * into a graph, gives each place an abstract position through a deterministic layout, and asks for
 * a redraw. _Draw then scales those positions onto the canvas and paints a frame, the edges with
 * optional notes, and finally the place marks and names. _nodes and _edges are the only state the
 * two stages share. Until Bind is called with at least one place, the map shows only the "nowhere
 * charted" message.
 */
using System;
using System.Linq;
using Godot;
using Lorrotia.Core.Views;
using Lorrotia.Game.UI.Localization;
using Lorrotia.Game.UI.Theme;

namespace Lorrotia.Game.UI.Components;

/// <summary>
/// Скица карте: посећена места и везе између њих.
/// Само приказ (Godot.Control); улаз су картице места
/// (<see cref="PlaceCard"/>). Распоред је детерминистички:
/// исти улаз — исти распоред.
/// </summary>
[GlobalClass]
public partial class SketchMap : Control
{
    public SketchMap()
    {
        // Zero minimum width lets the parent container size the width through ExpandFill, while
        // the height never drops below 300 px.
        CustomMinimumSize = new Vector2(0f, 300f);
        SizeFlagsHorizontal = SizeFlags.ExpandFill;
        MouseFilter = MouseFilterEnum.Ignore;   // само приказ: миш се игнорише
    }

    /// <summary>Поставља места и наново исцртава карту.</summary>
    public void Bind(System.Collections.Generic.IReadOnlyList<PlaceCard> places)
    {
        // BuildGraph replaces _nodes and _edges and fills in every node position, so _Draw only
        // has to project and paint them.
        BuildGraph(places);
        QueueRedraw();
    }

    // ----------------------------------------------------------------------- цртај

    public override void _Draw()
    {
        var canvas = new Rect2(Vector2.Zero, Size);
        DrawRect(canvas, Tokens.Surface, true);
        DrawRect(canvas, Tokens.Line, false, 1f);          // оквир
        DrawCornerTicks();                                 // угаони маркери
        DrawCompassMark();

        var font = Fonts.Get(FontRole.DisplayItalic);      // курзивни фонт
        var nameSize = Typography.Scaled(18);              // назив места
        var noteSize = Typography.Scaled(17);              // напомена уз везу

        // The list is empty before the first Bind and after Bind with no places; returning here
        // also keeps ProjectNodes, whose Min calls need at least one node, from running.
        if (_nodes.Count == 0)   // нема места — порука на средини
        {
            var nowhere = UiStrings.NowhereCharted;
            var size = font.GetStringSize(nowhere, HorizontalAlignment.Left, -1f, nameSize);
            DrawString(font, new Vector2((Size.X - size.X) * 0.5f, (Size.Y + size.Y * 0.4f) * 0.5f), nowhere,
                HorizontalAlignment.Left, -1f, nameSize, Tokens.Tertiary);
            return;
        }

        // Maps node id to canvas pixels; every edge end and node is looked up here, so each id
        // used by an edge must have a node.
        var pos = ProjectNodes();

        // Везе: обе стране посећене — пуна линија; иначе — испрекидана.
        foreach (var e in _edges)
        {
            var a = pos[e.A];
            var b = pos[e.B];
            var delta = b - a;
            var length = delta.Length();
            // Edges shorter than 2 px are skipped; this also keeps the division by length below
            // away from zero.
            if (length < 2f) continue;
            var ux = delta / length;                       // јединични вектор, а -> b
            // The inset is capped at 30% of the length so short edges keep a visible middle: at
            // 100 px it is min(13, 30) = 13 px, at 20 px it is 6 px.
            var inset = Mathf.Min(13f, length * 0.3f);     // одмак од крајева да линија не улази у ознаке
            var start = a + ux * inset;
            var end = b - ux * inset;

            if (e.BothVisited) DrawLine(start, end, Tokens.LineBright, 1.5f, true);
            else DrawDashedLine(start, end, Tokens.GoldDim, 1.2f, 5f, true, true);

            if (string.IsNullOrWhiteSpace(e.Note)) continue;

            // Room for the note is the edge length minus 30, capped at 220 px; a 60 px edge leaves
            // 30 px, which is under FitNote's 44 px minimum, so the note is dropped.
            var note = FitNote(font, noteSize, e.Note, Mathf.Min(length - 30f, 220f));
            if (note.Length == 0) continue;

            // Напомена иде на ону страну линије која је даље од места.
            var normal = new Vector2(-ux.Y, ux.X);
            var mid = (a + b) * 0.5f;
            var sideA = mid + normal * 18f;
            var sideB = mid - normal * 18f;
            // Both candidate points lie 18 px off the midpoint on either side of the edge; the
            // side farther from every node and its label wins, and a tie goes to sideA.
            var notePos = Clearance(sideA, pos.Values) >= Clearance(sideB, pos.Values) ? sideA : sideB;
            var noteSizeV = font.GetStringSize(note, HorizontalAlignment.Left, -1f, noteSize);
            // The note is centred on the chosen point but kept 12 px inside the left and right
            // edges; Max keeps the clamp range valid when the note is wider than the canvas.
            var nx = Mathf.Clamp(notePos.X - noteSizeV.X * 0.5f, 12f, Mathf.Max(12f, Size.X - noteSizeV.X - 12f));
            // The baseline sits about a third of the font size below the point, clamped between 20
            // px from the top and 14 px from the bottom.
            var ny = Mathf.Clamp(notePos.Y + noteSize * 0.35f, 20f, Mathf.Max(20f, Size.Y - 14f));
            DrawString(font, new Vector2(nx, ny), note, HorizontalAlignment.Left, -1f,
                noteSize, Tokens.Tertiary);
        }

        // Места: ознака и назив испод ње.
        foreach (var n in _nodes)
        {
            var p = pos[n.Id];
            DrawNodeMark(p, n);

            // The current place takes precedence over visited, so a current place always gets the
            // brightest colour.
            var color = n.IsHere ? Tokens.Ivory
                      : n.Visited ? Tokens.IvoryMuted
                      : Tokens.Tertiary;
            var label = n.Name;
            var w = font.GetStringSize(label, HorizontalAlignment.Left, -1f, nameSize);   // назив остаје унутар платна
            var tx = Mathf.Clamp(p.X - w.X * 0.5f, 14f, Mathf.Max(14f, Size.X - w.X - 14f));
            // The name's baseline is 25 px below the mark but never lower than 12 px above the
            // bottom edge.
            var ty = Mathf.Min(p.Y + 25f, Size.Y - 12f);
            DrawString(font, new Vector2(tx, ty), label, HorizontalAlignment.Left, -1f, nameSize, color);
        }
    }

    /// <summary>Ознака места: тренутно — двоструки круг са ромбом; посећено — круг
    /// са тачком; непосећено — испрекидани круг.</summary>
    private void DrawNodeMark(Vector2 p, MapNode node)
    {
        // IsHere is checked first, so the current place gets this mark even when it is also
        // visited.
        if (node.IsHere)
        {
            DrawArc(p, 11.5f, 0f, Mathf.Tau, 28, Tokens.Gold, 1.2f, true);
            DrawArc(p, 7.5f, 0f, Mathf.Tau, 24, Tokens.GoldBright, 1.4f, true);
            DrawColoredPolygon(new[]
            {
                p + new Vector2(0f, -4f), p + new Vector2(4f, 0f),
                p + new Vector2(0f, 4f), p + new Vector2(-4f, 0f),
            }, Tokens.GoldBright);
            return;
        }

        if (node.Visited)
        {
            DrawArc(p, 6.5f, 0f, Mathf.Tau, 20,
                Tokens.IvoryMuted with { A = 0.85f }, 1.3f, true);
            DrawCircle(p, 2.2f, Tokens.Gold);
            return;
        }

        // Six arcs each cover the first half of a 60° sector (angle to angle + π/6), giving a
        // six-dash circle of radius 6.
        const int ticks = 6;
        for (int i = 0; i < ticks; i++)
        {
            float angle = i * Mathf.Tau / ticks;
            float half = angle + Mathf.Pi / ticks;
            DrawArc(p, 6f, angle, half, 5,
                Tokens.GoldDim with { A = 0.75f }, 1.2f, true);
        }
    }

    /// <summary>Угаони маркери оквира — кратке златне линије у сваком углу.</summary>
    private void DrawCornerTicks()
    {
        // The shared colour is dimmed to half alpha; each corner gets two 14 px strokes meeting at
        // a point 10 px inside the frame.
        var tick = Tokens.GoldDim with { A = 0.5f };
        const float len = 14f, inset = 10f;
        float w = Size.X, h = Size.Y;
        DrawLine(new Vector2(inset, inset), new Vector2(inset + len, inset), tick, 1f);
        DrawLine(new Vector2(inset, inset), new Vector2(inset, inset + len), tick, 1f);
        DrawLine(new Vector2(w - inset, inset), new Vector2(w - inset - len, inset), tick, 1f);
        DrawLine(new Vector2(w - inset, inset), new Vector2(w - inset, inset + len), tick, 1f);
        DrawLine(new Vector2(inset, h - inset), new Vector2(inset + len, h - inset), tick, 1f);
        DrawLine(new Vector2(inset, h - inset), new Vector2(inset, h - inset - len), tick, 1f);
        DrawLine(new Vector2(w - inset, h - inset), new Vector2(w - inset - len, h - inset), tick, 1f);
        DrawLine(new Vector2(w - inset, h - inset), new Vector2(w - inset, h - inset - len), tick, 1f);
    }

    /// <summary>Мала ознака компаса у горњем десном углу.</summary>
    private void DrawCompassMark()
    {
        // The compass is centred 30 px in from the top-right corner, so it follows the control's
        // current width.
        var c = new Vector2(Size.X - 30f, 30f);
        var mark = Tokens.GoldDim with { A = 0.45f };
        DrawLine(c + new Vector2(-9f, 0f), c + new Vector2(9f, 0f), mark, 1f, true);
        DrawLine(c + new Vector2(0f, -11f), c + new Vector2(0f, 11f), mark, 1f, true);
        DrawColoredPolygon(new[]
        {
            c + new Vector2(0f, -3f),      // N
            c + new Vector2(2.5f, 0f),     // E
            c + new Vector2(0f, 3f),       // S
            c + new Vector2(-2.5f, 0f),    // W
        }, mark);
    }

    /// <summary>Пројектује позиције графа на платно: центрирано и скалирано да стане
    /// у простор унутар одмака.</summary>
    private System.Collections.Generic.Dictionary<string, Vector2> ProjectNodes()
    {
        // The 110 px side padding leaves room for names that overhang their marks; vertically the
        // space runs from 36 px at the top to 54 px above the bottom.
        const float pad = 110f, top = 36f;
        var w = Mathf.Max(80f, Size.X - pad * 2f);
        var h = Mathf.Max(60f, Size.Y - top - 36f - 18f);   // одмак одозго и одоздо
        // For a 600×300 control: w = 380, h = 300 − 36 − 54 = 210, so the origin is (300, 141).
        var origin = new Vector2(pad + w * 0.5f, top + h * 0.5f);

        float minX = _nodes.Min(n => n.Pos.X), maxX = _nodes.Max(n => n.Pos.X);
        float minY = _nodes.Min(n => n.Pos.Y), maxY = _nodes.Max(n => n.Pos.Y);
        float spanX = maxX - minX, spanY = maxY - minY;
        var center = new Vector2((minX + maxX) * 0.5f, (minY + maxY) * 0.5f);
        // One scale for both axes keeps the layout's proportions; the span floors stop a single
        // node or a straight row from dividing by zero. With spans 2 and 0.5 the scale is
        // min(380/2, 210/1) = 190.
        var scale = Mathf.Min(w / Mathf.Max(spanX, 1.4f), h / Mathf.Max(spanY, 1f));

        var pos = new System.Collections.Generic.Dictionary<string, Vector2>(_nodes.Count);
        // The bounding-box centre of the layout lands on the canvas origin, so the graph stays
        // centred whatever its absolute coordinates.
        foreach (var n in _nodes) pos[n.Id] = origin + (n.Pos - center) * scale;
        return pos;
    }

    /// <summary>Најмања удаљеност тачке p од места и од назива испод њих.</summary>
    private static float Clearance(Vector2 p, System.Collections.Generic.IEnumerable<Vector2> nodes)
        => nodes.Min(n => Mathf.Min(p.DistanceTo(n), p.DistanceTo(n + new Vector2(0f, 20f))));

    /// <summary>Скраћује напомену на maxWidth са „…“; ако не стане — празан низ.</summary>
    private static string FitNote(Font font, int size, string text, float maxWidth)
    {
        // Below 44 px even "xxxx…" is taken not to fit, so the note is dropped without any
        // measuring.
        if (maxWidth < 44f) return "";
        if (font.GetStringSize(text, HorizontalAlignment.Left, -1f, size).X <= maxWidth) return text;
        // The text is cut one character at a time, longest first, down to four characters;
        // trailing spaces are trimmed so the ellipsis sits right after a word.
        for (int len = text.Length - 1; len >= 4; len--)
        {
            var candidate = text.Substring(0, len).TrimEnd() + "…";
            if (font.GetStringSize(candidate, HorizontalAlignment.Left, -1f, size).X <= maxWidth) return candidate;
        }
        // Not even the four-character form fits, and the caller skips an empty note.
        return "";
    }

    // ------------------------------------------------------------------- графика
    // Чвор — место; веза — пут између два места.

    private sealed class MapNode
    {
        /// <summary>
        /// Neighbors starts empty and is filled while edges are read; duplicates are allowed until
        /// BuildGraph sorts and dedups them.
        /// </summary>
        public MapNode(string id, string name, bool isHere, bool visited)
        {
            Id = id; Name = name; IsHere = isHere; Visited = visited;
            Neighbors = new System.Collections.Generic.List<string>();
        }
        public string Id { get; }
        public string Name { get; }
        public bool IsHere { get; }
        public bool Visited { get; }
        /// <summary>
        /// Pos is in abstract layout units (neighbours about 1 apart), set by LayoutGraph and
        /// turned into pixels only by ProjectNodes.
        /// </summary>
        public Vector2 Pos { get; set; }
        public System.Collections.Generic.List<string> Neighbors { get; set; }
    }

    // Веза између два места; A и B су у ординалном поретку.
    private sealed record MapEdge(string A, string B, bool BothVisited, string Note);

    /// <summary>
    /// After BuildGraph the order is by stable hash, then by id, so layout and drawing do not
    /// depend on input order.
    /// </summary>
    private readonly System.Collections.Generic.List<MapNode> _nodes = new();
    private readonly System.Collections.Generic.List<MapEdge> _edges = new();

    /// <summary>Гради граф места и веза из <paramref name="places"/> и распоређује га.</summary>
    private void BuildGraph(System.Collections.Generic.IReadOnlyList<PlaceCard> places)
    {
        _nodes.Clear();
        _edges.Clear();
        // With no places, both lists stay empty and LayoutGraph, which needs a first node, is not
        // called.
        if (places.Count == 0) return;

        // A repeated place id keeps only the last card under that id.
        var byId = new System.Collections.Generic.Dictionary<string, MapNode>(StringComparer.Ordinal);
        foreach (var place in places)
            byId[place.Id] = new MapNode(place.Id, place.Name, place.IsHere, place.Visited);

        // Везе се узимају само из посећених места; свака веза се бележи једном.
        var edgeIndex = new System.Collections.Generic.Dictionary<(string, string), MapEdge>();
        foreach (var place in places)
        {
            // Only visited places contribute links, so an unvisited card no visited place links to
            // ends up with no edges and is placed as an orphan.
            if (!place.Visited) continue;
            foreach (var link in place.ExitLinks)
            {
                if (link.Id == place.Id) continue;   // веза ка самом себи се прескаче

                // A link may point to a place with no card; it gets a node that is never current
                // and takes its visited flag from the link.
                if (!byId.TryGetValue(link.Id, out var other))
                {
                    other = new MapNode(link.Id, link.Name, false, link.Visited);
                    byId[link.Id] = other;
                }

                // Keying by the ordinally smaller id first lets A→B and B→A share one edge.
                var (a, b) = string.CompareOrdinal(place.Id, link.Id) < 0
                    ? (place.Id, link.Id)
                    : (link.Id, place.Id);
                if (!edgeIndex.TryGetValue((a, b), out var edge))
                {
                    // Every card id is already in byId, so the flag uses each card's own Visited
                    // value whenever both ends have cards.
                    var visited = byId[a].Visited && byId[b].Visited;
                    edgeIndex[(a, b)] = new MapEdge(a, b, visited, link.Note);
                }
                else if (string.IsNullOrWhiteSpace(edge.Note) && !string.IsNullOrWhiteSpace(link.Note))
                {
                    // A record is immutable, so the stored value is replaced with a copy that
                    // carries the other side's note.
                    edgeIndex[(a, b)] = edge with { Note = link.Note }; // ако једна страна нема напомену, узима се она друге
                }

                // Neighbours are added in both directions so the layout can walk the graph from
                // either end.
                byId[place.Id].Neighbors.Add(link.Id);
                other.Neighbors.Add(place.Id);
            }
        }

        // Sorting by the FNV hash spreads ids in a fixed but name-free order; ordinal id order
        // breaks hash ties.
        _nodes.AddRange(byId.Values.OrderBy(n => StableHash(n.Id)).ThenBy(n => n.Id, StringComparer.Ordinal));
        _edges.AddRange(edgeIndex.Values);

        // Суседи се сортирају стабилно, независно од редоследа у речнику.
        foreach (var n in _nodes)
        {
            n.Neighbors = n.Neighbors
                .Distinct(StringComparer.Ordinal)
                .OrderBy(StableHash)
                .ThenBy(id => id, StringComparer.Ordinal)
                .ToList();
        }

        // byId holds every node in _nodes, so the layout can look up any neighbour or edge end by
        // id.
        LayoutGraph(byId);
    }

    /// <summary>Детерминистички распоред: ширење у ширину од почетног места (тренутно
    /// или прво посећено), затим раздвајање блиских места и привлачење дуж веза.</summary>
    private void LayoutGraph(System.Collections.Generic.Dictionary<string, MapNode> byId)
    {
        // The root is the current place, else the first visited node in hash order, else the first
        // node; byId is never empty here, so _nodes[0] exists.
        var origin = _nodes.FirstOrDefault(n => n.IsHere)
                     ?? _nodes.FirstOrDefault(n => n.Visited)
                     ?? _nodes[0];

        var placed = new System.Collections.Generic.HashSet<string>(StringComparer.Ordinal) { origin.Id };
        var parentOf = new System.Collections.Generic.Dictionary<string, string>(StringComparer.Ordinal);
        var queue = new System.Collections.Generic.Queue<MapNode>();
        origin.Pos = Vector2.Zero;
        queue.Enqueue(origin);

        while (queue.Count > 0)
        {
            var n = queue.Dequeue();
            // HashSet.Add returns false for an id already placed, so each node is placed once, by
            // the first node in breadth-first order that lists it; ToList forces this before the
            // loop.
            var toPlace = n.Neighbors.Where(id => placed.Add(id)).Select(id => byId[id]).ToList();
            if (toPlace.Count == 0) continue;

            var hasParent = parentOf.TryGetValue(n.Id, out var parentId);
            // Children continue away from the parent along the parent→node direction; the root's
            // base angle is a fixed jitter in [−0.35, 0.35] radians.
            var baseAngle = hasParent
                ? (n.Pos - byId[parentId!].Pos).Angle()
                : (StableUnit(n.Id + "_base") - 0.5f) * 0.7f;

            var count = toPlace.Count;
            // Under a parent, children fan over 0.75 radians per gap, capped at 2.2: 2 children →
            // 0.75, 3 → 1.5, 4 → 2.2; the root's children share the full circle.
            var spread = hasParent ? Mathf.Min(2.2f, 0.75f * (count - 1)) : Mathf.Tau;

            for (int i = 0; i < count; i++)
            {
                var child = toPlace[i];
                parentOf[child.Id] = n.Id;

                // With a parent and 3 children (spread 1.5), the offsets are −0.75, 0 and 0.75,
                // each plus up to ±0.1 jitter; a lone child gets up to ±0.225 around the
                // straight-on direction.
                float baseShift = !hasParent
                    ? i * (Mathf.Tau / count) + (StableUnit(child.Id) - 0.5f) * 0.35f
                    : (count == 1 ? (StableUnit(child.Id) - 0.5f) * 0.45f
                                  : (-spread * 0.5f + spread * i / (count - 1)) + (StableUnit(child.Id) - 0.5f) * 0.2f);

                // The distance from the parent is between 0.95 and 1.2 units, fixed per id.
                var dist = 0.95f + StableUnit(child.Id + "_d") * 0.25f;
                var angle = baseAngle + baseShift;
                // Vertical steps are shrunk to 72% so the layout comes out wider than tall,
                // matching the wider canvas.
                child.Pos = n.Pos + new Vector2(Mathf.Cos(angle), Mathf.Sin(angle) * 0.72f) * dist;
                queue.Enqueue(child);
            }
        }

        // Места до којих се не стиже од почетног — у колону десно од осталих.
        var orphans = _nodes.Where(n => !placed.Contains(n.Id)).ToList();
        if (orphans.Count > 0)
        {
            // The placed set always contains the root, so this Max never runs on an empty set.
            var xr = _nodes.Where(n => placed.Contains(n.Id)).Max(n => n.Pos.X);
            // Orphans form a column 1.25 units right of the rightmost placed node, 0.75 apart and
            // centred on y = 0; three orphans get y = −0.75, 0 and 0.75.
            var startY = -0.5f * (orphans.Count - 1) * 0.75f;
            for (int i = 0; i < orphans.Count; i++)
                orphans[i].Pos = new Vector2(xr + 1.25f, startY + i * 0.75f);
        }

        if (_nodes.Count < 2) return;   // само једно место — нема шта да се раздваја

        // A fixed 24 passes, each a repulsion sweep then a spring sweep, keep the result
        // deterministic.
        for (int iter = 0; iter < 24; iter++)
        {
            for (int i = 0; i < _nodes.Count; i++)
                for (int j = i + 1; j < _nodes.Count; j++)
                {
                    var a = _nodes[i]; var b = _nodes[j];
                    var d = b.Pos - a.Pos;
                    // Y is stretched by 1.35 so vertical closeness counts more, because labels sit
                    // under the marks; dividing the push by 1.35 returns it to layout units.
                    var scaled = new Vector2(d.X, d.Y * 1.35f);
                    float len = scaled.Length();
                    // Pairs closer than 0.82 scaled units each move away by a quarter of the
                    // overlap per pass.
                    if (len < 0.82f)
                    {
                        // Points that coincide get a fixed direction, so they still separate the
                        // same way on every run.
                        var ux = len > 0.001f ? scaled / len : new Vector2(1f, 0.25f).Normalized();
                        var push = ux * ((0.82f - len) * 0.25f);
                        a.Pos -= new Vector2(push.X, push.Y / 1.35f);
                        b.Pos += new Vector2(push.X, push.Y / 1.35f);
                    }
                }

            foreach (var e in _edges)
            {
                var a = byId[e.A]; var b = byId[e.B];
                var d = b.Pos - a.Pos;
                float len = d.Length();
                if (len < 0.001f) continue;
                // Each edge acts as a spring with rest length 1: at length 2 both ends move 0.1
                // toward each other, and below 1 they move apart.
                var pull = d / len * ((len - 1f) * 0.1f);
                a.Pos += pull;
                b.Pos -= pull;
            }
        }
    }

    /// <summary>FNV-1a хеш — стабилан између покретања, за разлику од string.GetHashCode.</summary>
    private static uint StableHash(string s)
    {
        // These are the 32-bit FNV-1a offset basis and prime; in the default unchecked context the
        // multiply wraps modulo 2³².
        uint h = 2166136261u;
        foreach (var c in s) { h ^= c; h *= 16777619u; }
        return h;
    }

    /// <summary>
    /// The low 16 bits of the hash map to [0, 1]; suffixes such as "_d" and "_base" give a single
    /// id separate values for separate uses.
    /// </summary>
    private static float StableUnit(string s) => (StableHash(s) & 0xFFFF) / 65535f;
}
