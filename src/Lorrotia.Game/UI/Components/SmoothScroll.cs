/*
 * Keeps wheel scrolling eased and the view pinned to the bottom while content grows. A wheel notch
 * sets a target offset in _target, and _Process moves ScrollVertical a share of the remaining
 * distance each frame. Pan gestures cancel that target, leaving the motion to the base
 * ScrollContainer, and one deferred call later re-check whether the view is near the bottom.
 * _stick is the shared pin: ScrollToBottom and StickToBottom set it, ScrollToTop and upward
 * notches clear it, and while it is set every change to the vertical bar's range glides to the new
 * maximum.
 */
using Godot;
using Theme = Lorrotia.Game.UI.Theme;

namespace Lorrotia.Game.UI.Components;

/// <summary>
/// A ScrollContainer with eased wheel motion, gliding touchpad pans, and
/// stay-put reading: if you're reading, new content arrives below and nothing
/// moves; if you were at the bottom when it arrived, you stay at the bottom.
/// Reduced Motion snaps everything.
/// </summary>
[GlobalClass]
public partial class SmoothScroll : ScrollContainer
{
    /// <summary>
    /// Pixels per wheel notch, multiplied by the event's Factor when it is positive.
    /// </summary>
    public const float WheelStep = 90f;
    /// <summary>
    /// Pixels from the bottom still counted as being at the bottom.
    /// </summary>
    public const float NearBottom = 140f;

    private bool _stick;
    /// <summary>
    /// Any negative value means no glide is running; a value of zero or more is the offset _Process
    /// eases toward.
    /// </summary>
    private float _target = -1f;

    public SmoothScroll()
    {
        HorizontalScrollMode = ScrollMode.Disabled;
        FollowFocus = false;
        GetVScrollBar().Changed += OnRangeChanged;
    }

    public bool IsNearBottom
    {
        get
        {
            var bar = GetVScrollBar();
            // Example: MaxValue 2000, Page 600, ScrollVertical 1300 leaves 100 px below the view,
            // and 100 ≤ 140, so this is true.
            return bar.MaxValue - bar.Page - ScrollVertical <= NearBottom;
        }
    }

    /// <summary>
    /// Zero when the content is shorter than the page.
    /// </summary>
    private float MaxScroll
        => Mathf.Max(0f, (float)GetVScrollBar().MaxValue - (float)GetVScrollBar().Page);

    public void StickToBottom() => _stick = true;

    public void ScrollToBottom(bool animated = true)
    {
        _stick = true;
        Glide(MaxScroll, animated);
    }

    public void ScrollToTop(bool animated = true)
    {
        _stick = false;
        Glide(0f, animated);
    }

    public override void _GuiInput(InputEvent e)
    {
        if (e is InputEventMouseButton { Pressed: true } wheel
            && wheel.ButtonIndex is MouseButton.WheelUp or MouseButton.WheelDown
            && !Theme::Motion.Reduced)
        {
            // Starting from a pending target lets quick notches add up: two notches from 0 aim at
            // 180, not at 90 twice.
            var from = _target >= 0f ? _target : ScrollVertical;
            var delta = WheelStep * (wheel.Factor > 0 ? wheel.Factor : 1f)
                      * (wheel.ButtonIndex == MouseButton.WheelUp ? -1 : 1);
            Glide(Mathf.Clamp(from + delta, 0f, MaxScroll), true);
            // Uses the unclamped sum, so overshooting the end still pins; any upward notch
            // releases the pin.
            _stick = delta > 0 && from + delta >= MaxScroll - 4f;
            // Accepting stops the base container from also scrolling this notch.
            AcceptEvent();
            return;
        }
        // Also reached by wheel notches when Reduced Motion is on, because the first branch skips
        // them; the event is not accepted, so the base container scrolls.
        if (e is InputEventPanGesture or InputEventMouseButton
                { Pressed: true, ButtonIndex: MouseButton.WheelUp or MouseButton.WheelDown })
        {
            _target = -1f; // inertial pan owns the motion now
            // Deferred so the check reads the offset after the base container has applied the
            // event.
            CallDeferred(nameof(UpdateStick));
        }
    }

    public override void _Process(double delta)
    {
        if (_target < 0f) return;
        // The share depends on frame time, not frame count: at 60 fps, 1 - e^(-14/60) ≈ 0.21 of
        // the gap per frame.
        var v = Mathf.Lerp(ScrollVertical, _target, 1f - Mathf.Exp(-14f * (float)delta));
        if (Mathf.Abs(v - _target) < 0.75f)
        {
            ScrollVertical = Mathf.RoundToInt(_target);
            _target = -1f;
        }
        else ScrollVertical = Mathf.RoundToInt(v);
    }

    private void UpdateStick() => _stick = IsNearBottom;

    private void Glide(float to, bool animated)
    {
        // Clearing the target keeps a glide already running from pulling the view away from the
        // snapped offset.
        if (!animated || Theme::Motion.Reduced) { _target = -1f; ScrollVertical = Mathf.RoundToInt(to); return; }
        _target = to;
    }

    private void OnRangeChanged()
    {
        if (_stick) Glide(MaxScroll, true);
    }
}
