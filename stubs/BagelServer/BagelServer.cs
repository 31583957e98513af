// Stand-in for the game's bagel server: codes, a queue of ordered bagels per code, and takes that
// deliver them at the position the game sends. Listens on 127.0.0.1 at the port given.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

public sealed class BagelServer : IDisposable
{
	readonly HttpListener listener = new();
	readonly Dictionary<string, List<int>> orders = new();
	readonly Random random = new();

	public BagelServer(int port)
	{
		listener.Prefixes.Add($"http://127.0.0.1:{port}/");
		listener.Start();
		Task.Run(Serve);
	}

	public static void Main(string[] args)
	{
		using var server = new BagelServer(int.Parse(args[0]));
		Console.WriteLine($"Bagel server on http://127.0.0.1:{args[0]}");
		System.Threading.Thread.Sleep(System.Threading.Timeout.Infinite);
	}

	public void Dispose() => listener.Close();

	async Task Serve()
	{
		while (listener.IsListening)
		{
			HttpListenerContext context;
			try { context = await listener.GetContextAsync(); }
			catch (Exception) { return; }
			var (status, body) = Answer(context.Request.Url.AbsolutePath.Split('/', StringSplitOptions.RemoveEmptyEntries));
			var bytes = Encoding.UTF8.GetBytes(body);
			context.Response.StatusCode = status;
			context.Response.OutputStream.Write(bytes);
			context.Response.Close();
		}
	}

	(int, string) Answer(string[] path)
	{
		lock (orders)
		{
			switch (path)
			{
				case ["bagel", "create"]:
					string created;
					do created = new string(Enumerable.Range(0, 4).Select(_ => (char)('A' + random.Next(26))).ToArray());
					while (orders.ContainsKey(created));
					orders[created] = new();
					return (200, created);
				case ["bagel", "take", var code, var x, var y] when orders.TryGetValue(code, out var bagels)
					&& double.TryParse(x, CultureInfo.InvariantCulture, out var atX) && double.TryParse(y, CultureInfo.InvariantCulture, out var atY):
					// At -1/-1 the player has no signal: nothing is taken, and the orders wait.
					if (atX == -1 && atY == -1) return (200, "[]");
					var taken = JsonSerializer.Serialize(bagels.Select(type => new { type, x = atX, y = atY }));
					bagels.Clear();
					return (200, taken);
				case ["bagel", "order", var ordered, "0" or "1"] when orders.TryGetValue(ordered, out var bagels):
					bagels.Add(int.Parse(path[3]));
					return (200, "");
				default:
					return (404, "");
			}
		}
	}
}
