using Godot;
using Theme = Lorrotia.Game.UI.Theme;

namespace Lorrotia.Game.UI.Components;

/// <summary>
/// A toast that fades in and dissolves — nothing just vanishes. Each surface
/// owns its own instance (it frees itself).
/// </summary>
[GlobalClass]
public partial class Whisper : PanelContainer
{
    public float Seconds { get; }

    /// <summary>
    /// Godot needs a parameterless constructor to create a GlobalClass. It shows empty text with
    /// the default duration.
    /// </summary>
    public Whisper() : this("") { }
    public Whisper(string text, float seconds = 4.5f)
    {
        ThemeTypeVariation = "Whisper";
        MouseFilter = Control.MouseFilterEnum.Ignore;
        AddChild(Ui.Text(text, Theme::TextStyle.Caption, wrap: false));
        Seconds = seconds;
    }

    public override void _Ready()
    {
        Theme::Motion.FadeIn(this, 0.42f);
        // This timeline starts in _Ready alongside the fade-in. With the default 4.5 s, the
        // fade-out runs 4.5–5.3 s and then the node frees itself.
        var tween = CreateTween();
        tween.TweenInterval(Seconds);
        tween.TweenProperty(this, "modulate:a", 0.0f, 0.8);
        tween.TweenCallback(Callable.From(QueueFree));
    }
}
