// Stand-in of the Godot engine's C# API (assembly GodotSharp, namespace Godot), written from what the
// mod and the host example call; it is not the engine. Nodes live in a plain tree that the host steps
// frame by frame (posted continuations, process_frame, _Process, timers, deferred calls, queued frees).
// Nothing is drawn or heard: each thing a player would see or hear is printed as one line.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;

namespace Godot;

public static class GD
{
    public static void Print(string line) => Console.WriteLine(line);
}

public struct Vector2
{
    public float X;
    public float Y;
    public Vector2(float x, float y) { X = x; Y = y; }
    public static readonly Vector2 One = new(1f, 1f);
    public static Vector2 operator +(Vector2 a, Vector2 b) => new(a.X + b.X, a.Y + b.Y);
    public static Vector2 operator -(Vector2 a, Vector2 b) => new(a.X - b.X, a.Y - b.Y);
    public static Vector2 operator *(Vector2 a, Vector2 b) => new(a.X * b.X, a.Y * b.Y);
    public static Vector2 operator /(Vector2 a, Vector2 b) => new(a.X / b.X, a.Y / b.Y);
    public override string ToString() => string.Format(CultureInfo.InvariantCulture, "({0:0.##}, {1:0.##})", X, Y);
}

public struct Rect2
{
    public Vector2 Position;
    public Vector2 Size;
    public Rect2(Vector2 position, Vector2 size) { Position = position; Size = size; }
}

public struct Color
{
    public float R, G, B, A;
    public Color(float r, float g, float b, float a = 1f) { R = r; G = g; B = b; A = a; }
}

public static class Mathf
{
    public static float Max(float a, float b) => Math.Max(a, b);
    public static float Abs(float v) => Math.Abs(v);
    public static float Sign(float v) => Math.Sign(v);
    public static float LinearToDb(float linear) => (float)(Math.Log10(linear) * 20.0);
}

public class GodotObject
{
    private static readonly List<(GodotObject Source, string Signal, Action Continuation)> Waiters = new();
    internal bool Freed;

    public static bool IsInstanceValid(GodotObject? obj) => obj != null && !obj.Freed;

    public SignalAwaiter ToSignal(GodotObject source, string signal) => new(source, signal);

    /// <summary>
    /// Only continuations queued through ToSignal for this object and signal are run, oldest first,
    /// synchronously inside this call. Godot's EmitSignal also calls connected callables and passes
    /// the signal's arguments.
    /// </summary>
    public void EmitSignal(string signal)
    {
        List<Action> due = new();
        lock (Waiters)
        {
            for (var i = Waiters.Count - 1; i >= 0; i--)
            {
                if (Waiters[i].Source != this || Waiters[i].Signal != signal) continue;
                due.Insert(0, Waiters[i].Continuation);
                Waiters.RemoveAt(i);
            }
        }
        foreach (var c in due) c();
    }

    internal static bool HasWaiters { get { lock (Waiters) return Waiters.Count > 0; } }

    internal static void Wait(GodotObject source, string signal, Action continuation)
    {
        lock (Waiters) Waiters.Add((source, signal, continuation));
    }
}

public sealed class SignalAwaiter : INotifyCompletion
{
    private readonly GodotObject _source;
    private readonly string _signal;
    public SignalAwaiter(GodotObject source, string signal) { _source = source; _signal = signal; }
    public SignalAwaiter GetAwaiter() => this;
    public bool IsCompleted => false;
    public void OnCompleted(Action continuation) => GodotObject.Wait(_source, _signal, continuation);
    public void GetResult() { }
}

public readonly struct Callable
{
    private readonly Action _action;
    private Callable(Action action) { _action = action; }
    public static Callable From(Action action) => new(action);
    public void CallDeferred() => SceneTree.Instance.Defer(_action);
}

public static class Engine
{
    public static SceneTree GetMainLoop() => SceneTree.Instance;
}

public class Node : GodotObject
{
    private readonly List<Node> _children = new();
    private Node? _parent;

    public string Name { get; set; } = "";
    public string SceneFilePath { get; set; } = "";

    public Node? GetParent() => _parent;
    public IReadOnlyList<Node> GetChildren() => _children;
    public SceneTree GetTree() => SceneTree.Instance;
    public bool IsInsideTree() => this == SceneTree.Instance.Root || (_parent?.IsInsideTree() ?? false);

    /// <summary>
    /// A node that already has a parent is moved here silently, and a sibling with the same name is
    /// kept as is. Godot reports an error for a parented node and renames a clashing child.
    /// </summary>
    public void AddChild(Node node)
    {
        node._parent?._children.Remove(node);
        _children.Add(node);
        node._parent = this;
        if (IsInsideTree()) node.EnterTree();
    }

    public void RemoveChild(Node node)
    {
        _children.Remove(node);
        node._parent = null;
    }

    private void EnterTree()
    {
        if (SceneFilePath.Length > 0) GetTree().Entered(this);
        _EnterTree();
        foreach (var child in _children.ToArray()) child.EnterTree();
    }

    public virtual void _EnterTree() { }

    /// <summary>A plain name is a direct child; %Name is looked up anywhere below.</summary>
    public T? GetNodeOrNull<T>(string path) where T : class
    {
        // Unlike Godot, % finds the first descendant of that name, depth-first, whether or not it
        // is marked unique in its scene. A path containing / never matches, since only direct
        // child names are compared.
        if (path.StartsWith('%')) return Find(path.Substring(1)) as T;
        foreach (var child in _children)
            if (child.Name == path) return child as T;
        return null;
    }

    private Node? Find(string name)
    {
        foreach (var child in _children)
        {
            if (child.Name == name) return child;
            if (child.Find(name) is { } found) return found;
        }
        return null;
    }

    public void QueueFree() => GetTree().QueueFree(this);

    internal void Free()
    {
        foreach (var child in _children.ToArray()) child.Free();
        if (SceneFilePath.Length > 0 && IsInsideTree()) GD.Print($"scene - {SceneFilePath}");
        _parent?.RemoveChild(this);
        Freed = true;
    }

    public virtual void _Process(double delta) { }
    public virtual void _Input(InputEvent inputEvent) { }

    public override string ToString() => _parent == null ? Name : _parent.Name + "/" + Name;
}

public class Window : Node { }

public class CanvasItem : Node
{
    private bool _visible = true;
    private Vector2 _position;
    internal bool Reported;

    public Color Modulate { get; set; } = new(1f, 1f, 1f);
    public int ZIndex { get; set; }
    public bool ZAsRelative { get; set; } = true;
    public Vector2 Scale { get; set; } = Vector2.One;

    public bool Visible
    {
        get => _visible;
        set
        {
            if (_visible != value && IsInsideTree()) GD.Print($"node {this} {(value ? "shown" : "hidden")}");
            _visible = value;
        }
    }

    public Vector2 Position
    {
        get => _position;
        set
        {
            _position = value;
            if (IsInsideTree() && (SceneFilePath.Length == 0 || Reported)) GD.Print($"node {this} moved to {GlobalPosition}");
        }
    }

    private CanvasItem? ParentItem => GetParent() as CanvasItem;

    public Vector2 GlobalScale => ParentItem is { } p ? p.GlobalScale * Scale : Scale;

    public Vector2 GlobalPosition
    {
        // Only position and scale are composed; Godot also applies each ancestor's rotation and
        // skew.
        get => ParentItem is { } p ? p.GlobalPosition + p.GlobalScale * _position : _position;
        set => Position = ParentItem is { } p ? (value - p.GlobalPosition) / p.GlobalScale : value;
    }

}

public class Node2D : CanvasItem { }

public class Marker2D : Node2D { }

public class Control : CanvasItem
{
    private static Control? _focusOwner;

    public Vector2 Size { get; set; }

    public Rect2 GetGlobalRect() => new(GlobalPosition, Size * GlobalScale);
    public void GrabFocus() => _focusOwner = this;
    public void ReleaseFocus() { if (_focusOwner == this) _focusOwner = null; }
    public bool HasFocus() => _focusOwner == this;

    public override void _EnterTree()
    {
        if (this is Range or BaseButton or Label)
            GD.Print($"ui + {GetType().Name} {Name} on {GetParent()}");
    }
}

public class VBoxContainer : Control { }

public class Label : Control
{
    public string Text { get; set; } = "";
}

public class Range : Control
{
    private double _value;
    public double MinValue { get; set; }
    public double MaxValue { get; set; } = 100;
    public double Step { get; set; } = 1;
    public event Action<double>? ValueChanged;

    public double Value
    {
        get => _value;
        set
        {
            // The value is clamped but not rounded to Step, whereas Godot snaps it to the step;
            // SetValueNoSignal below likewise only clamps.
            var v = Math.Clamp(value, MinValue, MaxValue);
            if (v == _value) return;
            _value = v;
            ValueChanged?.Invoke(v);
        }
    }

    public void SetValueNoSignal(double value) => _value = Math.Clamp(value, MinValue, MaxValue);
}

public class HSlider : Range { }

public class BaseButton : Control
{
    private bool _pressed;
    public bool ToggleMode { get; set; }
    public event Action<bool>? Toggled;

    public bool ButtonPressed
    {
        get => _pressed;
        set
        {
            if (_pressed == value) return;
            _pressed = value;
            if (ToggleMode) Toggled?.Invoke(value);
        }
    }

    public void SetPressedNoSignal(bool pressed) => _pressed = pressed;
}

public class Button : BaseButton
{
    public string Text { get; set; } = "";
}

public class CheckButton : Button
{
    public CheckButton() { ToggleMode = true; }
}

public class Resource : GodotObject
{
    public string ResourcePath { get; internal set; } = "";
}

public class PackedScene : Resource
{
    /// <summary>The art is not in this repo: every scene is a blank Node2D named after its file.</summary>
    public T? Instantiate<T>() where T : class
        => new Node2D { Name = Path.GetFileNameWithoutExtension(ResourcePath), SceneFilePath = ResourcePath } as T;
}

public class AudioStream : Resource { }

public static class ResourceLoader
{
    public enum CacheMode { Ignore, Reuse, Replace }

    private static readonly Dictionary<string, Resource> Cache = new();

    /// <summary>Prints each resource loaded from disk, as the engine's --verbose does.</summary>
    public static bool Verbose { get; set; }

    /// <summary>res:// and user:// paths load as blank placeholders, cached per path; others don't load.</summary>
    public static T? Load<T>(string path, string? typeHint = null, CacheMode cacheMode = CacheMode.Reuse) where T : class
    {
        if (!path.StartsWith("res://", StringComparison.Ordinal) && !path.StartsWith("user://", StringComparison.Ordinal))
            return null;
        lock (Cache)
        {
            if (cacheMode != CacheMode.Reuse || !Cache.TryGetValue(path, out var res))
            {
                res = Path.GetExtension(path) switch
                {
                    ".tscn" => new PackedScene(),
                    ".ogg" or ".wav" => new AudioStream(),
                    _ => new Resource()
                };
                res.ResourcePath = path;
                if (Verbose) GD.Print("load " + path);
                if (cacheMode != CacheMode.Ignore) Cache[path] = res;
            }
            return res as T;
        }
    }
}

public class AudioStreamPlayer : Node
{
    public AudioStream? Stream { get; set; }
    public float VolumeDb { get; set; }
    public void Play(float fromPosition = 0f)
    {
        if (Stream != null)
            GD.Print(string.Format(CultureInfo.InvariantCulture, "sound {0} volume_db={1:0.0}", Stream.ResourcePath, VolumeDb));
    }

    public void Stop() { }
}

public enum MouseButton { None, Left, Right, Middle }

public class InputEvent { }

public class InputEventMouseButton : InputEvent
{
    public MouseButton ButtonIndex { get; set; }
    public bool Pressed { get; set; }
}

public class InputEventAction : InputEvent
{
    public string Action { get; set; } = "";
    public bool Pressed { get; set; }
}

public static class Input
{
    private static readonly HashSet<MouseButton> Pressed = new();

    public static bool IsMouseButtonPressed(MouseButton button) => Pressed.Contains(button);

    /// <summary>
    /// Only records mouse button state for IsMouseButtonPressed. Godot's ParseInputEvent also
    /// delivers the event to nodes' _Input, which this one does not.
    /// </summary>
    public static void ParseInputEvent(InputEvent inputEvent)
    {
        if (inputEvent is InputEventMouseButton mb)
        {
            if (mb.Pressed) Pressed.Add(mb.ButtonIndex);
            else Pressed.Remove(mb.ButtonIndex);
        }
    }
}

public static class OS
{
    /// <summary>
    /// Always a Linux-style folder ending in godot/app_userdata/host; Godot picks the folder by
    /// platform and project name.
    /// </summary>
    public static string GetUserDataDir()
    {
        var data = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        if (string.IsNullOrEmpty(data))
            data = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".local", "share");
        return Path.Combine(data, "godot", "app_userdata", "host");
    }
}

public static class ProjectSettings
{
    public static string GlobalizePath(string path)
    {
        if (path.StartsWith("user://", StringComparison.Ordinal))
        {
            Directory.CreateDirectory(OS.GetUserDataDir());
            return Path.Combine(OS.GetUserDataDir(), path.Substring(7));
        }
        return path;
    }
}

public class SceneTreeTimer : GodotObject
{
    public static class SignalName { public static readonly string Timeout = "timeout"; }
    public double TimeLeft { get; set; }
}

/// <summary>
/// The main loop. The host calls Step once a frame; awaits resume inside it, on the host's thread,
/// through the synchronization context that the tree installs where it is made.
/// </summary>
public class SceneTree : GodotObject
{
    public static class SignalName { public static readonly string ProcessFrame = "process_frame"; }

    public static SceneTree Instance { get; private set; } = null!;

    private readonly FrameContext _context = new();
    private readonly List<Action> _deferred = new();
    private readonly List<Node> _toFree = new();
    private readonly List<CanvasItem> _entered = new();
    private readonly List<SceneTreeTimer> _timers = new();

    public Window Root { get; } = new() { Name = "root" };

    public SceneTree()
    {
        Instance = this;
        SynchronizationContext.SetSynchronizationContext(_context);
    }

    public SceneTreeTimer CreateTimer(double timeSec)
    {
        var timer = new SceneTreeTimer { TimeLeft = timeSec };
        lock (_timers) _timers.Add(timer);
        return timer;
    }

    internal void Defer(Action action) { lock (_deferred) _deferred.Add(action); }
    internal void QueueFree(Node node) { lock (_toFree) _toFree.Add(node); }
    internal void Entered(Node node) { if (node is CanvasItem item) lock (_entered) _entered.Add(item); }

    /// <summary>True while calls, signal awaits, frees or timers wait for a frame.</summary>
    public bool HasPendingWork
    {
        get
        {
            lock (_deferred) lock (_toFree) lock (_timers)
                return !_context.IsEmpty || HasWaiters || _deferred.Count > 0 || _toFree.Count > 0 || _timers.Count > 0;
        }
    }

    public void Step(double delta)
    {
        _context.RunPending();
        EmitSignal(SignalName.ProcessFrame);
        Process(Root, delta);
        foreach (var timer in Take(_timers, t => (t.TimeLeft -= delta) <= 0))
            timer.EmitSignal(SceneTreeTimer.SignalName.Timeout);
        foreach (var action in Take(_deferred, _ => true)) action();
        foreach (var node in Take(_toFree, _ => true))
            if (GodotObject.IsInstanceValid(node)) node.Free();
        foreach (var item in Take(_entered, _ => true))
        {
            if (!IsInstanceValid(item) || !item.IsInsideTree()) continue;
            item.Reported = true;
            GD.Print(string.Format(CultureInfo.InvariantCulture, "scene + {0} parent={1} pos={2} z={3} scale={4:0.###} alpha={5:0.###}",
                item.SceneFilePath, item.GetParent()?.Name, item.GlobalPosition, item.ZIndex, item.Scale.X, item.Modulate.A));
        }
        _context.RunPending();
    }

    private static List<T> Take<T>(List<T> list, Func<T, bool> due)
    {
        lock (list)
        {
            var taken = list.FindAll(x => due(x));
            list.RemoveAll(x => taken.Contains(x));
            return taken;
        }
    }

    private static void Process(Node node, double delta)
    {
        node._Process(delta);
        foreach (var child in node.GetChildren().ToArray()) Process(child, delta);
    }

    private sealed class FrameContext : SynchronizationContext
    {
        private readonly ConcurrentQueue<(SendOrPostCallback, object?)> _posted = new();
        public bool IsEmpty => _posted.IsEmpty;
        public override void Post(SendOrPostCallback d, object? state) => _posted.Enqueue((d, state));
        public override void Send(SendOrPostCallback d, object? state) => d(state);

        public void RunPending()
        {
            while (_posted.TryDequeue(out var item)) item.Item1(item.Item2);
        }
    }
}
