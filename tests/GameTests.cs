/*
 * Drives the main menu and ingame scenes through queued input and single frames, checking menus
 * and pausing, running and jumping, lives and hearts, the end card, and the level's key, mailbox,
 * platform and curved polygon. Input queued before a Frame is read at that frame's start, and a
 * scene change asked for during a frame happens at its end, so one Frame after a press already
 * shows the new scene. Each new SceneTree clears the held actions and the queued events.
 */
using System;
using System.IO;
using System.Linq;
using Godot;
using Xunit;

public class GameTests
{
	const string EmptyHeart = "res://assets/heart2.png";

	[Fact]
	public void GameOverSignalConnectsOnceAndSurvivesRestart()
	{
		// One Callable is reused so that the third Connect repeats the first pair, and it must
		// fail if that connection lived through Restart.
		var callable = Callable.From(() => {});
		Assert.Equal(Error.Ok, Context.Connect("GameOver", callable));
		Assert.NotEqual(Error.Ok, Context.Connect("NoSuchSignal", Callable.From(() => {})));
		Context.Restart();
		Assert.NotEqual(Error.Ok, Context.Connect("GameOver", callable));
	}

	[Fact]
	public void MainMenuStartsTheGameUnlessPaused()
	{
		var tree = Play.Start(Game.MainScene);
		Play.Press("ok");
		tree.Frame();
		Assert.IsType<Ingame>(tree.CurrentScene);

		tree = Play.Start(Game.MainScene);
		tree.CurrentScene.GetNode<Button>("StartButton").EmitSignalPressed();
		tree.Frame();
		Assert.IsType<Ingame>(tree.CurrentScene);

		tree = Play.Start(Game.MainScene);
		tree.CurrentScene.GetNode<Button>("PauseButton").EmitSignalPressed();
		Assert.True(tree.CurrentScene.GetNode<Control>("PauseMenu").Visible && tree.Paused);
		Play.Press("ok");
		tree.Frame();
		Assert.IsType<MainMenu>(tree.CurrentScene);
	}

	[Fact]
	public void IngameHidesTheFirstCardAndPauses()
	{
		var tree = Play.Start(Game.IngameScene);
		var card = tree.CurrentScene.GetNode<Control>("PauseMenu/EndcardGG3");
		// Visible after 115 frames and hidden by 125, so the card goes between about 1.92 and 2.08
		// s.
		tree.Frames(115);
		Assert.True(card.Visible);
		tree.Frames(10);
		Assert.False(card.Visible);

		Play.Press("mv_r");
		// Press and release are read in the same frame: both events reach _Input in order, and the
		// action counts as just pressed though it is not held afterwards.
		Play.Press("pause");
		Play.Press("pause", false);
		tree.Frame();
		Assert.True(tree.CurrentScene.GetNode<Control>("PauseMenu/PauseMenu").Visible && tree.Paused);
		var x = tree.Player().Position.X;
		// mv_r is still held, so an unchanged x shows that the player is not processed while
		// paused.
		tree.Frames(10);
		Assert.Equal(x, tree.Player().Position.X);
	}

	[Fact]
	public void PlayerRunsAndJumpsThreeTimesKeepingAnEarlyPress()
	{
		var tree = Play.Start(Game.IngameScene);
		var player = tree.Player();
		var drop = player.GetNode<AudioStreamPlayer2D>("Drop");
		Assert.False(drop.Playing);
		tree.Frames(5);
		Assert.True(drop.Playing);

		Play.Press("mv_r");
		tree.Frames(30);
		Assert.Equal(320, player.Velocity.X);
		Assert.False(player.GetNode<Sprite2D>("Main").FlipH || player.GetNode<Sprite2D>("Eyes").FlipH);
		Assert.True(player.GetNode<AudioStreamPlayer2D>("Step").Playing);
		var x = player.Position.X;
		tree.Frames(60);
		// At 320 px/s, 60 frames of 1/60 s move 320 px, give or take one.
		Assert.InRange(player.Position.X, x + 319, x + 321);
		Play.Press("mv_r", false);
		Play.Press("mv_l");
		tree.Frame();
		Play.Press("mv_l", false);
		Assert.Equal(-320, player.Velocity.X);
		Assert.True(player.GetNode<Sprite2D>("Main").FlipH && player.GetNode<Sprite2D>("Eyes").FlipH);

		for (int jump = 0; jump < 3; jump++)
		{
			Play.Press("mv_u");
			tree.Frame();
			Assert.Equal(-300, player.Velocity.Y);
			Play.Press("mv_u", false);
			tree.Frames(5);
		}
		Assert.True(player.GetNode<AudioStreamPlayer2D>("Hop").Playing);
		// Ground is at y 0, so this stops during the fall within 20 px of landing; the early press
		// must not jump at once, but must within 5 frames.
		tree.Until(() => player.Velocity.Y > 0 && player.Position.Y > -20);
		Play.Press("mv_u");
		tree.Frame();
		Play.Press("mv_u", false);
		Assert.NotEqual(-300, player.Velocity.Y);
		tree.Until(() => player.Velocity.Y == -300, 5);
	}

	[Fact]
	public void HeartsShowTheLivesOfTheMaxLives()
	{
		var tree = Play.Start(Game.IngameScene);
		var hearts = tree.CurrentScene.GetNode("UI/H").GetChildren().Cast<Sprite2D>();
		// Hearts sit 55 px apart from x 30, with four full of five.
		Assert.Equal([30f, 85, 140, 195, 250], hearts.Select(h => h.Position.X));
		Assert.Equal([false, false, false, false, true], hearts.Select(h => h.Texture.ResourcePath == EmptyHeart));
	}

	[Fact]
	public void DeathCostsAHeartUntilTheGameIsOver()
	{
		var tree = Play.Start(Game.IngameScene);
		var player = tree.Player();
		Play.Press("mv_r");
		tree.Until(() => player._lives == 3);
		Assert.InRange(player.Position.X, 840, 850);
		// Index 3 is the fourth heart, emptied as lives fall from 4 to 3.
		Assert.Equal(EmptyHeart, ((Sprite2D)tree.CurrentScene.GetNode("UI/H").GetChildren()[3]).Texture.ResourcePath);
		tree.Until(() => player._lives == 0);
		Assert.True(tree.CurrentScene.GetNode<Control>("PauseMenu/EndcardGG2").Visible);
		Play.Press("ok");
		tree.Frame();
		// The game over card acts on the release of ok, not on the press.
		Assert.IsType<Ingame>(tree.CurrentScene);
		Play.Press("ok", false);
		tree.Frame();
		Assert.IsType<MainMenu>(tree.CurrentScene);
	}

	[Fact]
	public void EndCardShowsTheDebtAndTheTime()
	{
		var tree = Play.Start(Game.IngameScene);
		var card = tree.CurrentScene.GetNode<Control>("PauseMenu/EndcardGG");
		Play.Press("mv_r");
		// The death zone spans x 980 to 1020; a jump from past 940 must clear it, as lives stay 4.
		// The time is the frame count over 60, rounded, so 1320 frames read as 22 s.
		var frames = tree.Until(() => tree.Player().Position.X > 940);
		Play.Press("mv_u");
		tree.Frame();
		Play.Press("mv_u", false);
		frames += tree.Until(() => card.Visible);
		Assert.Equal(4, tree.Player()._lives);
		Assert.Equal($"You owe 0.00 for your bagels. Time: 0 min {Math.Round(frames / 60.0)} s", card.GetNode<RichTextLabel>("RichTextLabel").Text);
		Play.Press("ok", false);
		tree.Frame();
		Assert.IsType<MainMenu>(tree.CurrentScene);
	}

	[Fact]
	public void KeyIsTakenByThePlayerOnly()
	{
		var tree = Play.Start(Game.IngameScene);
		var key = tree.CurrentScene.GetNode<Key>("Key");
		var crate = GD.Load<PackedScene>("res://src/B1.tscn").Instantiate<B1>();
		crate.Position = key.Position;
		tree.CurrentScene.AddChild(crate);
		// The crate's origin sits on the key for two frames and the key stays, so only the player
		// takes it.
		tree.Frames(2);
		Assert.True(GodotObject.IsInstanceValid(key));
		Play.Press("mv_r");
		// The key spans x 330 to 370; at full speed from x 0 the player reaches 330 in about 62
		// frames, inside the 80 allowed.
		tree.Until(() => !GodotObject.IsInstanceValid(key), 80);
	}

	[Fact]
	public void MailboxShowsOnEntryAndHidesOnMoveOrLeaving()
	{
		var tree = Play.Start(Game.IngameScene);
		var mailbox = tree.CurrentScene.GetNode<CanvasLayer>("Mailbox");
		Play.Press("mv_r");
		tree.Until(() => mailbox.Visible);
		Play.Press("mv_u");
		tree.Frame();
		Assert.False(mailbox.Visible);
		tree.Until(() => tree.Player().Position.X > 220);
		Play.Press("mv_r", false);
		Play.Press("mv_l");
		tree.Until(() => mailbox.Visible);
		tree.Until(() => !mailbox.Visible);
		// The mailbox area spans x 100 to 200; one frame at 320 px/s is about 5.3 px, so it hides
		// with the player between 94 and 100.
		Assert.InRange(tree.Player().Position.X, 94, 100);
	}

	[Fact]
	public void PlatformMovesToItsTargetAndBack()
	{
		var tree = Play.Start(Game.IngameScene);
		var platform = tree.CurrentScene.GetNode<CurvedPlatformIM>("CurvedPlatformIM");
		// The Target child sits 300 to the right of the platform's start at x 0, y -400.
		tree.Until(() => platform.Position.X > 299);
		tree.Until(() => platform.Position.X < 1);
		Assert.Equal(-400, platform.Position.Y);
	}

	[Fact]
	public void CurvedPolygonFillsBothPolygonsAndReportsBadReferences()
	{
		var tree = Play.Start(Game.IngameScene);
		tree.Frame();
		var shape = tree.CurrentScene.GetNode<CurvedPolygon2D>("CurvedPolygon2D");
		var outline = shape.Curve.Tessellate(shape.MaxStages, shape.ToleranceDegrees);
		// Three points make two segments, and an unsplit curve yields three points, so more than
		// three means at least one split.
		Assert.True(outline.Length > 3);
		Assert.Equal(outline, shape.Polygon.Polygon);
		Assert.Equal(outline, shape.GetNode<CollisionPolygon2D>("CollisionPolygon2D").Polygon);
		Assert.Equal(0.5f, shape.Polygon.TextureRotation);

		var errors = new StringWriter();
		var stderr = Console.Error;
		Console.SetError(errors);
		// One path must reach a node of the wrong type and the other no node, to match the two
		// errors asserted; QueueRedraw makes the next Frame call _Draw.
		foreach (var path in new[] { "Polygon", "Nothing" })
		{
			shape.Set("_collisionPolygon", new NodePath(path));
			shape.QueueRedraw();
			tree.Frame();
		}
		Console.SetError(stderr);
		Assert.Contains("Collision Polygon attribute has to be a CollisionPolygon2D.", errors.ToString());
		Assert.Contains("Invalid reference to the Collision Polygon.", errors.ToString());
	}
}
