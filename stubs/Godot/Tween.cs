// Stands in for the Godot engine's C# API (GodotSharp 4.4): tweens, stepped by the scene tree each frame.
namespace Godot;

/// <summary>
/// Steps run one after another (tweeners added after <see cref="Parallel"/> join the previous step);
/// property tweeners ease from the value found when they start to their final value, callbacks run
/// on their frame. A tween bound to a node waits while the node is outside the tree and dies with it.
/// </summary>
public partial class Tween : RefCounted
{
    /// <summary>
    /// Only Linear and Sine are defined, where Godot offers more transitions such as Quad, Cubic
    /// and Elastic.
    /// </summary>
    public enum TransitionType : long { Linear = 0, Sine = 1 }
    public enum EaseType : long { In = 0, Out = 1, InOut = 2, OutIn = 3 }

    private readonly List<List<Tweener>> _steps = new();
    private bool _parallelNext;
    private bool _started;
    private bool _killed;
    private int _loops = 1;
    private int _loopsDone;
    private int _step;
    private double _stepTime;

    internal Node Bound;

    public event Action Finished;

    public PropertyTweener TweenProperty(GodotObject @object, NodePath property, Variant finalVal, double duration) =>
        Add(new PropertyTweener(@object, property, finalVal, duration));

    public CallbackTweener TweenCallback(Callable callback) => Add(new CallbackTweener(callback));

    public IntervalTweener TweenInterval(double time) => Add(new IntervalTweener(time));

    public Tween Parallel()
    {
        _parallelNext = true;
        return this;
    }

    /// <summary>0 loops forever.</summary>
    public Tween SetLoops(int loops = 0)
    {
        _loops = loops;
        return this;
    }

    public void Kill() => _killed = true;

    public bool IsValid() => !_killed;

    private T Add<T>(T tweener) where T : Tweener
    {
        if (_parallelNext && _steps.Count > 0) _steps[^1].Add(tweener);
        else _steps.Add([tweener]);
        _parallelNext = false;
        return tweener;
    }

    /// <summary>Advances by delta; false once the tween is finished or killed.</summary>
    internal bool Step(double delta)
    {
        // An empty tween just stops here, while Godot also prints an error for a tween without
        // tweeners.
        if (_killed || Bound is not null && !IsInstanceValid(Bound) || _steps.Count == 0) return false;
        // Only the tree is checked here; pause mode, process mode and speed scale, which Godot's
        // tween honours, are not.
        if (Bound is not null && !Bound.IsInsideTree()) return true;
        if (!_started) Start();
        var left = delta;
        var atLoopStart = double.MaxValue;
        while (left > 0)
        {
            var step = _steps[_step];
            _stepTime += left;
            var running = false;
            foreach (var tweener in step) running |= !tweener.Run(_stepTime);
            if (_killed) return false;
            if (running) return true;
            left = _stepTime - step.Max(t => t.Total);
            // Godot's tween also emits step_finished and loop_finished at these points; this stub
            // emits only finished.
            if (++_step == _steps.Count)
            {
                _step = 0;
                if (++_loopsDone == _loops)
                {
                    _killed = true;
                    EmitSignal("finished");
                    return false;
                }
                if (left >= atLoopStart) return true; // a loop that takes no time waits for the next frame
                atLoopStart = left;
            }
            Start();
        }
        return true;
    }

    private void Start()
    {
        _started = true;
        _stepTime = 0;
        foreach (var tweener in _steps[_step]) tweener.Reset();
    }

    internal static double Ease(TransitionType trans, EaseType ease, double t) => (trans, ease) switch
    {
        (TransitionType.Linear, _) => t,
        (_, EaseType.In) => 1 - Math.Cos(t * Math.PI / 2),
        (_, EaseType.Out) => Math.Sin(t * Math.PI / 2),
        (_, EaseType.InOut) => (1 - Math.Cos(t * Math.PI)) / 2,
        _ => t < 0.5 ? Math.Sin(t * Math.PI) / 2 : (1 - Math.Cos((2 * t - 1) * Math.PI / 2)) / 2 + 0.5,
    };
}

public abstract partial class Tweener : RefCounted
{
    internal abstract double Total { get; }

    /// <summary>Brings the tweener to this time within its step; true once it is done.</summary>
    internal abstract bool Run(double elapsed);

    internal abstract void Reset();
}

public partial class PropertyTweener : Tweener
{
    private readonly GodotObject _object;
    private readonly string _property;
    private readonly Variant _final;
    private readonly double _duration;
    private double _delay;
    private Tween.TransitionType _trans = Tween.TransitionType.Linear;
    private Tween.EaseType _ease = Tween.EaseType.InOut;
    private Variant? _initial;

    internal PropertyTweener(GodotObject @object, string property, Variant final, double duration) =>
        (_object, _property, _final, _duration) = (@object, property, final, duration);

    public PropertyTweener SetDelay(double delay) { _delay = delay; return this; }
    public PropertyTweener SetEase(Tween.EaseType ease) { _ease = ease; return this; }
    public PropertyTweener SetTrans(Tween.TransitionType trans) { _trans = trans; return this; }

    internal override double Total => _delay + _duration;

    internal override bool Run(double elapsed)
    {
        if (!IsInstanceValid(_object)) return true;
        if (elapsed < _delay) return false;
        _initial ??= _object.GetIndexed(_property);
        var t = _duration <= 0 ? 1 : Math.Min(1, (elapsed - _delay) / _duration);
        _object.SetIndexed(_property, Interpolate(_initial.Value.Obj, _final.Obj, Tween.Ease(_trans, _ease, t)));
        return elapsed >= Total;
    }

    internal override void Reset() => _initial = null;

    private static Variant Interpolate(object from, object to, double w)
    {
        if (w >= 1) return Variant.From(to);
        float Mix(float a, float b) => (float)(a + (b - a) * w);
        // Only Color, Vector2 and numbers blend here, and other types jump to the final value,
        // whereas Godot interpolates many more Variant types such as Vector3 and Rect2.
        return (from, to) switch
        {
            (Color a, Color b) => new Color(Mix(a.R, b.R), Mix(a.G, b.G), Mix(a.B, b.B), Mix(a.A, b.A)),
            (Vector2 a, Vector2 b) => new Vector2(Mix(a.X, b.X), Mix(a.Y, b.Y)),
            (IConvertible a, IConvertible b) => Convert.ToDouble(a) + (Convert.ToDouble(b) - Convert.ToDouble(a)) * w,
            _ => Variant.From(to),
        };
    }
}

public partial class CallbackTweener : Tweener
{
    private readonly Callable _callback;
    private bool _called;

    internal CallbackTweener(Callable callback) => _callback = callback;

    internal override double Total => 0;

    internal override bool Run(double elapsed)
    {
        if (!_called)
        {
            _called = true;
            var callback = _callback;
            Loop.Guard(() => callback.Call());
        }
        return true;
    }

    internal override void Reset() => _called = false;
}

public partial class IntervalTweener : Tweener
{
    private readonly double _time;

    internal IntervalTweener(double time) => _time = time;

    internal override double Total => _time;
    internal override bool Run(double elapsed) => elapsed >= _time;
    internal override void Reset() { }
}
