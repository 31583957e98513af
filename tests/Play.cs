using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Godot;
using Xunit;

// Input and the resource registry are static.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

static class Play
{
	public static int FreePort()
	{
		var listener = new TcpListener(IPAddress.Loopback, 0);
		listener.Start();
		var port = ((IPEndPoint)listener.LocalEndpoint).Port;
		listener.Stop();
		return port;
	}

	// A scene as the program starts it, with its HTTP node pointed at this machine.
	public static SceneTree Start(string path, string server = null)
	{
		Environment.SetEnvironmentVariable("BAGEL_SERVER", server ?? $"http://127.0.0.1:{FreePort()}");
		return Game.Start(path);
	}

	public static PlayerCharacterBody2D Player(this SceneTree tree) => tree.CurrentScene.GetNode<PlayerCharacterBody2D>("Player");

	public static void Press(string action, bool pressed = true) =>
		Input.ParseInputEvent(new InputEventAction { Action = action, Pressed = pressed });

	public static void Frames(this SceneTree tree, int count, bool live = false)
	{
		for (int i = 0; i < count; i++)
		{
			tree.Frame();
			if (live) Thread.Sleep(10);
		}
	}

	// Runs frames until done holds and returns how many ran; live frames leave HTTP replies time to arrive.
	public static int Until(this SceneTree tree, Func<bool> done, int max = 600, bool live = false)
	{
		for (int frames = 0; frames <= max; frames++)
		{
			if (done()) return frames;
			tree.Frames(1, live);
		}
		throw new TimeoutException($"not done after {max} frames");
	}
}
