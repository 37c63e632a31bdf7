/*
 * Stand-in for the Godot engine: Godot.Collections.Array<T> and Dictionary, as far as the project
 * uses them (lists of nodes and fonts, one variation dictionary).
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace Godot.Collections;

public sealed class Array<T> : Collection<T>
{
    public Array() { }
    public Array(IEnumerable<T> items) : base(items.ToList()) { }
}

public sealed class Dictionary
{
    private readonly System.Collections.Generic.Dictionary<Variant, Variant> _d = new();
    public Variant this[Variant key] { get => _d.GetValueOrDefault(key); set => _d[key] = value; }
}
