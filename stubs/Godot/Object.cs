// Stands in for the Godot engine's C# API (GodotSharp 4.4): objects, signals, deferred calls, awaiting.
using System.Collections.Concurrent;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace Godot;

/// <summary>The engine's base object: signals by name, deferred calls, properties by path.</summary>
public partial class GodotObject
{
    internal bool Freed;
    private readonly List<(StringName Signal, SignalAwaiter Awaiter)> _awaiting = new();

    public static bool IsInstanceValid(GodotObject instance) => instance is not null && !instance.Freed;

    /// <summary>Raises the C# event of the signal (snake_case name to PascalCase) and resumes its awaiters.</summary>
    public Error EmitSignal(StringName signal, params Variant[] args)
    {
        // Only a delegate field named by the PascalCase signal is invoked, the first one found
        // from the most derived type upward. Callables connected to the signal in other ways are
        // not reached in this stub, unlike the engine, which calls every connection.
        var name = Loop.Pascal(signal);
        foreach (var type in Loop.Hierarchy(GetType()))
        {
            var field = type.GetField(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.DeclaredOnly);
            if (field is null || !typeof(Delegate).IsAssignableFrom(field.FieldType)) continue;
            if (field.GetValue(this) is Delegate handler)
            {
                var parameters = handler.GetType().GetMethod("Invoke")!.GetParameters();
                var values = parameters.Select((p, i) => i < args.Length ? args[i].To(p.ParameterType) : p.DefaultValue).ToArray();
                foreach (var one in handler.GetInvocationList())
                    Loop.Guard(() => Loop.Invoke(one, values));
            }
            break;
        }
        foreach (var (_, awaiter) in _awaiting.Where(a => a.Signal == signal).ToList())
        {
            _awaiting.RemoveAll(a => a.Awaiter == awaiter);
            Loop.Guard(() => awaiter.Complete(args));
        }
        // This stub always returns Ok, even when no such signal exists; the engine reports an
        // error and returns ErrUnavailable in that case.
        return Error.Ok;
    }

    public SignalAwaiter ToSignal(GodotObject source, StringName signal)
    {
        var awaiter = new SignalAwaiter();
        source._awaiting.Add((signal, awaiter));
        return awaiter;
    }

    /// <summary>Calls the method by name (C# or snake_case) at the end of the frame.</summary>
    public Variant CallDeferred(StringName method, params Variant[] args)
    {
        Loop.Defer(() =>
        {
            if (Freed) return;
            var name = (string)method;
            var target = Loop.Hierarchy(GetType())
                .SelectMany(t => t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                .FirstOrDefault(m => (m.Name == name || m.Name == Loop.Pascal(name)) && m.GetParameters().Length == args.Length);
            if (target is null) { GD.PushError($"Method not found: {name}"); return; }
            var values = target.GetParameters().Select((p, i) => args[i].To(p.ParameterType)).ToArray();
            Loop.Invoke(target, this, values);
        });
        return default;
    }

    /// <summary>Sets a property by its engine name; "modulate:a" sets one component.</summary>
    public void Set(StringName property, Variant value) => SetIndexed(property, value);

    internal Variant GetIndexed(string path)
    {
        var parts = path.Split(':');
        var value = Property(parts[0]).GetValue(this);
        return Variant.From(parts.Length == 1 ? value : value!.GetType().GetField(parts[1].ToUpperInvariant())!.GetValue(value));
    }

    /// <summary>
    /// Set passes through here, so in this stub Set also accepts a "property:component" path, which
    /// the engine's Set does not; in the engine only SetIndexed takes such a path.
    /// </summary>
    internal void SetIndexed(string path, Variant value)
    {
        var parts = path.Split(':');
        var property = Property(parts[0]);
        if (parts.Length == 1) { property.SetValue(this, value.To(property.PropertyType)); return; }
        var whole = property.GetValue(this)!; // boxed struct (Color, Vector2): set the component, then the whole
        var field = whole.GetType().GetField(parts[1].ToUpperInvariant())!;
        field.SetValue(whole, value.To(field.FieldType));
        property.SetValue(this, whole);
    }

    private PropertyInfo Property(string name)
    {
        // A property that is not found throws here, whereas the engine's Set does not throw for an
        // unknown property.
        return Loop.Hierarchy(GetType())
            .Select(t => t.GetProperty(Loop.Pascal(name), BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
            .FirstOrDefault(p => p is not null)
            ?? throw new InvalidOperationException($"{GetType().Name} has no property '{name}'");
    }
}

public partial class RefCounted : GodotObject { }

public partial class Resource : RefCounted
{
    public string ResourcePath { get; set; } = "";
}

[AttributeUsage(AttributeTargets.Class)]
public sealed class GlobalClassAttribute : Attribute { }

/// <summary>An interned engine string; equal when the text is equal.</summary>
public sealed class StringName : IEquatable<StringName>
{
    private readonly string _text;
    public StringName(string name) => _text = name ?? "";
    public static implicit operator StringName(string from) => from is null ? null : new StringName(from);
    public static implicit operator string(StringName from) => from?._text;
    public bool Equals(StringName other) => other is not null && other._text == _text;
    public override bool Equals(object obj) => obj is StringName other && Equals(other);
    public override int GetHashCode() => _text.GetHashCode();
    public static bool operator ==(StringName left, StringName right) => left?._text == right?._text;
    public static bool operator !=(StringName left, StringName right) => !(left == right);
    public override string ToString() => _text;
}

public sealed class NodePath
{
    private readonly string _path;
    public NodePath(string path) => _path = path ?? "";
    public static implicit operator NodePath(string from) => from is null ? null : new NodePath(from);
    public static implicit operator string(NodePath from) => from?._path;
    public override string ToString() => _path;
}

/// <summary>The engine's dynamic value: here a box around the C# value.</summary>
public readonly partial struct Variant
{
    public object Obj { get; }
    private Variant(object obj) => Obj = obj;
    internal static Variant From(object obj) => new(obj);

    public string AsString() => Obj switch { null => "<null>", StringName s => s, _ => Convert.ToString(Obj, System.Globalization.CultureInfo.InvariantCulture) };
    public override string ToString() => AsString();

    public static implicit operator Variant(bool from) => new(from);
    public static implicit operator Variant(int from) => new(from);
    public static implicit operator Variant(long from) => new(from);
    public static implicit operator Variant(float from) => new(from);
    public static implicit operator Variant(double from) => new(from);
    public static implicit operator Variant(string from) => new(from);
    public static implicit operator Variant(Vector2 from) => new(from);
    public static implicit operator Variant(Color from) => new(from);
    public static implicit operator Variant(StringName from) => new(from);
    public static implicit operator Variant(GodotObject from) => new(from);

    internal object To(Type type)
    {
        if (type == typeof(Variant)) return this;
        if (Obj is null) return type.IsValueType ? Activator.CreateInstance(type) : null;
        if (type.IsInstanceOfType(Obj)) return Obj;
        if (type == typeof(string)) return AsString();
        if (type == typeof(StringName)) return new StringName(AsString());
        if (type.IsEnum) return Enum.ToObject(type, Convert.ToInt64(Obj));
        return Convert.ChangeType(Obj, type, System.Globalization.CultureInfo.InvariantCulture);
    }
}

/// <summary>A delegate (or an object's method by name) that can be called now or deferred.</summary>
public readonly partial struct Callable
{
    public Delegate Delegate { get; }
    private Callable(Delegate @delegate) => Delegate = @delegate;

    public static Callable From(Action action) => new(action);
    public static Callable From<TResult>(Func<TResult> func) => new(func);

    public Variant Call(params Variant[] args)
    {
        if (Delegate.Target is GodotObject target && !GodotObject.IsInstanceValid(target)) return default;
        var parameters = Delegate.Method.GetParameters();
        return Variant.From(Loop.Invoke(Delegate, parameters.Select((p, i) => args[i].To(p.ParameterType)).ToArray()));
    }

    public void CallDeferred(params Variant[] args)
    {
        var self = this;
        Loop.Defer(() => self.Call(args));
    }
}

public interface IAwaiter<out TResult> : INotifyCompletion
{
    bool IsCompleted { get; }
    TResult GetResult();
}

public interface IAwaitable<out TResult>
{
    IAwaiter<TResult> GetAwaiter();
}

/// <summary>Awaits one emission of a signal; the continuation runs when the signal is emitted.</summary>
public class SignalAwaiter : IAwaiter<Variant[]>, IAwaitable<Variant[]>
{
    private Action _continuation;
    private Variant[] _result;

    public bool IsCompleted { get; private set; }
    public void OnCompleted(Action continuation) => _continuation = continuation;
    public Variant[] GetResult() => _result;
    public virtual IAwaiter<Variant[]> GetAwaiter() => this;

    internal void Complete(Variant[] args)
    {
        _result = args;
        IsCompleted = true;
        _continuation?.Invoke();
    }
}

/// <summary>Runs posted continuations on the main loop, once per frame, as the engine's context does.</summary>
public sealed class GodotSynchronizationContext : SynchronizationContext
{
    private readonly ConcurrentQueue<(SendOrPostCallback Callback, object State)> _queue = new();

    public override void Post(SendOrPostCallback d, object state) => _queue.Enqueue((d, state));

    public override SynchronizationContext CreateCopy() => this;

    public void ExecutePendingContinuations()
    {
        var count = _queue.Count;
        while (count-- > 0 && _queue.TryDequeue(out var item))
            Loop.Guard(() => item.Callback(item.State));
    }
}

/// <summary>
/// Only five of the engine's error codes are defined here, with the engine's values for them.
/// </summary>
public enum Error : long
{
    Ok = 0,
    Failed = 1,
    FileNotFound = 7,
    FileCantOpen = 12,
    FileCantWrite = 13,
}

/// <summary>The message queue of deferred calls (any thread may add), and the engine's error guard.</summary>
internal static class Loop
{
    private static readonly ConcurrentQueue<Action> Deferred = new();

    public static void Defer(Action call) => Deferred.Enqueue(call);

    /// <summary>Runs every deferred call, including those added while flushing.</summary>
    public static void Flush()
    {
        while (Deferred.TryDequeue(out var call)) Guard(call);
    }

    /// <summary>An exception in game code is printed and the loop goes on, as in the engine.</summary>
    public static void Guard(Action action)
    {
        try { action(); }
        catch (Exception e) { GD.PushError(e.ToString()); }
    }

    public static object Invoke(Delegate handler, object[] args) => Unwrap(() => handler.DynamicInvoke(args));

    public static object Invoke(MethodInfo method, object target, object[] args) => Unwrap(() => method.Invoke(target, args));

    private static object Unwrap(Func<object> call)
    {
        try { return call(); }
        catch (TargetInvocationException e) when (e.InnerException is not null)
        {
            System.Runtime.ExceptionServices.ExceptionDispatchInfo.Throw(e.InnerException);
            throw;
        }
    }

    /// <summary>The type and its base types, most derived first.</summary>
    public static IEnumerable<Type> Hierarchy(Type type)
    {
        for (; type is not null; type = type.BaseType) yield return type;
    }

    /// <summary>"text_submitted" → "TextSubmitted"; a PascalCase name stays as it is.</summary>
    public static string Pascal(string name) =>
        string.Concat(name.Split('_', StringSplitOptions.RemoveEmptyEntries).Select(p => char.ToUpperInvariant(p[0]) + p[1..]));
}
