/*
 * Stand-in for the Godot engine: Node and the scene tree. AddChild into a node that is in the tree
 * runs _EnterTree (parent first) and then _Ready (children first, once in a node's life), as Godot
 * does, with TreeEntered; RemoveChild runs _ExitTree (children first) and TreeExiting. Processing
 * and _Input switch on by themselves at the first _Ready when a node overrides them. QueueFree and
 * timers are kept by the tree and settled by the frame loop in EngineHost.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Godot.Collections;

namespace Godot;

public partial class Node : GodotObject
{
    /// <summary>
    /// This SignalName class is empty in the stub. Godot's Node.SignalName holds a StringName field
    /// for each Node signal, such as Ready and TreeEntered.
    /// </summary>
    public new class SignalName : GodotObject.SignalName { }
    public enum InternalMode { Disabled, Front, Back }
    public const long NotificationWMCloseRequest = 1006;

    private static int _made;
    private readonly List<Node> _kids = new();
    private StringName _name = "";
    internal Node Parent;
    internal SceneTree Tree;
    internal InternalMode Internal;
    private bool _readyDone, _readyNotified;
    internal bool ProcessOn, InputOn;

    public StringName Name { get => _name; set => _name = value ?? ""; }

    public virtual void _EnterTree() { }
    public virtual void _ExitTree() { }
    public virtual void _Ready() { }
    public virtual void _Process(double delta) { }
    public virtual void _Input(InputEvent @event) { }

    public event Action TreeEntered { add => Connect("tree_entered", value); remove => Disconnect("tree_entered", value); }
    public event Action TreeExiting { add => Connect("tree_exiting", value); remove => Disconnect("tree_exiting", value); }

    public void AddChild(Node node, bool forceReadableName = false, InternalMode @internal = InternalMode.Disabled)
    {
        if (node is null || node == this) { GD.PushError("Can't add child: null or itself."); return; }
        if (node.Parent is not null) { GD.PushError($"Can't add child '{node.Name}' to '{Name}', already has a parent '{node.Parent.Name}'."); return; }
        node.Parent = this; node.Internal = @internal;
        int at = @internal == InternalMode.Front ? _kids.Count(k => k.Internal == InternalMode.Front)
            : @internal == InternalMode.Back ? _kids.Count : _kids.Count(k => k.Internal != InternalMode.Back);
        _kids.Insert(at, node);
        if (node.Name.IsEmpty) node.Name = "@" + node.GodotClass + "@" + ++_made;
        if (Tree is null) return;
        node.EnterTree(Tree);
        if (_readyNotified) node.PropagateReady();
    }

    public void RemoveChild(Node node)
    {
        if (node?.Parent != this) { GD.PushError("Cannot remove child: it is not a child of this node."); return; }
        if (Tree is not null) node.ExitTree();
        _kids.Remove(node);
        node.Parent = null;
    }

    internal IEnumerable<Node> Kids(bool includeInternal) => includeInternal ? _kids : _kids.Where(k => k.Internal == InternalMode.Disabled);
    internal IReadOnlyList<Node> AllKids => _kids;

    public Node GetChild(int idx, bool includeInternal = false)
    {
        var list = Kids(includeInternal).ToList();
        if (idx < 0) idx += list.Count;
        if (idx < 0 || idx >= list.Count) { GD.PushError($"Index p_index = {idx} is out of bounds ({list.Count})."); return null; }
        return list[idx];
    }
    public T GetChild<T>(int idx, bool includeInternal = false) where T : class => (T)(object)GetChild(idx, includeInternal);
    public Array<Node> GetChildren(bool includeInternal = false) => new(Kids(includeInternal));
    public int GetChildCount(bool includeInternal = false) => Kids(includeInternal).Count();
    public Node GetParent() => Parent;
    public T GetParent<T>() where T : class => (T)(object)Parent;
    public bool IsInsideTree() => Tree is not null;
    public SceneTree GetTree() => Tree;
    public bool IsAncestorOf(Node node)
    {
        for (Node n = node?.Parent; n is not null; n = n.Parent) if (n == this) return true;
        return false;
    }

    /// <summary>
    /// In this stub a node that is not among the non-internal children is silently ignored. Godot
    /// reports an error when asked to move a node that is not a child.
    /// </summary>
    public void MoveChild(Node childNode, int toIndex)
    {
        var list = Kids(false).ToList();
        if (!list.Remove(childNode)) return;
        if (toIndex < 0) toIndex += list.Count + 1;
        list.Insert(Math.Clamp(toIndex, 0, list.Count), childNode);
        _kids.RemoveAll(k => k.Internal == InternalMode.Disabled);
        _kids.InsertRange(_kids.Count(k => k.Internal == InternalMode.Front), list);
    }

    /// <summary>Descendants whose name matches the pattern (* and ?) and whose class is type or derives from it.
    /// Nodes made in code have no owner, so owned: true finds none of them, as in Godot.</summary>
    public Array<Node> FindChildren(string pattern, string type = "", bool recursive = true, bool owned = true)
    {
        var found = new Array<Node>();
        void Walk(Node n)
        {
            foreach (Node k in n.Kids(false))
            {
                if (!owned && Glob(pattern, k.Name) && (type == "" || k.IsClass(type))) found.Add(k);
                if (recursive) Walk(k);
            }
        }
        Walk(this);
        return found;
    }

    private static bool Glob(string pattern, string s) =>
        System.Text.RegularExpressions.Regex.IsMatch(s, "^" + System.Text.RegularExpressions.Regex.Escape(pattern)
            .Replace("\\*", ".*").Replace("\\?", ".") + "$");

    internal bool IsClass(string type)
    {
        for (Type t = GetType(); t is not null; t = t.BaseType) if (t.Name == type) return true;
        return false;
    }

    /// <summary>The engine class this node is (the nearest Godot base of a script class).</summary>
    internal string GodotClass
    {
        get
        {
            Type t = GetType();
            while (t.Assembly != typeof(Node).Assembly) t = t.BaseType;
            return t.Name;
        }
    }

    public void QueueFree() => EngineHost.QueueFree(this);
    public void SetProcess(bool enable) => ProcessOn = enable;
    public void SetProcessInput(bool enable) => InputOn = enable;

    public Viewport GetViewport()
    {
        for (Node n = this; n is not null; n = n.Parent) if (n is Viewport v) return Tree is null ? null : v;
        return null;
    }

    public Window GetWindow()
    {
        for (Node n = this; n is not null; n = n.Parent) if (n is Window w) return Tree is null ? null : w;
        return null;
    }

    // ------------------------------------------------------------------ life in the tree

    internal virtual void EnterTree(SceneTree tree)
    {
        Tree = tree;
        EngineHost.Guard(_EnterTree);
        Fire("tree_entered");
        foreach (Node k in _kids.ToList()) if (k.Parent == this) k.EnterTree(tree);
    }

    internal void PropagateReady()
    {
        _readyNotified = true;
        foreach (Node k in _kids.ToList()) if (k.Parent == this && k.Tree is not null) k.PropagateReady();
        if (_readyDone) return;
        _readyDone = true;
        // As Godot does at the first NOTIFICATION_READY: an override switches the callback on.
        if (Overrides(nameof(_Process))) ProcessOn = true;
        if (Overrides(nameof(_Input))) InputOn = true;
        EngineHost.Guard(_Ready);
    }

    internal virtual void ExitTree()
    {
        for (int i = _kids.Count - 1; i >= 0; i--) if (i < _kids.Count) _kids[i].ExitTree();
        EngineHost.Guard(_ExitTree);
        Fire("tree_exiting");
        GetViewport()?.Forget(this);
        Tree = null;
        _readyNotified = false;
    }

    internal void MarkFreed()
    {
        Freed = true;
        foreach (Node k in _kids) k.MarkFreed();
    }

    private static readonly System.Collections.Generic.Dictionary<(Type, string), bool> _overrides = new();
    private bool Overrides(string method)
    {
        var key = (GetType(), method);
        if (!_overrides.TryGetValue(key, out bool yes))
            _overrides[key] = yes = GetType().GetMethod(method, BindingFlags.Public | BindingFlags.Instance)?.DeclaringType
                is { } d && d.Assembly != typeof(Node).Assembly;
        return yes;
    }

    /// <summary>This node and every descendant, in tree order.</summary>
    internal IEnumerable<Node> Walk(bool includeInternal = true)
    {
        yield return this;
        foreach (Node k in Kids(includeInternal).ToList())
            foreach (Node n in k.Walk(includeInternal)) yield return n;
    }
}

public partial class MainLoop : GodotObject
{
    public new class SignalName : GodotObject.SignalName { }
}

public partial class SceneTree : MainLoop
{
    public new class SignalName : MainLoop.SignalName
    {
        public static readonly StringName ProcessFrame = "process_frame";
    }

    internal readonly List<SceneTreeTimer> Timers = new();
    internal int? ExitCode;

    public Window Root { get; internal set; }
    /// <summary>When true (the default) a close request quits at once; when false it only notifies.</summary>
    public bool AutoAcceptQuit { get; set; } = true;
    public event Action ProcessFrame { add => Connect("process_frame", value); remove => Disconnect("process_frame", value); }

    /// <summary>
    /// In this stub processAlways, processInPhysics and ignoreTimeScale are ignored, and every
    /// timer counts down by the frame delta in EngineHost.Iterate. Godot honours these flags for
    /// pause, the physics step and the time scale.
    /// </summary>
    public SceneTreeTimer CreateTimer(double timeSec, bool processAlways = true, bool processInPhysics = false, bool ignoreTimeScale = false)
    {
        var t = new SceneTreeTimer { TimeLeft = timeSec };
        Timers.Add(t);
        return t;
    }

    public void Quit(int exitCode = 0) => ExitCode = exitCode;
}

public partial class SceneTreeTimer : RefCounted
{
    public double TimeLeft { get; set; }
    public event Action Timeout { add => Connect("timeout", value); remove => Disconnect("timeout", value); }
}
