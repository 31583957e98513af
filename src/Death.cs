/*
 * Resets a PlayerCharacterBody2D entering the area through OnBodyEntered; other bodies are
 * ignored.
 */
using Godot;

public partial class Death : Area2D
{
	public override void _Ready()
	{
		
	}

	public override void _Process(double delta)
	{

	}

	private void OnBodyEntered(Node2D body)
	{
		if (body is PlayerCharacterBody2D player)
		{
			player.Reset();
		}
	}
}
