// Stands in for the Godot engine's C# API (GodotSharp 4.4): Godot.Collections.Array<T> and Dictionary.
using System.Collections;

namespace Godot.Collections;

public sealed class Array<T> : IEnumerable<T>
{
    /// <summary>
    /// Items live in a managed List here, while the engine's Array&lt;T&gt; holds them in a native
    /// Godot array as Variants.
    /// </summary>
    private readonly List<T> _items;

    public Array() => _items = new();
    public Array(IEnumerable<T> collection) => _items = new(collection);

    public int Count => _items.Count;

    public T this[int index]
    {
        get => _items[index];
        set => _items[index] = value;
    }

    public void Add(T item) => _items.Add(item);
    public IEnumerator<T> GetEnumerator() => _items.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

public sealed class Dictionary : IEnumerable<KeyValuePair<Variant, Variant>>
{
    private readonly Dictionary<Variant, Variant> _items = new();

    public int Count => _items.Count;

    public Variant this[Variant key]
    {
        get => _items[key];
        set => _items[key] = value;
    }

    public void Add(Variant key, Variant value) => _items.Add(key, value);
    public IEnumerator<KeyValuePair<Variant, Variant>> GetEnumerator() => _items.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}
