using Lorrotia.Game.Boot;
using Godot;
using T = Lorrotia.Game.UI.Theme.Tokens;

namespace Lorrotia.Game.UI.Theme;

/// <summary>
/// The finish's two movement recipes: quick hover/focus/state shifts and slow
/// reveals. Every function here respects the player's reduce-motion setting:
/// changes then complete instantly.
/// </summary>
public static class Motion
{
    /// <summary>
    /// Read on every call, so changing the setting affects the next animation without any rebuild.
    /// </summary>
    public static bool Reduced => PlayerSettings.Current.ReduceMotion;

    /// <summary>Reveal a panel, prose, or screen entry.</summary>
    public static void FadeIn(CanvasItem item, float duration = T.Reveal, float delay = 0f)
    {
        // Only alpha is forced; RGB tint is kept. The delay is ignored too, so the item shows at
        // once.
        if (Reduced) { item.Modulate = item.Modulate with { A = 1 }; return; }
        // Alpha is zeroed before the tween starts, so the item stays hidden through any delay
        // instead of flashing at full opacity.
        item.Modulate = item.Modulate with { A = 0 };
        item.CreateTween().TweenProperty(item, "modulate:a", 1f, duration)
            .SetDelay(delay).SetTrans(Tween.TransitionType.Sine).SetEase(Tween.EaseType.Out);
    }

    /// <summary>
    /// One attribute change — border/outline/text colour/fill — setting it immediately when reduce-motion is active.
    /// Kills any previous tween so rapid hover in/out never stacks.
    /// </summary>
    public static void To(CanvasItem item, ref Tween? tween, string property, Variant value, float duration = T.Quick)
    {
        // Killed before the reduce-motion check, so an older running tween can't overwrite a value
        // that is set instantly.
        tween?.Kill();
        // Cleared so that the caller's field never keeps a killed tween.
        if (Reduced) { item.Set(property, value); tween = null; return; }
        tween = item.CreateTween();
        tween.TweenProperty(item, property, value, duration)
             .SetTrans(Tween.TransitionType.Sine).SetEase(Tween.EaseType.Out);
    }
}
