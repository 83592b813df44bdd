using Godot;
using Lorrotia.Game.UI.Theme;

namespace Lorrotia.Game.UI.Components;

/// <summary>
/// Scene art layer. Crossfades between textures using the game's fade shader.
/// </summary>
[GlobalClass]
public partial class SceneArt : Control
{
    private readonly TextureRect _picture;
    private readonly ShaderMaterial _material;
    private Tween _tween;
    private string _key;

    public SceneArt()
    {
        MouseFilter = MouseFilterEnum.Ignore;
        _material = new ShaderMaterial { Shader = GD.Load<Shader>("res://assets/shaders/scene_fade.gdshader") };
        _picture = new TextureRect
        {
            ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
            StretchMode = TextureRect.StretchModeEnum.KeepAspectCovered,
            MouseFilter = MouseFilterEnum.Ignore,
            Material = _material
        };
        _picture.SetAnchorsPreset(LayoutPreset.FullRect);
        AddChild(_picture);

        // The layer starts fully transparent, so the first picture fades in from nothing. Until
        // the first resize, the shader has no rect_size set.
        Modulate = new Color(1, 1, 1, 0);
        // Pass the pixel size to the shader whenever the control resizes.
        Resized += () => _material.SetShaderParameter("rect_size", Size);
    }

    /// <summary>Sets or clears the picture. Same key = no-op; new texture = crossfade.</summary>
    public void SetPicture(string key, Texture2D texture)
    {
        // An unchanged key returns early even if the texture differs. Because _key starts as null,
        // a first call with a null key also does nothing.
        if (key == _key) { return; }
        _key = key;

        // Any running fade is stopped so two tweens never compete for modulate.
        _tween?.Kill();
        // A null texture only fades the layer out. The old texture stays on the rect until a new
        // one arrives.
        if (texture is null) { Fade(0); return; }
        // The crossfade is used only while something is visible and motion is allowed. Otherwise
        // the image is swapped at once and faded in, or set directly.
        if (Modulate.A > 0.01f && !Motion.Reduced)
        {
            // Crossfade: dip fully out, swap the image, bring it back.
            _tween = CreateTween();
            _tween.TweenProperty(this, "modulate:a", 0.0f, 0.7f);
            // The texture is swapped while alpha is 0, so the change itself is never seen.
            _tween.TweenCallback(Callable.From(() => _picture.Texture = texture));
            _tween.TweenProperty(this, "modulate:a", 1.0f, Tokens.ArtFade)
                .SetTrans(Tween.TransitionType.Sine);
        }
        else
        {
            _picture.Texture = texture;
            Fade(1);
        }
    }

    private void Fade(float to)
    {
        // With reduced motion, alpha is set directly and _tween keeps the tween that was just
        // killed.
        if (Motion.Reduced) { Modulate = new Color(1, 1, 1, to); return; }
        _tween = CreateTween();
        _tween.TweenProperty(this, "modulate:a", to, Tokens.ArtFade)
            .SetTrans(Tween.TransitionType.Sine).SetEase(Tween.EaseType.InOut);
    }
}
