// Stand-in for the Godot engine (GodotSharp 4.4): objects, the node tree, the scene tree's frame,
// input and resources. Only the members that src/ and stubs/Game use; no renderer, no sound.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Godot
{
	public enum Error { Ok = 0, InvalidParameter = 31, ParseError = 43, Busy = 44 }
	public enum PropertyHint { None, Range, Link }

	public class ToolAttribute : Attribute {}
	public class SignalAttribute : Attribute {}
	public class ExportAttribute : Attribute { public ExportAttribute(PropertyHint hint = PropertyHint.None, string hintString = "") {} }
	public class ExportGroupAttribute : Attribute { public ExportGroupAttribute(string name, string prefix = "") {} }

	public sealed class StringName
	{
		readonly string name;
		public StringName(string name) => this.name = name;
		public static implicit operator StringName(string name) => new(name);
		public static implicit operator string(StringName name) => name?.name;
		public override string ToString() => name;
	}

	public sealed class NodePath
	{
		readonly string path;
		public NodePath(string path) => this.path = path;
		public static implicit operator NodePath(string path) => new(path);
		public override string ToString() => path;
	}

	public readonly record struct Callable(Delegate Delegate)
	{
		public static Callable From(Action action) => new(action);
	}

	public class GodotObject
	{
		const BindingFlags Members = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;
		internal bool freed;
		/// <summary>
		/// Pairs are only recorded, never called. Flags are ignored, so a repeated pair gives
		/// InvalidParameter even with Godot's reference-counted flag, which accepts it.
		/// </summary>
		readonly HashSet<(string, Callable)> connections = new();

		public static bool IsInstanceValid(GodotObject instance) => instance != null && !instance.freed;

		// A signal is a [Signal] delegate named after it with the EventHandler suffix.
		public Error Connect(StringName signal, Callable callable, uint flags = 0) =>
			GetType().GetNestedType(signal + "EventHandler")?.IsDefined(typeof(SignalAttribute)) == true
			&& connections.Add((signal, callable)) ? Error.Ok : Error.InvalidParameter;

		public void Call(StringName method, params object[] args) => GetType().GetMethod(method, Members).Invoke(this, args);

		/// <summary>
		/// An unknown name throws here, while Godot's Set does nothing for one.
		/// </summary>
		public void Set(StringName property, object value)
		{
			if (GetType().GetField(property, Members) is FieldInfo field) field.SetValue(this, value);
			else GetType().GetProperty(property, Members).SetValue(this, value);
		}
	}

	public class Node : GodotObject
	{
		public enum ProcessModeEnum { Inherit, Always }

		readonly List<Node> children = new();
		Node parent;
		internal SceneTree tree;
		bool ready;

		public StringName Name { get; set; } = "";
		public Node Owner { get; set; }
		public ProcessModeEnum ProcessMode { get; set; }

		public virtual void _Ready() {}
		public virtual void _Process(double delta) {}
		public virtual void _PhysicsProcess(double delta) {}
		public virtual void _Input(InputEvent @event) {}
		internal virtual void Tick(double delta) {}

		public Node GetParent() => parent;
		public T GetParent<T>() where T : class => (T)(object)parent;
		public SceneTree GetTree() => tree;
		public Node[] GetChildren() => children.ToArray();

		/// <summary>
		/// Unlike Godot, a node that already has a parent is taken without an error and without
		/// leaving the old parent's list, and a clashing sibling name is kept rather than renamed.
		/// </summary>
		public void AddChild(Node node)
		{
			node.parent = this;
			children.Add(node);
			if (tree == null) return;
			node.Enter(tree);
			node.Ready();
		}

		public void RemoveChild(Node node)
		{
			children.Remove(node);
			node.parent = null;
			node.Enter(null);
		}

		void Enter(SceneTree to)
		{
			tree = to;
			if (this is CanvasItem item) item.redraw = true;
			children.ForEach(c => c.Enter(to));
		}

		void Ready()
		{
			children.ForEach(c => c.Ready());
			if (!ready) { ready = true; _Ready(); }
		}

		public Node GetNode(NodePath path)
		{
			Node node = this;
			foreach (var part in path.ToString().Split('/'))
				node = part == ".." ? node?.parent : node?.children.Find(c => c.Name.ToString() == part);
			if (node == null) GD.PushError($"Node not found: \"{path}\".");
			return node;
		}

		public T GetNode<T>(NodePath path) where T : class => (T)(object)GetNode(path);

		/// <summary>
		/// Names must match exactly here, while Godot reads * and ? in the pattern as wildcards.
		/// </summary>
		public Node FindChild(string pattern, bool recursive = true, bool owned = true)
		{
			foreach (var child in children)
			{
				if (child.Name.ToString() == pattern && (!owned || child.Owner != null)) return child;
				if (recursive && child.FindChild(pattern, true, owned) is Node found) return found;
			}
			return null;
		}

		/// <summary>
		/// Outside a tree nothing is queued here and the node lives on, while Godot still frees it
		/// at the end of the frame.
		/// </summary>
		public void QueueFree() => tree?.toFree.Add(this);

		internal void Free()
		{
			parent?.RemoveChild(this);
			foreach (var node in Subtree()) node.freed = true;
		}

		internal IEnumerable<Node> Subtree() => children.ToArray().SelectMany(c => c.Subtree()).Prepend(this);

		internal bool Always => ProcessMode == ProcessModeEnum.Always || parent?.Always == true;
	}

	public class SceneTree
	{
		/// <summary>
		/// Both the physics and the process steps get this fixed delta, while Godot's process delta
		/// follows the real frame time.
		/// </summary>
		public const double Delta = 1.0 / 60;
		internal readonly List<Node> toFree = new();
		string nextScene;

		public Node Root { get; } = new() { Name = "root" };
		public Node CurrentScene { get; set; }
		public bool Paused { get; set; }

		public SceneTree()
		{
			Root.tree = this;
			Input.Reset();
		}

		public Error ChangeSceneToFile(string path)
		{
			nextScene = path;
			return Error.Ok;
		}

		// One frame: input, physics and areas, timers and process, then draws, frees and a scene change.
		public void Frame()
		{
			List<Node> Processing() => Root.Subtree().Where(n => !Paused || n.Always).ToList();
			void Each(Action<Node> call) { foreach (var node in Processing()) if (node.tree == this) call(node); }

			foreach (var e in Input.Flush()) Each(n => n._Input(e));
			Each(n => n._PhysicsProcess(Delta));
			var bodies = Root.Subtree().OfType<PhysicsBody2D>().ToList();
			Each(n => (n as Area2D)?.Check(bodies));
			Each(n => { n.Tick(Delta); n._Process(Delta); });
			foreach (var item in Root.Subtree().OfType<CanvasItem>().Where(c => c.redraw).ToList())
			{
				item.redraw = false;
				item._Draw();
			}
			toFree.ForEach(n => n.Free());
			toFree.Clear();
			if (nextScene == null) return;
			CurrentScene?.Free();
			CurrentScene = GD.Load<PackedScene>(nextScene).Instantiate<Node>();
			nextScene = null;
			Root.AddChild(CurrentScene);
		}
	}

	public class InputEvent : Resource
	{
		bool Is(StringName action, bool pressed) =>
			this is InputEventAction e && e.Action.ToString() == action.ToString() && e.Pressed == pressed;
		public bool IsActionPressed(StringName action, bool allowEcho = false, bool exactMatch = false) => Is(action, true);
		public bool IsActionReleased(StringName action, bool exactMatch = false) => Is(action, false);
	}

	public class InputEventAction : InputEvent
	{
		public StringName Action { get; set; }
		public bool Pressed { get; set; }
	}

	public static class Input
	{
		static readonly HashSet<string> pressed = new(), justPressed = new();
		static readonly List<InputEvent> queue = new();

		public static void ParseInputEvent(InputEvent inputEvent) => queue.Add(inputEvent);
		public static bool IsActionPressed(StringName action, bool exactMatch = false) => pressed.Contains(action);
		public static bool IsActionJustPressed(StringName action, bool exactMatch = false) => justPressed.Contains(action);
		public static float GetAxis(StringName negativeAction, StringName positiveAction) =>
			(IsActionPressed(positiveAction) ? 1 : 0) - (IsActionPressed(negativeAction) ? 1 : 0);

		internal static void Reset()
		{
			pressed.Clear();
			queue.Clear();
		}

		internal static InputEvent[] Flush()
		{
			justPressed.Clear();
			var events = queue.ToArray();
			queue.Clear();
			foreach (InputEventAction e in events)
			{
				if (!e.Pressed) pressed.Remove(e.Action);
				else if (pressed.Add(e.Action)) justPressed.Add(e.Action);
			}
			return events;
		}
	}

	public class Resource : GodotObject
	{
		public string ResourcePath { get; set; } = "";
	}

	public class Texture2D : Resource {}

	public class PackedScene : Resource
	{
		readonly Func<Node> build;
		public PackedScene(Func<Node> build) => this.build = build;

		public T Instantiate<T>() where T : class
		{
			var root = build();
			foreach (var node in root.Subtree().Skip(1)) node.Owner ??= root;
			return (T)(object)root;
		}
	}

	public static class GD
	{
		// What the host registers under each res:// path.
		public static readonly Dictionary<string, Resource> Resources = new();

		public static T Load<T>(string path) where T : class
		{
			if (Resources.TryGetValue(path, out var resource)) return (T)(object)resource;
			PushError($"Resource not found: {path}");
			return null;
		}

		public static void Print(params object[] what) => Console.WriteLine(string.Concat(what));
		public static void PushError(string message) => Console.Error.WriteLine("ERROR: " + message);
	}

	public static class Engine
	{
		/// <summary>
		/// Fixed false here; in Godot it is true inside the editor.
		/// </summary>
		public static bool IsEditorHint() => false;
	}

	public static class ProjectSettings
	{
		/// <summary>
		/// Only gravity is known, at Godot's default of 980. Other names give the default passed
		/// in, whatever the project sets.
		/// </summary>
		public static Variant GetSetting(string name, Variant defaultValue = default) =>
			name == "physics/2d/default_gravity" ? new Variant(980.0) : defaultValue;
	}
}
