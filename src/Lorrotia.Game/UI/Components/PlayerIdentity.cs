/*
 * Shows a horizontal player readout: a medallion icon beside a centred column with a name label
 * over a subtitle label. The constructor creates both labels empty, and Bind fills them from an
 * IdentityView and can be called again to refresh them.
 */
using Lorrotia.Core.Views;
using Godot;
using Tokens = Lorrotia.Game.UI.Theme.Tokens;

namespace Lorrotia.Game.UI.Components;

/// <summary>Player readout: medallion, name and subtitle.</summary>
[GlobalClass]
public partial class PlayerIdentity : HBoxContainer
{
    private readonly Godot.Label _name;
    private readonly Godot.Label _subtitle;

    public PlayerIdentity()
    {
        AddThemeConstantOverride("separation", 20);
        // Ignore keeps this row from taking mouse input itself.
        MouseFilter = MouseFilterEnum.Ignore;

        AddChild(new Icon("profile-medallion", Tokens.MedallionSize, Tokens.Gold, Tokens.IconRest));

        _name = Ui.Text("", Lorrotia.Game.UI.Theme.TextStyle.Name);
        _subtitle = Ui.Text("", Lorrotia.Game.UI.Theme.TextStyle.Subtitle);
        var text = Ui.Column(6, _name, _subtitle);
        text.Alignment = BoxContainer.AlignmentMode.Center;
        AddChild(text);
    }

    public void Bind(IdentityView identity)
    {
        _name.Text = identity.Name;
        _subtitle.Text = identity.Subtitle;
    }
}
