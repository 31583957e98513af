/*
 * Keeps one lazily created Emitter for the whole program, so Connect works before Restart; Restart
 * replaces the game data but keeps the existing emitter.
 */
using Godot;

public static class Context
{
	private struct IngameData
	{
		
	}

	static IngameData s_data = new IngameData();
	static Emitter s_emitter = null;

	public static void Restart()
	{
		s_data = new IngameData();
		EnsureEmitter();
	}

	public static Error Connect(StringName signal, Callable callable, uint flags = 0)
	{
		EnsureEmitter();
		
		return s_emitter.Connect(signal, callable, flags);
	}

	private static void EnsureEmitter()
	{
		if (s_emitter == null)
		{
			s_emitter = new Emitter();
		}
	}
}
