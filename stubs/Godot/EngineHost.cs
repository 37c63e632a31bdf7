/*
 * Stand-in for the Godot engine: the engine's own side, which GodotSharp does not show and the
 * start program drives. Start makes the scene tree and its root window (sized from project.godot)
 * and adds the main node; Iterate runs one frame in Godot's order: posted continuations, the
 * process_frame signal (resuming ToSignal awaits), the layout pass, _Process in tree order,
 * deferred calls, timers, queued frees, then _Draw where a redraw was asked for. Async
 * continuations come back on the frame thread through the frame loop's SynchronizationContext.
 * An exception from a callback is printed as Godot prints it and kept in Errors; the frame goes on.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;

namespace Godot;

public static class EngineHost
{
    private static FrameContext _context;
    private static ConcurrentQueue<Action> _deferred = new();
    private static readonly List<Node> Doomed = new();

    /// <summary>What OS.GetCmdlineUserArgs answers (Godot's arguments after "--").</summary>
    public static string[] UserArgs { get; set; } = [];
    /// <summary>Every exception a callback threw, in order.</summary>
    public static List<string> Errors { get; } = new();
    public static SceneTree Tree { get; private set; }
    /// <summary>The code the tree quits with, null while it runs.</summary>
    public static int? ExitCode => Tree?.ExitCode;
    /// <summary>Posted continuations and deferred calls still waiting for a frame.</summary>
    public static int Pending => (_context?.Count ?? 0) + _deferred.Count;

    /// <summary>Makes the tree and its root window on this thread, which becomes the frame thread, and adds the main node.</summary>
    public static SceneTree Start(Node main)
    {
        _context = new FrameContext();
        SynchronizationContext.SetSynchronizationContext(_context);
        _deferred = new();
        lock (Doomed) Doomed.Clear();
        Errors.Clear();
        Tree = new SceneTree();
        var root = new Window { Name = "root" };
        root.Size = new((int)ProjectSettings.GetSetting("display/window/size/viewport_width", 1152).AsInt64(),
            (int)ProjectSettings.GetSetting("display/window/size/viewport_height", 648).AsInt64());
        root.GrabFocus();
        Engine.MaxFps = (int)ProjectSettings.GetSetting("application/run/max_fps", 0).AsInt64();
        Tree.Root = root;
        root.EnterTree(Tree);
        root.PropagateReady();
        root.AddChild(main);
        Layout.Run(root);
        return Tree;
    }

    /// <summary>One frame; true once the tree has been asked to quit.</summary>
    public static bool Iterate(double delta)
    {
        SceneTree tree = Tree;
        _context.Drain();
        tree.Fire("process_frame");
        Flush();
        Layout.Run(tree.Root);
        foreach (Node n in tree.Root.Walk().Where(n => n.ProcessOn).ToList())
            if (n.Tree is not null && n.ProcessOn) Guard(() => n._Process(delta));
        Flush();
        foreach (SceneTreeTimer t in tree.Timers.ToList())
            if ((t.TimeLeft -= delta) <= 0) { tree.Timers.Remove(t); t.Fire("timeout"); }
        Flush();
        List<Node> doomed;
        lock (Doomed) { doomed = Doomed.ToList(); Doomed.Clear(); }
        foreach (Node n in doomed.Where(n => !n.Freed))
        {
            n.Parent?.RemoveChild(n);
            n.MarkFreed();
        }
        Layout.Run(tree.Root);
        foreach (CanvasItem c in tree.Root.Walk().OfType<CanvasItem>().Where(c => c.Redraw && c.IsVisibleInTree()).ToList())
        {
            c.Redraw = false;
            Guard(c._Draw);
        }
        return tree.ExitCode is not null;
    }

    /// <summary>The window's close button: every node gets NotificationWMCloseRequest, then the tree
    /// quits unless AutoAcceptQuit is off.</summary>
    public static void CloseRequest()
    {
        foreach (Node n in Tree.Root.Walk().ToList()) Guard(() => n._Notification((int)Node.NotificationWMCloseRequest));
        if (Tree.AutoAcceptQuit) Tree.Quit();
    }

    /// <summary>The end of the main loop: every node leaves the tree (children first) and is freed.</summary>
    public static int Finish()
    {
        Window root = Tree.Root;
        root.ExitTree();
        root.MarkFreed();
        SynchronizationContext.SetSynchronizationContext(null);
        return Tree.ExitCode ?? 0;
    }

    /// <summary>The pointer moves onto a control (MouseEntered / MouseExited as they fall).</summary>
    public static void Hover(Control c) => (c?.GetViewport() ?? Tree.Root).Hover(c);

    /// <summary>An input event as the window system delivers it; a mouse event goes to the given control
    /// (its position is the viewport's), a key to the focused one.</summary>
    public static void PushInput(InputEvent e, Control target = null) => (target?.GetViewport() ?? Tree.Root).Push(e, target);

    /// <summary>The user picks an item of an open popup menu.</summary>
    public static void Choose(PopupMenu menu, int index) => menu.Choose(index);
    /// <summary>The user answers an open file dialog with a folder, or dismisses it (null).</summary>
    public static void Answer(FileDialog dialog, string dir) { if (dir is null) dialog.Cancel(); else dialog.Select(dir); }

    internal static void Defer(Action a) => _deferred.Enqueue(a);
    internal static void QueueFree(Node n) { lock (Doomed) Doomed.Add(n); }

    private static void Flush()
    {
        while (_deferred.TryDequeue(out Action a)) Guard(a);
    }

    internal static void Guard(Action a)
    {
        try { a(); }
        catch (Exception e)
        {
            while (e is TargetInvocationException { InnerException: { } inner }) e = inner;
            Errors.Add(e.ToString());
            Console.Error.WriteLine("ERROR: " + e);
        }
    }

    /// <summary>Queues what async code posts back and runs it on the frame thread, once a frame.</summary>
    private sealed class FrameContext : SynchronizationContext
    {
        private readonly ConcurrentQueue<(SendOrPostCallback Call, object State)> _queue = new();
        private readonly int _thread = Environment.CurrentManagedThreadId;

        internal int Count => _queue.Count;
        public override void Post(SendOrPostCallback d, object state) => _queue.Enqueue((d, state));
        public override SynchronizationContext CreateCopy() => this;

        public override void Send(SendOrPostCallback d, object state)
        {
            if (Environment.CurrentManagedThreadId == _thread) { d(state); return; }
            using var done = new ManualResetEventSlim();
            Post(s => { try { d(s); } finally { done.Set(); } }, state);
            done.Wait();
        }

        internal void Drain()
        {
            while (_queue.TryDequeue(out var work)) Guard(() => work.Call(work.State));
        }
    }
}
