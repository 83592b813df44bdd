// Stands in for the Godot engine's C# API (GodotSharp 4.4): the node tree, viewports, focus and input routing.
namespace Godot;

/// <summary>A node of the scene tree, with the engine's enter/ready/exit order and frame-end freeing.</summary>
public partial class Node : GodotObject
{
    public enum InternalMode : long { Disabled = 0, Front = 1, Back = 2 }
    public delegate void ChildEnteredTreeEventHandler(Node node);

    private static int _autoNames;
    private readonly List<Node> _children = new();
    private Node _parent;
    private SceneTree _tree;
    private InternalMode _internal;
    private bool _readyFirst = true;
    private bool _readyNotified;

    public StringName Name { get; set; } = "";

    public event Action Ready;
    public event Action TreeEntered;
    public event ChildEnteredTreeEventHandler ChildEnteredTree;

    public virtual void _EnterTree() { }
    public virtual void _ExitTree() { }
    public virtual void _Ready() { }
    public virtual void _Process(double delta) { }
    public virtual void _ShortcutInput(InputEvent @event) { }
    public virtual void _UnhandledInput(InputEvent @event) { }
    public virtual void _UnhandledKeyInput(InputEvent @event) { }

    public void AddChild(Node node, bool forceReadableName = false, InternalMode @internal = InternalMode.Disabled)
    {
        if (node._parent is not null || node == this)
        {
            GD.PushError($"Can't add child '{node.Name}' to '{Name}', already has a parent '{node._parent?.Name}'.");
            return;
        }
        if (string.IsNullOrEmpty(node.Name))
            node.Name = forceReadableName ? node.GetType().Name : $"@{node.GetType().Name}@{++_autoNames}";
        node._parent = this;
        node._internal = @internal;
        _children.Add(node);
        if (_tree is null) return;
        node.PropagateEnterTree(_tree);
        if (_readyNotified) node.PropagateReady();
    }

    public void RemoveChild(Node node)
    {
        if (node._parent != this)
        {
            GD.PushError($"Cannot remove child '{node.Name}' as it is not a child of '{Name}'.");
            return;
        }
        if (node._tree is not null) node.PropagateExitTree();
        _children.Remove(node);
        node._parent = null;
    }

    public void MoveChild(Node childNode, int toIndex)
    {
        if (childNode._parent != this) return;
        _children.Remove(childNode);
        _children.Insert(toIndex < 0 ? Math.Max(0, _children.Count + 1 + toIndex) : Math.Min(toIndex, _children.Count), childNode);
    }

    public Collections.Array<Node> GetChildren(bool includeInternal = false) => new(Children(includeInternal));

    public int GetChildCount(bool includeInternal = false) => Children(includeInternal).Count;

    public Node GetChild(int idx, bool includeInternal = false)
    {
        var children = Children(includeInternal);
        var index = idx < 0 ? children.Count + idx : idx;
        if (index >= 0 && index < children.Count) return children[index];
        GD.PushError($"Index p_index = {idx} is out of bounds ({children.Count}).");
        return null;
    }

    public Node GetParent() => _parent;
    public SceneTree GetTree() => _tree;
    public bool IsInsideTree() => _tree is not null;

    public Viewport GetViewport()
    {
        for (var node = this; node is not null; node = node._parent)
            if (node is Viewport viewport) return viewport;
        return null;
    }

    public Window GetWindow()
    {
        for (var node = this; node is not null; node = node._parent)
            if (node is Window window) return window;
        return null;
    }

    /// <summary>Freed at the end of the frame: removed from its parent (leaving the tree), then invalid.</summary>
    public void QueueFree()
    {
        if (Freed) return;
        if (SceneTree.Current is { } tree) tree.QueueDelete(this);
        else FreeNow();
    }

    public Tween CreateTween() => (_tree ?? SceneTree.Current)?.CreateTween(this) ?? new Tween { Bound = this };

    internal void FreeNow()
    {
        if (Freed) return;
        _parent?.RemoveChild(this);
        MarkFreed(this);
        static void MarkFreed(Node node)
        {
            node.Freed = true;
            foreach (var child in node._children) MarkFreed(child);
        }
    }

    /// <summary>This node and its descendants in tree order.</summary>
    internal IEnumerable<Node> Walk()
    {
        yield return this;
        foreach (var child in _children.ToList())
            foreach (var node in child.Walk())
                yield return node;
    }

    internal int Depth => _parent is null ? 0 : _parent.Depth + 1;

    internal void PropagateEnterTree(SceneTree tree)
    {
        _tree = tree;
        Loop.Guard(_EnterTree);
        EmitSignal("tree_entered");
        _parent?.EmitSignal("child_entered_tree", this);
        foreach (var child in _children.ToList())
            if (child._parent == this && child._tree is null) // it may have been added in _EnterTree
                child.PropagateEnterTree(tree);
        EnteredTree();
    }

    /// <summary>Children first; <c>_Ready</c> only the first time the node enters a tree.</summary>
    internal void PropagateReady()
    {
        _readyNotified = true;
        foreach (var child in _children.ToList())
            if (child._parent == this && child._tree is not null)
                child.PropagateReady();
        if (!_readyFirst) return;
        _readyFirst = false;
        Loop.Guard(_Ready);
        EmitSignal("ready");
    }

    /// <summary>Children first (last child first), then the node itself.</summary>
    internal void PropagateExitTree()
    {
        for (var i = _children.Count - 1; i >= 0; i--)
            if (i < _children.Count && _children[i]._tree is not null)
                _children[i].PropagateExitTree();
        ExitingTree();
        Loop.Guard(_ExitTree);
        _readyNotified = false;
        _tree = null;
    }

    internal virtual void EnteredTree() { }
    internal virtual void ExitingTree() { }

    private List<Node> Children(bool includeInternal) =>
        includeInternal ? _children : _children.Where(c => c._internal == InternalMode.Disabled).ToList();
}

/// <summary>Owns focus and routes input: the focused control's GUI input, then shortcuts, then unhandled input.</summary>
public partial class Viewport : Node
{
    private Control _focus;
    private bool _handled;

    public ViewportTexture GetTexture() => new(this);
    public void SetInputAsHandled() => _handled = true;
    public bool IsInputHandled() => _handled;
    public Control GuiGetFocusOwner() => _focus;

    /// <summary>
    /// As the engine routes an event: the focused control (its GuiInput signal, <c>_GuiInput</c>,
    /// then the control's own handling, e.g. typing into a LineEdit), then <c>_ShortcutInput</c>,
    /// <c>_UnhandledKeyInput</c> and <c>_UnhandledInput</c> over the tree, last node first,
    /// until one marks the event handled. Pointer events have no position here: no control is hit.
    /// </summary>
    public void PushInput(InputEvent @event, bool inLocalCoords = false)
    {
        _handled = false;
        if (@event is InputEventKey && _focus is { } focus && focus.IsVisibleInTree() && focus.MouseFilter != Control.MouseFilterEnum.Ignore)
            focus.CallGuiInput(@event);
        var nodes = Walk().Reverse().ToList();
        if (@event is InputEventKey)
        {
            Deliver(nodes, node => node._ShortcutInput(@event));
            Deliver(nodes, node => node._UnhandledKeyInput(@event));
        }
        Deliver(nodes, node => node._UnhandledInput(@event));
    }

    private void Deliver(List<Node> nodes, Action<Node> call)
    {
        foreach (var node in nodes)
        {
            if (_handled) return;
            if (node.IsInsideTree()) Loop.Guard(() => call(node));
        }
    }

    internal void SetFocus(Control control)
    {
        if (_focus == control) return;
        var old = _focus;
        _focus = control;
        old?.EmitSignal("focus_exited");
        control?.EmitSignal("focus_entered");
    }

    /// <summary>Drops the focus when the focused control is this one or inside it.</summary>
    internal void DropFocusWithin(Node node)
    {
        for (Node at = _focus; at is not null; at = at.GetParent())
            if (at == node) { SetFocus(null); return; }
    }
}

public partial class Window : Viewport
{
    public enum ModeEnum : long { Windowed = 0, Minimized = 1, Maximized = 2, Fullscreen = 3, ExclusiveFullscreen = 4 }

    public Vector2I Size { get; set; } = new(1152, 648);
    public Vector2I Position { get; set; }
    public Vector2I MinSize { get; set; }
    public ModeEnum Mode { get; set; } = ModeEnum.Windowed;
    public int CurrentScreen { get; set; }
}
