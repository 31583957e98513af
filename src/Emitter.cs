/*
 * Declares a parameterless GameOver signal on a plain GodotObject that Context creates.
 */
using Godot;

public partial class Emitter : GodotObject
{
	[Signal]
	public delegate void GameOverEventHandler();
}
