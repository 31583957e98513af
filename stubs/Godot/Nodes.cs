// Stand-in for the Godot engine (GodotSharp 4.4): 2D nodes, plain physics, timers, sound players,
// HTTP, JSON and math. Only the members that src/ and stubs/Game use; no renderer, no sound.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;

namespace Godot
{
	public class CanvasItem : Node
	{
		public enum TextureFilterEnum { ParentNode, Nearest, Linear }
		internal bool redraw;

		public bool Visible { get; set; } = true;
		public TextureFilterEnum TextureFilter { get; set; }
		public bool UseParentMaterial { get; set; }
		public void Show() => Visible = true;
		public void Hide() => Visible = false;
		public void QueueRedraw() => redraw = true;
		public virtual void _Draw() {}
	}

	public class CanvasLayer : Node
	{
		public bool Visible { get; set; } = true;
		public void Show() => Visible = true;
		public void Hide() => Visible = false;
	}

	public class Control : CanvasItem {}

	public class RichTextLabel : Control
	{
		public string Text { get; set; } = "";
	}

	public class Button : Control
	{
		public event Action Pressed;
		public void EmitSignalPressed() => Pressed?.Invoke();
	}

	public class Node2D : CanvasItem
	{
		public Vector2 Position { get; set; }
		public Vector2 Scale { get; set; } = new(1, 1);
		/// <summary>
		/// Parent scale and rotation are ignored here, while Godot applies the full parent
		/// transform; ToLocal uses the same sum.
		/// </summary>
		public Vector2 GlobalPosition => GetParent() is Node2D parent ? parent.GlobalPosition + Position : Position;
		public Vector2 ToLocal(Vector2 globalPoint) => globalPoint - GlobalPosition;
	}

	public class Sprite2D : Node2D
	{
		public Texture2D Texture { get; set; }
		public bool FlipH { get; set; }
	}

	public class Polygon2D : Node2D
	{
		public Vector2[] Polygon { get; set; } = [];
		public Texture2D Texture { get; set; }
		public Vector2 TextureScale { get; set; } = new(1, 1);
		public float TextureRotation { get; set; }
	}

	public class CollisionPolygon2D : Node2D
	{
		public Vector2[] Polygon { get; set; } = [];
	}

	public class CollisionShape2D : Node2D
	{
		public bool Disabled { get; set; }
	}

	public class Path2D : Node2D
	{
		public Curve2D Curve { get; set; }
	}

	public class Curve2D : Resource
	{
		readonly List<(Vector2 position, Vector2 @in, Vector2 @out)> points = new();

		/// <summary>
		/// The index is ignored and the point is always appended, while Godot inserts it at that
		/// index.
		/// </summary>
		public void AddPoint(Vector2 position, Vector2? @in = null, Vector2? @out = null, int index = -1) =>
			points.Add((position, @in ?? default, @out ?? default));

		// Each cubic segment is halved until the bend at its midpoint is within the tolerance.
		public Vector2[] Tessellate(int maxStages = 5, float toleranceDegrees = 4)
		{
			var result = points.Take(1).Select(p => p.position).ToList();
			for (int i = 0; i + 1 < points.Count; i++)
			{
				var (a, _, aOut) = points[i];
				var (b, bIn, _) = points[i + 1];
				Vector2 At(float t) =>
					a * ((1 - t) * (1 - t) * (1 - t)) + (a + aOut) * (3 * (1 - t) * (1 - t) * t) +
					(b + bIn) * (3 * (1 - t) * t * t) + b * (t * t * t);
				void Split(float from, float to, int stage)
				{
					float middle = (from + to) / 2;
					Vector2 u = At(middle) - At(from), v = At(to) - At(middle);
					var bend = Math.Abs(Math.Atan2(u.X * v.Y - u.Y * v.X, u.X * v.X + u.Y * v.Y)) * 180 / Math.PI;
					if (stage < maxStages && bend > toleranceDegrees)
					{
						Split(from, middle, stage + 1);
						Split(middle, to, stage + 1);
					}
					else result.Add(At(to));
				}
				Split(0, 1, 0);
			}
			return result.ToArray();
		}
	}

	public class PhysicsBody2D : Node2D {}
	public class StaticBody2D : PhysicsBody2D {}

	public class RigidBody2D : PhysicsBody2D
	{
		public bool Freeze { get; set; }
	}

	public class CharacterBody2D : PhysicsBody2D
	{
		bool onFloor;
		public Vector2 Velocity { get; set; }
		public bool IsOnFloor() => onFloor;

		// Moves by one frame of velocity and stops on a flat ground at y = 0.
		public bool MoveAndSlide()
		{
			var position = Position + Velocity * (float)SceneTree.Delta;
			onFloor = position.Y >= 0;
			if (onFloor)
			{
				position.Y = 0;
				if (Velocity.Y > 0) Velocity = new(Velocity.X, 0);
			}
			Position = position;
			// Always false here, while Godot returns true after a collision.
			return false;
		}
	}

	public class Area2D : Node2D
	{
		readonly HashSet<PhysicsBody2D> inside = new();

		// The stand-in's own: a rectangle centred on the area's global position.
		public Vector2 Size { get; set; }
		public event Action<Node2D> BodyEntered, BodyExited;
		public bool OverlapsBody(Node body) => body is PhysicsBody2D b && inside.Contains(b);

		internal void Check(List<PhysicsBody2D> bodies)
		{
			foreach (var body in bodies.Union(inside).ToList())
			{
				var d = body.GlobalPosition - GlobalPosition;
				// Only the body's origin is tested, not its shapes, while Godot counts any overlap
				// of shapes.
				bool isIn = body.GetTree() == GetTree() && Math.Abs(d.X) <= Size.X / 2 && Math.Abs(d.Y) <= Size.Y / 2;
				if (isIn && inside.Add(body)) BodyEntered?.Invoke(body);
				else if (!isIn && inside.Remove(body)) BodyExited?.Invoke(body);
			}
		}
	}

	public class Timer : Node
	{
		bool running;
		public double WaitTime { get; set; } = 1;
		public bool OneShot { get; set; }
		public double TimeLeft { get; private set; }
		public event Action Timeout;

		/// <summary>
		/// Starts even outside a tree here, while Godot refuses with an error until the timer is in
		/// one.
		/// </summary>
		public void Start(double timeSec = -1)
		{
			if (timeSec > 0) WaitTime = timeSec;
			TimeLeft = WaitTime;
			running = true;
		}

		public void Stop()
		{
			running = false;
			TimeLeft = 0;
		}

		public bool IsStopped() => !running;

		internal override void Tick(double delta)
		{
			if (!running || (TimeLeft -= delta) > 0) return;
			if (OneShot) Stop();
			else TimeLeft += WaitTime;
			Timeout?.Invoke();
		}
	}

	public class AudioStreamPlayer : Node
	{
		public float VolumeDb { get; set; }
	}

	public class AudioStreamPlayer2D : Node2D
	{
		public float VolumeDb { get; set; }
		public float PitchScale { get; set; } = 1;
		public bool Playing { get; private set; }
		/// <summary>
		/// Playing stays true until Stop here, while in Godot it turns false when the stream ends.
		/// </summary>
		public void Play(float fromPosition = 0) => Playing = true;
		public void Stop() => Playing = false;
	}

	public class HttpRequest : Node
	{
		Task<(long, long, string[], byte[])> pending;
		public double Timeout { get; set; }
		public event Action<long, long, string[], byte[]> RequestCompleted;

		// A real GET; its reply is handed on in the frame after it arrives.
		public Error Request(string url)
		{
			if (pending != null) return Error.Busy;
			pending = Task.Run(async () =>
			{
				using var client = new System.Net.Http.HttpClient();
				if (Timeout > 0) client.Timeout = TimeSpan.FromSeconds(Timeout);
				try
				{
					using var reply = await client.GetAsync(url);
					var headers = reply.Headers.Select(h => h.Key + ": " + string.Join(", ", h.Value)).ToArray();
					return (0L, (long)reply.StatusCode, headers, await reply.Content.ReadAsByteArrayAsync());
				}
				catch (Exception)
				{
					// Every failure, a timeout included, gives result 2, Godot's cannot-connect
					// code, while Godot gives a timeout its own result.
					return (2L, 0L, new string[0], new byte[0]);
				}
			});
			return Error.Ok;
		}

		internal override void Tick(double delta)
		{
			if (pending?.IsCompleted != true) return;
			var (result, responseCode, headers, body) = pending.Result;
			pending = null;
			RequestCompleted?.Invoke(result, responseCode, headers, body);
		}
	}

	public class Json : GodotObject
	{
		public Variant Data { get; private set; }

		public Error Parse(string jsonText, bool keepText = false)
		{
			try
			{
				using var document = JsonDocument.Parse(jsonText);
				Data = From(document.RootElement);
				return Error.Ok;
			}
			catch (JsonException)
			{
				return Error.ParseError;
			}
		}

		static Variant From(JsonElement e) => new(e.ValueKind switch
		{
			JsonValueKind.Array => new Collections.Array(e.EnumerateArray().Select(From)),
			JsonValueKind.Object => new Collections.Dictionary(e.EnumerateObject().ToDictionary(p => (Variant)p.Name, p => From(p.Value))),
			JsonValueKind.Number => e.GetDouble(),
			JsonValueKind.String => e.GetString(),
			JsonValueKind.True => true,
			JsonValueKind.False => false,
			_ => null,
		});
	}

	public readonly record struct Variant(object Value)
	{
		public T As<T>() => (T)Convert.ChangeType(Value, typeof(T), CultureInfo.InvariantCulture);
		public Collections.Array AsGodotArray() => (Collections.Array)Value;
		public Collections.Dictionary AsGodotDictionary() => (Collections.Dictionary)Value;
		public static explicit operator float(Variant from) => from.As<float>();
		public static implicit operator Variant(string from) => new(from);
	}

	public struct Vector2
	{
		public float X, Y;
		public Vector2(float x, float y) { X = x; Y = y; }

		public static Vector2 operator +(Vector2 a, Vector2 b) => new(a.X + b.X, a.Y + b.Y);
		public static Vector2 operator -(Vector2 a, Vector2 b) => new(a.X - b.X, a.Y - b.Y);
		public static Vector2 operator *(Vector2 a, float scale) => new(a.X * scale, a.Y * scale);

		public readonly float Length() => MathF.Sqrt(X * X + Y * Y);
		public readonly Vector2 Lerp(Vector2 to, float weight) => this + (to - this) * weight;
		public readonly Vector2 Inverse() => new(1 / X, 1 / Y);
		public readonly Vector2 MoveToward(Vector2 to, float delta)
		{
			var length = (to - this).Length();
			return length <= delta ? to : this + (to - this) * (delta / length);
		}
		public override readonly string ToString() => FormattableString.Invariant($"({X}, {Y})");
	}

	public static class Mathf
	{
		public static float Lerp(float from, float to, float weight) => from + (to - from) * weight;
		public static float Min(float a, float b) => Math.Min(a, b);
		public static float MoveToward(float from, float to, float delta) =>
			Math.Abs(to - from) <= delta ? to : from + Math.Sign(to - from) * delta;

		// Positive curves only, the ones the scripts use.
		public static float Ease(float s, float curve)
		{
			s = Math.Clamp(s, 0, 1);
			return curve < 1 ? 1 - MathF.Pow(1 - s, 1 / curve) : MathF.Pow(s, curve);
		}
	}
}

namespace Godot.Collections
{
	public class Array : List<Variant>
	{
		public Array(IEnumerable<Variant> items) : base(items) {}
	}

	public class Dictionary : System.Collections.Generic.Dictionary<Variant, Variant>
	{
		public Dictionary(IDictionary<Variant, Variant> items) : base(items) {}
	}
}
