using System;
using System.Collections.Generic;
using System.Linq;
using Lorrotia.Brain.Turns;
using Lorrotia.Core.Views;
using Lorrotia.Game.UI.Components;
using Lorrotia.Game.UI.Localization;
using Lorrotia.Game.UI.Shell;
using Lorrotia.Game.UI.Theme;
using Godot;

namespace Lorrotia.Game.UI.Screens;

/// <summary>
/// The Places notebook.
///
/// Cards for the remembered places using the shared <see cref="Lorrotia.Game.UI.Components.EntryRow"/>:
/// name + where it is, the character's description, features, state notes, personal notes — and
/// at the place itself, its ways out as tappable travel buttons. The sketch can be collapsed so
/// the cards take the screen.
///
/// Travel along a remembered way switches to the Story screen and submits the move there.
/// </summary>
public partial class PlacesScreen : PageScreen
{
    private readonly Button _toggleSketch;
    private readonly VBoxContainer _sketchWrap = Ui.Column(8);
    private readonly SketchMap _sketch = new();
    /// <summary>
    /// Lives on the screen rather than the view, so the player's choice survives each refill.
    /// </summary>
    private bool _showSketch = true;

    /// <summary>
    /// The sketch and its toggle sit above the column padding, like a header. The wrapper is
    /// grown once in the constructor and shown/hidden per view.
    /// </summary>
    public PlacesScreen()
    {
        _toggleSketch = Ui.Button(UiStrings.HideSketch, "Ghost", ToggleSketch);
        var bar = Ui.Row(8, Ui.Spring(), _toggleSketch);

        _sketchWrap.AddChild(bar);
        _sketchWrap.AddChild(_sketch);
        TopBar.AddChild(_sketchWrap);
    }

    /// <inheritdoc />
    protected override void Fill(GameView view)
    {
        var hasPlaces = view.Places.Count > 0;

        // With no places the whole top bar is hidden, toggle included, not just the sketch.
        TopBar.Visible = hasPlaces;
        _sketchWrap.Visible = hasPlaces;

        if (!hasPlaces)
        {
            Body.AddChild(new EmptyState("places", UiStrings.NowhereRemembered));
            return;
        }

        _sketch.Bind(view.Places);
        // Bind is applied whether or not the sketch is shown. Visibility then follows the player's
        // toggle, not the data.
        _sketch.Visible = _showSketch;

        var hasSection = false;
        void Section(string title, IEnumerable<PlaceCard> group)
        {
            var list = group.ToList();
            if (list.Count == 0) return;
            // Written this.Section because the local function hides the screen's own Section by
            // name.
            this.Section(title, hasSection ? 34 : 0);
            hasSection = true;
            foreach (var place in list) Body.AddChild(Card(place));
        }

        // The three filters split the places: the current place only goes here, whatever its
        // Visited flag.
        Section(UiStrings.SectionWhereIAm, view.Places.Where(p => p.IsHere));
        Section(UiStrings.SectionWalked, view.Places.Where(p => !p.IsHere && p.Visited));
        Section(UiStrings.SectionPlacesHeardOf, view.Places.Where(p => !p.IsHere && !p.Visited));
    }

    private void ToggleSketch()
    {
        _showSketch = !_showSketch;
        _sketch.Visible = _showSketch;
        _toggleSketch.Text = _showSketch ? UiStrings.HideSketch : UiStrings.ShowSketch;
    }

    private static Control Card(PlaceCard p)
    {
        // The placeholder is only for unvisited places with a blank description. A visited place
        // keeps its own text, even if it is blank.
        var description = p.Visited || !string.IsNullOrWhiteSpace(p.Description)
            ? p.Description
            : UiStrings.UnvisitedDescription;

        var ways = FormatWays(p);

        var meta = ways.Count > 0 ? UiStrings.WaysOn(string.Join(" · ", ways)) : "";

        // A visited place you are not at gets no tag.
        var tag = p.IsHere ? UiStrings.TagHere
            : p.Visited ? ""
            : UiStrings.TagHeardOf;

        var row = new EntryRow(title: p.Name, body: description, tag: tag, meta: meta, icon: "places");

        if (p.Features.Count > 0)
            row.With(Ui.Text(UiStrings.FeaturesLine(string.Join(" · ", p.Features)), TextStyle.EntryBody, selectable: true));

        foreach (var state in p.StateNotes)
            row.With(Ui.Text(state, TextStyle.ReadingMuted, selectable: true));

        foreach (var note in p.Notes)
            row.With(Ui.Text("“" + note + "”", TextStyle.Caption, selectable: true));

        if (p.IsHere)
        {
            // Exit names come from ExitLinks first and from WaysOn only when there are no links.
            // Travel buttons appear only on the current place.
            var exits = p.ExitLinks.Count > 0
                ? p.ExitLinks.Select(e => e.Name).ToList()
                : p.WaysOn.ToList();

            if (exits.Count > 0)
            {
                // Exits wrap onto as many rows as the card needs — a place's ways are not bounded
                // and the card's width is.
                var exitList = new HFlowContainer
                {
                    SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
                };
                exitList.AddThemeConstantOverride("h_separation", 12);
                exitList.AddThemeConstantOverride("v_separation", 4);

                foreach (var exit in exits)
                {
                    // "??" marks an uncharted way. It changes both the button label and the text
                    // submitted.
                    var label = exit == "??"
                        ? UiStrings.ExploreUnchartedLabel
                        : UiStrings.GoToLabel(exit);
                    var action = exit == "??"
                        ? UiStrings.SubmitUnchartedTravel
                        : UiStrings.SubmitTravelTo(exit);

                    exitList.AddChild(Ui.Button(label, "Ghost", () => Travel(action)));
                }

                row.With(Ui.Margin(exitList, -8, 2, 0, 0));
            }
        }

        return row;
    }

    /// <summary>The exits as shown, each with its note when it has one.</summary>
    private static List<string> FormatWays(PlaceCard place)
    {
        if (place.WaysOn.Count > 0)
        {
            // When `WaysOn` and `ExitLinks` have the same length they pair in order; otherwise
            // each way looks up its note by name.
            var list = new List<string>(place.WaysOn.Count);
            for (var i = 0; i < place.WaysOn.Count; i++)
            {
                // With equal lengths, notes pair by index and names are not checked. Otherwise the
                // first link whose name matches, ignoring case, gives the note; no match gives "".
                var note = i < place.ExitLinks.Count && place.ExitLinks.Count == place.WaysOn.Count
                    ? place.ExitLinks[i].Note
                    : place.ExitLinks.FirstOrDefault(e => e.Name.Equals(place.WaysOn[i], StringComparison.OrdinalIgnoreCase))?.Note ?? "";

                // For example, "north" with the note "muddy" shows as "north (muddy)".
                list.Add(string.IsNullOrWhiteSpace(note) ? place.WaysOn[i] : $"{place.WaysOn[i]} ({note})");
            }
            return list;
        }

        // Reached only when WaysOn is empty, so the links alone describe the ways.
        return place.ExitLinks
            .Select(e => string.IsNullOrWhiteSpace(e.Note) ? e.Name : $"{e.Name} ({e.Note})")
            .ToList();
    }

    /// <summary>Leave the notebook for the story and take the exit itself.</summary>
    private static void Travel(string action)
    {
        AppShell.Instance.Open("story");
        // Marked as clicked so the turn knows it came from a button and not from typed text.
        GameScreen.Root.Submit(action, ActionSource.Clicked);
    }
}
