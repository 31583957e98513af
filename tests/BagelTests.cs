/*
 * Runs the ingame scene against a local BagelServer on a free port. The first test checks that the
 * code shown comes from a registration retried after a failed one, and that the music fades inside
 * the no-signal zone. The second checks that orders are charged and delivered beside the player,
 * that they wait while the player has no signal, and that losing the server brings back No
 * connection. Frame counts read as time at 60 frames per second.
 */
using System.Globalization;
using System.Linq;
using System.Net.Http;
using Godot;
using Xunit;

public class BagelTests
{
	/// <summary>
	/// BagelServer answers 404 to an unknown code or a type other than 0 or 1; GetStringAsync then
	/// throws, and Wait fails the test.
	/// </summary>
	static void Order(int port, string code, int type) =>
		new HttpClient().GetStringAsync($"http://127.0.0.1:{port}/bagel/order/{code}/{type}").Wait();

	static void Walk(SceneTree tree, string action, System.Func<float, bool> until)
	{
		Play.Press(action);
		tree.Until(() => until(tree.Player().Position.X), live: true);
		Play.Press(action, false);
	}

	[Fact]
	public void SessionRegistersAgainAndTheMusicFadesWithoutSignal()
	{
		int port = Play.FreePort();
		var tree = Play.Start(Game.IngameScene, $"http://127.0.0.1:{port}");
		var code = tree.CurrentScene.GetNode<RichTextLabel>("UI/TheCode");
		tree.Until(() => code.Text == "No connection", 60, live: true);
		// The server only starts once the first attempt has failed, so the code must come from a
		// retry, 295 to 360 frames in, about 4.9 to 6 s.
		using var server = new BagelServer(port);
		Assert.InRange(tree.Until(() => code.Text.Length == 4, 400, live: true), 295, 360);
		Assert.Equal(code.Text, tree.CurrentScene.GetNode<HTTP>("HTTP").Code);

		var music = tree.CurrentScene.GetNode<AudioStreamPlayer>("M2");
		// The no-signal area is 200 wide and centred at 600, so it covers x 500 to 700: past 550
		// the player is inside, below 450 outside.
		Walk(tree, "mv_r", x => x > 550);
		tree.Frames(60);
		Assert.InRange(music.VolumeDb, -60, -30);
		var faded = music.VolumeDb;
		Walk(tree, "mv_l", x => x < 450);
		tree.Frames(30);
		Assert.InRange(music.VolumeDb, faded + 5, -20);
	}

	[Fact]
	public void OrderedBagelsAreChargedDeliveredAndHeldWithoutSignal()
	{
		// The position polled must read the same under a culture that writes decimal commas.
		CultureInfo.CurrentCulture = new CultureInfo("de-DE");
		int port = Play.FreePort();
		var server = new BagelServer(port);
		var tree = Play.Start(Game.IngameScene, $"http://127.0.0.1:{port}");
		var scene = tree.CurrentScene;
		var player = tree.Player();
		var http = scene.GetNode<HTTP>("HTTP");
		tree.Until(() => http.Code.Length == 4, live: true);
		Walk(tree, "mv_r", x => x > 10);

		Order(port, http.Code, 0);
		tree.Until(() => player.Debt > 0, 120, live: true);
		Assert.Equal(4.99f, player.Debt);
		B1 crate = null;
		tree.Until(() => (crate = scene.FindChild("B1", false, false) as B1) != null, live: true);
		Assert.False(crate.Freeze);
		Assert.True((crate.GlobalPosition - player.GlobalPosition).Length() < 20);
		Walk(tree, "mv_l", _ => !GodotObject.IsInstanceValid(crate));
		var hearts = scene.GetNode("UI/H").GetChildren().Cast<Sprite2D>();
		Assert.Equal(5, hearts.Count(h => h.Texture.ResourcePath != "res://assets/heart2.png"));
		Assert.Equal(6, hearts.Count());

		Walk(tree, "mv_r", x => x > 550);
		Order(port, http.Code, 1);
		// In the no-signal zone the order waits on the server, so the debt stays at 4.99.
		tree.Frames(60, live: true);
		Assert.Equal(4.99f, player.Debt);
		Walk(tree, "mv_l", x => x < 450);
		tree.Until(() => player.Debt > 5, 60, live: true);
		// Type 0 costs 4.99 and type 1 adds 14.99, for 19.98.
		Assert.Equal(4.99 + 14.99, player.Debt, 3);
		tree.Until(() => scene.FindChild("B2", false, false) != null, live: true);

		server.Dispose();
		var code = scene.GetNode<RichTextLabel>("UI/TheCode");
		Assert.InRange(tree.Until(() => code.Text == "No connection", 600, live: true), 400, 500);
	}
}
