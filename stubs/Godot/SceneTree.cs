// Stands in for the Godot engine's C# API (GodotSharp 4.4): the scene tree and its main loop, timers, the rendering server.
namespace Godot;

/// <summary>
/// The main loop. The host makes one, adds its nodes under <see cref="Root"/> and calls
/// <see cref="Frame"/> until it returns true (after <see cref="Quit"/>), then <see cref="Shutdown"/>.
/// </summary>
public partial class SceneTree : GodotObject
{
    public class SignalName
    {
        public static readonly StringName ProcessFrame = "process_frame";
    }

    private readonly List<SceneTreeTimer> _timers = new();
    private readonly List<Tween> _tweens = new();
    private readonly List<Node> _deletes = new();
    private readonly GodotSynchronizationContext _context = new();
    private bool _quit;

    /// <summary>The tree the engine runs; nodes outside any tree free and tween through it.</summary>
    internal static SceneTree Current { get; private set; }

    public SceneTree()
    {
        Current = this;
        SynchronizationContext.SetSynchronizationContext(_context);
        Root = new Window { Name = "root" };
        Root.PropagateEnterTree(this);
        Root.PropagateReady();
    }

    public event Action ProcessFrame;

    public Window Root { get; }

    /// <summary>The code given to <see cref="Quit"/>.</summary>
    public int ExitCode { get; private set; }

    /// <summary>Frames run so far.</summary>
    public long FramesDrawn { get; private set; }

    public SceneTreeTimer CreateTimer(double timeSec, bool processAlways = true, bool processInPhysics = false, bool ignoreTimeScale = false)
    {
        var timer = new SceneTreeTimer { TimeLeft = timeSec };
        _timers.Add(timer);
        return timer;
    }

    public void Quit(int exitCode = 0)
    {
        _quit = true;
        ExitCode = exitCode;
    }

    /// <summary>
    /// One iteration of the engine's main loop, in its order: process_frame, deferred calls,
    /// every node's <c>_Process</c> in tree order, deferred calls, timers, tweens, frees queued
    /// with QueueFree, awaited continuations, then layout and drawing (<c>_Draw</c> of items whose redraw
    /// was queued) and RenderingServer's frame_post_draw. Returns true once Quit was called.
    /// </summary>
    public bool Frame(double delta)
    {
        EmitSignal(SignalName.ProcessFrame);
        Loop.Flush();
        foreach (var node in Root.Walk())
            if (node.IsInsideTree()) Loop.Guard(() => node._Process(delta));
        Loop.Flush();

        foreach (var timer in _timers.ToList())
            if ((timer.TimeLeft -= delta) <= 0)
            {
                _timers.Remove(timer);
                timer.EmitSignal(SceneTreeTimer.SignalName.Timeout);
            }
        foreach (var tween in _tweens.ToList())
            if (!tween.Step(delta)) _tweens.Remove(tween);

        FlushDeletes();
        _context.ExecutePendingContinuations();
        Loop.Flush();
        FlushDeletes();

        Control.LayOut(Root);
        foreach (var item in Root.Walk().OfType<CanvasItem>())
            item.DrawIfQueued();
        RenderingServer.Singleton.EmitSignal(RenderingServer.SignalName.FramePostDraw);
        FramesDrawn++;
        return _quit;
    }

    /// <summary>As the engine closes: queued frees, then every node leaves the tree (<c>_ExitTree</c>).</summary>
    public void Shutdown()
    {
        FlushDeletes();
        Root.PropagateExitTree();
        if (Current == this) Current = null;
    }

    internal Tween CreateTween(Node bound)
    {
        var tween = new Tween { Bound = bound };
        _tweens.Add(tween);
        return tween;
    }

    internal void QueueDelete(Node node)
    {
        if (!_deletes.Contains(node)) _deletes.Add(node);
    }

    private void FlushDeletes()
    {
        while (_deletes.Count > 0)
        {
            var node = _deletes[0];
            _deletes.RemoveAt(0);
            Loop.Guard(node.FreeNow);
        }
    }
}

public partial class SceneTreeTimer : RefCounted
{
    public class SignalName
    {
        public static readonly StringName Timeout = "timeout";
    }

    public double TimeLeft { get; set; }

    public event Action Timeout;
}

public static class RenderingServer
{
    public class SignalName
    {
        public static readonly StringName FramePostDraw = "frame_post_draw";
    }

    public static RenderingServerInstance Singleton { get; } = new();
}

/// <summary>The rendering server: it draws nothing here, but tells when a frame is done.</summary>
public partial class RenderingServerInstance : GodotObject { }
