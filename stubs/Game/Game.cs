// Stand-in for the Godot host: registers the scenes and resources that the scripts load by path,
// built in code in place of the .tscn files, loads the main scene and runs frames on typed commands.
using System;
using System.Linq;
using Godot;

public static class Game
{
	public const string MainScene = "res://src/ui/mainmenu/MainMenu.tscn", IngameScene = "res://src/ingame/Ingame.tscn";

	public static void Main()
	{
		var tree = Start(MainScene);
		for (string line; (line = Console.ReadLine()) != null;)
		{
			switch (line.Split(' ', StringSplitOptions.RemoveEmptyEntries))
			{
				case ["press" or "release", var action]:
					Input.ParseInputEvent(new InputEventAction { Action = action, Pressed = line.StartsWith("press") });
					break;
				case ["click", var path] when tree.CurrentScene.GetNode(path) is Button button:
					button.EmitSignalPressed();
					break;
				case ["wait", var count] when int.TryParse(count, out var frames):
					for (int i = 0; i < frames; i++)
					{
						tree.Frame();
						System.Threading.Thread.Sleep(16);
					}
					break;
				case ["show"]:
					Show(tree.CurrentScene, 0);
					break;
				default:
					Console.WriteLine($"unknown command: {line}");
					break;
			}
		}
	}

	static void Show(Node node, int depth)
	{
		var line = new string(' ', 2 * depth) + node.Name + " " + node.GetType().Name;
		if (node is Node2D node2D) line += " " + node2D.Position;
		if (node is CanvasItem { Visible: false } or CanvasLayer { Visible: false }) line += " hidden";
		if (node is RichTextLabel label) line += $" \"{label.Text}\"";
		if (node is Sprite2D { Texture: not null } sprite) line += " " + sprite.Texture.ResourcePath;
		Console.WriteLine(line);
		foreach (var child in node.GetChildren()) Show(child, depth + 1);
	}

	// A new scene tree with the scene at that path as its current scene.
	public static SceneTree Start(string path)
	{
		GD.Resources[MainScene] = new PackedScene(BuildMainMenu);
		GD.Resources[IngameScene] = new PackedScene(BuildIngame);
		GD.Resources["res://src/heart.tscn"] = new PackedScene(() => new Sprite2D { Name = "Heart", Texture = Texture("res://assets/heart.png") });
		GD.Resources["res://assets/heart2.png"] = Texture("res://assets/heart2.png");
		GD.Resources["res://src/B1.tscn"] = new PackedScene(() => Add<Area2D>(new B1 { Name = "B1", Freeze = true }, "A", 0, 0, 12, 40).GetParent());
		GD.Resources["res://src/B2.tscn"] = new PackedScene(() => new Node2D { Name = "B2" });
		var tree = new SceneTree();
		tree.CurrentScene = GD.Load<PackedScene>(path).Instantiate<Node>();
		tree.Root.AddChild(tree.CurrentScene);
		return tree;
	}

	static Texture2D Texture(string path) => new() { ResourcePath = path };

	static T Add<T>(Node parent, string name, float x = 0, float y = 0, float width = 0, float height = 0) where T : Node, new()
	{
		var node = new T { Name = name };
		if (node is Node2D node2D) node2D.Position = new(x, y);
		if (node is Area2D area) area.Size = new(width, height);
		parent.AddChild(node);
		return node;
	}

	static void OneShot(Node parent, string name, double waitTime)
	{
		var timer = Add<Timer>(parent, name);
		timer.WaitTime = waitTime;
		timer.OneShot = true;
	}

	static Node BuildMainMenu()
	{
		var menu = new MainMenu { Name = "MainMenu", ProcessMode = Node.ProcessModeEnum.Always };
		Add<Control>(menu, "PauseMenu").Hide();
		Add<Button>(menu, "StartButton").Pressed += () => menu.Call("StartGame");
		Add<Button>(menu, "PauseButton").Pressed += () => menu.Call("ShowPauseMenu");
		return menu;
	}

	// Walking right from the start: the mailbox, the key, the no-signal zone, the unsafe strip with
	// the death zone in it, and the end area.
	static Node BuildIngame()
	{
		var ingame = new Ingame { Name = "Ingame" };
		var player = Add<PlayerCharacterBody2D>(ingame, "Player");
		Add<Sprite2D>(player, "Main");
		Add<CollisionShape2D>(player, "CollisionForward");
		OneShot(player, "FallStretchTimer", 0.3);
		OneShot(player, "GraceTimer", 0.15);
		OneShot(player, "CoyoteTimerFall", 0.1);
		OneShot(player, "CoyoteTimerJump", 0.15);
		Add<Sprite2D>(player, "LegL", -4, 25);
		Add<Sprite2D>(player, "LegR", 4, 25);
		Add<Sprite2D>(player, "Eyes", 4, -4).Scale = new(1, 0.2f);
		foreach (var sound in new[] { "Step", "Drop", "Hop", "Aaa" }) Add<AudioStreamPlayer2D>(player, sound);

		Add<Area2D>(ingame, "Unsafe", 975, 0, 250, 100);
		var death = Add<Death>(ingame, "Death", 1000, 0, 40, 20);
		death.BodyEntered += body => death.Call("OnBodyEntered", body);
		Add<Area2D>(ingame, "EndArea", 1300, 0, 100, 100);
		Add<Area2D>(ingame, "Nosignal", 600, 0, 200, 200);
		Add<Key>(ingame, "Key", 350, 0, 40, 40);
		Add<CanvasLayer>(ingame, "Mailbox");
		Add<MailboxArea>(ingame, "MailboxArea", 150, 0, 100, 400);

		var ui = Add<CanvasLayer>(ingame, "UI");
		Add<Node2D>(ui, "H");
		Add<RichTextLabel>(ui, "TheCode");

		var menus = Add<CanvasLayer>(ingame, "PauseMenu");
		Add<Control>(menus, "PauseMenu").Hide();
		var endcard = Add<Control>(menus, "EndcardGG");
		endcard.Hide();
		Add<RichTextLabel>(endcard, "RichTextLabel").Text = "You owe $ for your bagels. Time: ^ min # s";
		Add<Control>(menus, "EndcardGG2").Hide();
		Add<Control>(menus, "EndcardGG3");

		Add<AudioStreamPlayer>(ingame, "M2").VolumeDb = -20;
		Add<Lagrange>(ingame, "Lagrange", -1000, -1000);
		var http = Add<HTTP>(ingame, "HTTP");
		if (Environment.GetEnvironmentVariable("BAGEL_SERVER") is string server) http.Server = server;

		Add<Node2D>(Add<CurvedPlatformIM>(ingame, "CurvedPlatformIM", 0, -400), "Target", 300, 0);

		var polygon = new CurvedPolygon2D { Name = "CurvedPolygon2D", Position = new(0, 300), Curve = new() };
		polygon.Curve.AddPoint(new(0, 0), null, new(100, -100));
		polygon.Curve.AddPoint(new(300, 0), new(-100, -100), new(0, 100));
		polygon.Curve.AddPoint(new(0, 0), new(100, 100));
		polygon.Set("_collisionPolygon", new NodePath("CollisionPolygon2D"));
		polygon.Set("TextureRotation", 0.5f);
		Add<CollisionPolygon2D>(polygon, "CollisionPolygon2D");
		ingame.AddChild(polygon);
		return ingame;
	}
}
