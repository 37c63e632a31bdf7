/*
 * Stand-in for the Godot engine: GodotObject with its signals, and the small value types around it
 * (StringName, Variant, Callable, SignalAwaiter, Error, GD). A signal is a
 * C# event stored under Godot's snake_case name, so EmitSignal reaches the same subscribers the
 * events do, and ToSignal resumes an await when the signal is next emitted. As in Godot, an
 * exception thrown by a subscriber is printed and does not stop the others.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace Godot;

public enum Error { Ok = 0, Failed = 1, FileNotFound = 7, FileCorrupt = 16, InvalidParameter = 31 }

public class GodotObject : IDisposable
{
    public class SignalName { }

    internal bool Freed;
    private Dictionary<string, Delegate> _signals;
    private List<(string Name, Action<Variant[]> Then)> _awaits;

    public static bool IsInstanceValid(GodotObject instance) => instance is not null && !instance.Freed;

    /// <summary>
    /// Dispose does nothing here and leaves Freed unset, so IsInstanceValid still reports a
    /// disposed object as valid.
    /// </summary>
    public void Dispose() { Dispose(true); GC.SuppressFinalize(this); }
    protected virtual void Dispose(bool disposing) { }

    public virtual void _Notification(int what) { }

    internal void Connect(string name, Delegate d)
    {
        _signals ??= new();
        _signals[name] = Delegate.Combine(_signals.GetValueOrDefault(name), d);
    }

    internal void Disconnect(string name, Delegate d)
    {
        if (_signals is not null && _signals.TryGetValue(name, out var had)) _signals[name] = Delegate.Remove(had, d);
    }

    /// <summary>Emits a signal to its C# subscribers (each in turn, each guarded) and to its awaiters.</summary>
    internal void Fire(string name, params object[] args)
    {
        if (_signals is not null && _signals.TryGetValue(name, out var d) && d is not null)
            foreach (Delegate one in d.GetInvocationList())
                EngineHost.Guard(() => one.DynamicInvoke(Fit(one, args)));
        if (_awaits is null) return;
        var due = _awaits.Where(a => a.Name == name).ToList();
        _awaits.RemoveAll(a => a.Name == name);
        Variant[] result = args.Select(Variant.From).ToArray();
        foreach (var a in due) EngineHost.Guard(() => a.Then(result));
    }

    /// <summary>Variant arguments converted to the types the subscriber takes.</summary>
    private static object[] Fit(Delegate d, object[] args)
    {
        ParameterInfo[] ps = d.Method.GetParameters();
        var fitted = new object[ps.Length];
        for (int i = 0; i < ps.Length; i++)
        {
            object a = i < args.Length ? args[i] : null;
            if (a is Variant v) a = v.Obj;
            Type t = ps[i].ParameterType;
            fitted[i] = a is null || t.IsInstanceOfType(a) ? a
                : t == typeof(Variant) ? Variant.From(a)
                : t == typeof(string) ? Variant.From(a).AsString()
                : Convert.ChangeType(a, t, CultureInfo.InvariantCulture);
        }
        return fitted;
    }

    /// <summary>
    /// Returns Ok for any name, even one that was never declared or connected, and unlike Godot it
    /// reports no error for an undeclared signal.
    /// </summary>
    public Error EmitSignal(StringName signal, params Variant[] args)
    {
        Fire(signal, args.Cast<object>().ToArray());
        return Error.Ok;
    }

    public SignalAwaiter ToSignal(GodotObject source, StringName signal) => new(source, signal);

    internal void Await(string name, Action<Variant[]> then) => (_awaits ??= new()).Add((name, then));
}

public class RefCounted : GodotObject { }

public class Resource : RefCounted
{
    /// <summary>
    /// The subresources argument is ignored, and MemberwiseClone makes a shallow copy, so the copy
    /// shares its reference fields (a Theme's item dictionaries, a FontVariation's dictionary) with
    /// the original, unlike Godot, where changing a duplicate leaves the original as it was.
    /// </summary>
    public Resource Duplicate(bool subresources = false) => (Resource)MemberwiseClone();
}

/// <summary>Awaits one emission of a signal; the continuation runs on the frame thread.</summary>
public class SignalAwaiter : INotifyCompletion
{
    private readonly GodotObject _source;
    private readonly string _signal;
    private Variant[] _result;
    private bool _done;

    public SignalAwaiter(GodotObject source, StringName signal) { _source = source; _signal = signal; }
    public SignalAwaiter GetAwaiter() => this;
    public bool IsCompleted => _done;
    public Variant[] GetResult() => _result;
    public void OnCompleted(Action continuation) =>
        _source.Await(_signal, r => { _result = r; _done = true; continuation(); });
}

public sealed class StringName : IEquatable<StringName>
{
    private readonly string _s;
    public StringName() : this("") { }
    public StringName(string name) => _s = name ?? "";
    public static implicit operator StringName(string from) => from is null ? null : new(from);
    public static implicit operator string(StringName from) => from?._s;
    public bool IsEmpty => _s.Length == 0;
    public bool Equals(StringName o) => o is not null && o._s == _s;
    public override bool Equals(object obj) => obj is StringName s && Equals(s);
    public override int GetHashCode() => _s.GetHashCode();
    public static bool operator ==(StringName a, StringName b) => a?._s == b?._s;
    public static bool operator !=(StringName a, StringName b) => !(a == b);
    public override string ToString() => _s;
}

public readonly struct Variant : IEquatable<Variant>
{
    internal readonly object Obj;
    private Variant(object o) => Obj = o is StringName s ? (string)s : o;
    internal static Variant From(object o) => o is Variant v ? v : new(o);

    public string AsString() => Obj switch
    {
        null => "",
        string s => s,
        bool b => b ? "true" : "false",
        IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
        _ => Obj.ToString(),
    };
    /// <summary>
    /// A string that is not a whole number makes long.Parse throw, unlike Godot, whose
    /// string-to-int conversion gives a number (0 for "abc") instead.
    /// </summary>
    public long AsInt64() => Obj is null ? 0 : Obj is string s ? long.Parse(s, CultureInfo.InvariantCulture) : Convert.ToInt64(Obj, CultureInfo.InvariantCulture);
    public override string ToString() => AsString();

    public static explicit operator string(Variant from) => from.AsString();
    public static implicit operator Variant(bool from) => new(from);
    public static implicit operator Variant(int from) => new((long)from);
    public static implicit operator Variant(long from) => new(from);
    public static implicit operator Variant(float from) => new((double)from);
    public static implicit operator Variant(double from) => new(from);
    public static implicit operator Variant(string from) => new(from);
    public static implicit operator Variant(StringName from) => new(from);
    public static implicit operator Variant(Vector2 from) => new(from);
    public static implicit operator Variant(Vector2I from) => new(from);
    public static implicit operator Variant(Vector3 from) => new(from);
    public static implicit operator Variant(Color from) => new(from);
    public static implicit operator Variant(GodotObject from) => new(from);

    public bool Equals(Variant o) => Equals(Obj, o.Obj);
    public override bool Equals(object obj) => obj is Variant v && Equals(v);
    public override int GetHashCode() => Obj?.GetHashCode() ?? 0;
}

public readonly struct Callable
{
    private readonly Action _action;
    private Callable(Action action) => _action = action;
    public static Callable From(Action action) => new(action);
    /// <summary>Runs at the end of the current frame, as Godot's message queue does.</summary>
    public void CallDeferred(params Variant[] args) => EngineHost.Defer(_action);
}

public static class GD
{
    public static void Print(params object[] what) => Console.WriteLine(string.Concat(what.Select(o => Variant.From(o).AsString())));
    public static void PushError(params object[] what) => Console.Error.WriteLine("ERROR: " + string.Concat(what));
    /// <summary>
    /// Random.NextSingle never returns 1, while Godot's Randf may return 1.0.
    /// </summary>
    public static float Randf() => Random.Shared.NextSingle();
    /// <summary>The resource at a res:// path, or null (with Godot's error) when it cannot be loaded.</summary>
    public static T Load<T>(string path) where T : class => ResourceLoader.Load(path) as T;
}
