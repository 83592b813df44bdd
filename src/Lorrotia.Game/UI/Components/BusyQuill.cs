namespace Lorrotia.Game.UI.Components;

using Lorrotia.Game.UI.Theme;
using Godot;

/// <summary>
/// The storyteller's quill at work: three diamond grains breathing in counterstep.
/// Geometry only — no glyph to vanish — so it cannot fall back. Show/hide is the
/// caller's business; this owns its own motion and kills it the instant it leaves
/// the tree, so navigation never strands a tween.
/// </summary>
[GlobalClass]
public partial class BusyQuill : HBoxContainer
{
    private readonly Diamond[] _dots;
    private Tween? _tween;

    public BusyQuill()
    {
        AddThemeConstantOverride("separation", 10);
        MouseFilter = MouseFilterEnum.Ignore;
        TooltipText = "The storyteller is writing";

        _dots = new[]
        {
            new Diamond(6, Tokens.Gold),
            new Diamond(6, Tokens.Gold),
            new Diamond(6, Tokens.Gold)
        };
        foreach (var d in _dots)
        {
            d.Modulate = Colors.White with { A = 0.25f };
            AddChild(d);
        }

        // Visibility changes and entering the tree both route through one restart.
        VisibilityChanged += Restart;
        TreeEntered       += Restart;
    }

    /// <summary>(Re)plays the breath, or holds every grain at rest while motion is reduced.</summary>
    private void Restart()
    {
        // Drop any running breath first; otherwise a second looping tween would fight the first
        // over the same alpha values.
        _tween?.Kill();
        _tween = null;

        if (!IsInsideTree() || !IsVisibleInTree() || Motion.Reduced)
        {
            foreach (var d in _dots)
            {
                d.Modulate = Colors.White with { A = 0.45f };
            }
            return;
        }

        // SetLoops() with no count repeats forever, so only a kill stops it.
        _tween = CreateTween().SetLoops();
        foreach (var d in _dots)
        {
            // Swell then fade — each grain a beat behind the last, overlapping so the
            // row reads as one slow pulse sweeping left to right.
            _tween.TweenProperty(d, "modulate:a", 0.95f, 0.45f).SetTrans(Tween.TransitionType.Sine);
            // Parallel() puts the fade in the same step as the swell, and the delay starts it once
            // the swell ends. Each grain's step lasts 1.35 s, so one full loop takes 3 × 1.35 +
            // 0.40 = 4.45 s.
            _tween.Parallel().TweenProperty(d, "modulate:a", 0.25f, 0.90f)
                .SetDelay(0.45f).SetTrans(Tween.TransitionType.Sine);
        }
        _tween.TweenInterval(0.40f); // one breath's rest before the row repeats
    }

    /// <summary>
    /// TreeEntered rebuilds the tween on return, so killing it here is enough.
    /// </summary>
    public override void _ExitTree() => _tween?.Kill();
}
