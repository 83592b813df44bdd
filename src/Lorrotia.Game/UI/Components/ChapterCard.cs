/*
 * Builds one chapter row once in the constructor and fills it later through Bind, so the same
 * instance can be rebound to another chapter. The constructor creates every label with empty text
 * and fixes the order: a header row (numeral, hairline, timestamp), then title, description line
 * and synopsis, with spacers between them. Bind only writes text into those held references.
 */
using Godot;
using Lorrotia.Core.Views;
using Lorrotia.Game.UI.Theme;

namespace Lorrotia.Game.UI.Components;

/// <summary>
/// One chapter row: numeral, a hairline rule and timestamp, then title, optional description,
/// and synopsis. Left-aligned, no card box — the rows run down the chapter page.
/// </summary>
[GlobalClass]
public partial class ChapterCard : VBoxContainer
{
    private readonly Label _numeral;
    private readonly Label _title;
    private readonly Label _line;
    private readonly RichTextLabel _synopsis;
    private readonly Label _when;

    public ChapterCard()
    {
        AddThemeConstantOverride("separation", 8);
        MouseFilter = MouseFilterEnum.Pass;

        _numeral = Ui.Text("", TextStyle.ChapterNumeral);
        _when = Ui.Text("", TextStyle.Meta);
        var head = Ui.Row(14, _numeral, new Hairline(false, Tokens.Line), _when);
        head.Alignment = BoxContainer.AlignmentMode.Center;
        AddChild(head);

        _title = Ui.Text("", TextStyle.ChapterTitle, wrap: true);
        _line = Ui.Text("", TextStyle.ChapterLine, wrap: true);
        _synopsis = Ui.Prose("", "Synopsis");

        AddChild(Ui.Space(2));
        AddChild(_title);
        AddChild(_line);
        AddChild(Ui.Space(6));
        AddChild(_synopsis);
    }

    /// <summary>
    /// Chaining to this() creates the child labels before Bind writes into them.
    /// </summary>
    public ChapterCard(ChapterView chapter) : this() => Bind(chapter);

    public void Bind(ChapterView chapter)
    {
        _numeral.Text = chapter.Numeral;
        _title.Text = chapter.Title;
        _line.Text = chapter.Description;
        // An empty description hides its label, so the row takes no space there and adds no
        // separation gap.
        _line.Visible = chapter.Description.Length > 0;
        _synopsis.Text = chapter.Synopsis;
        _when.Text = chapter.When;
    }
}
