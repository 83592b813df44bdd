/*
 * Builds the People page from a game view: with nobody known it shows only an empty-state
 * placeholder, otherwise it splits people into those here, those met elsewhere and those only
 * heard of. Each non-empty group gets a heading and one card per person, with promises, facts and
 * quoted notes added beneath each card.
 */
using System.Collections.Generic;
using System.Linq;
using Lorrotia.Core.Views;
using Lorrotia.Game.UI.Components;
using Lorrotia.Game.UI.Localization;
using Lorrotia.Game.UI.Shell;
using Lorrotia.Game.UI.Theme;
using Godot;

namespace Lorrotia.Game.UI.Screens;

/// <summary>
/// The People notebook.
///
/// Cards for the people this character knows or has heard of: name, role, trust mood, and the
/// memories that travel with them — promises, known facts, notes.
/// </summary>
public partial class PeopleScreen : PageScreen
{
    /// <inheritdoc />
    protected override void Fill(GameView view)
    {
        if (view.People.Count == 0)
        {
            Body.AddChild(new EmptyState("people", UiStrings.NobodyRemembered));
            return;
        }

        var hasSection = false;
        void Section(string title, IEnumerable<PersonCard> group)
        {
            var list = group.ToList();
            if (list.Count == 0) return;
            // The first heading gets no top spacing and later ones get 34; hasSection is set only
            // after a group actually produces output, so skipped groups leave no gap.
            this.Section(title, hasSection ? 34 : 0);
            hasSection = true;
            foreach (var person in list) Body.AddChild(Card(person));
        }

        Section(UiStrings.SectionHereWithMe, view.People.Where(p => p.IsHere));
        Section(UiStrings.SectionAcquainted, view.People.Where(p => !p.IsHere && p.Met));
        Section(UiStrings.SectionHeardOf, view.People.Where(p => !p.IsHere && !p.Met));
    }

    private static Control Card(PersonCard p)
    {
        // Met people with no known place show whereabouts unknown, while heard-of people with no
        // place show nothing.
        var where = p.IsHere ? null
            : p.Where.Length > 0 ? UiStrings.LastSeenAt(p.Where)
            : p.Met ? UiStrings.WhereaboutsUnknown
            : null;

        // For example, mood "calm" with trust "wary" gives "calm · wary"; blank trust gives just
        // the mood.
        var tag = p.Met ? (string.IsNullOrWhiteSpace(p.Trust) ? p.Mood : p.Mood + " · " + p.Trust)
            : UiStrings.TagHeardOf;
        // Null or blank parts are dropped first, so no stray separators appear.
        var meta = string.Join(" · ", new[] { p.Role, p.Who, where }.Where(s => !string.IsNullOrWhiteSpace(s)));

        var row = new EntryRow(title: p.Name, body: p.Description, tag: tag, meta: meta);

        foreach (var promise in p.Promises)
            row.With(Ui.Text(UiStrings.PromiseLine(promise), TextStyle.ReadingMuted, selectable: true));
        foreach (var fact in p.KnownFacts)
            row.With(Ui.Text(fact, TextStyle.EntryBody, selectable: true));
        foreach (var note in p.Notes)
            row.With(Ui.Text("“" + note + "”", TextStyle.Caption, selectable: true));

        return row;
    }
}
