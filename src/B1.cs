using Godot;

public partial class B1 : RigidBody2D
{
	// Called when the node enters the scene tree for the first time.
	public override void _Ready() 
	{
		GetNode<Area2D>("A").BodyEntered += (body) =>
		{
			if (body is PlayerCharacterBody2D player)
			{
				// Raises both values by one, then frees the pickup so it applies once.
				player._lives += 1;
				player._maxLives += 1;

				player.Hearts();
				
				QueueFree();
			}
		};
	}

	// Called every frame. 'delta' is the elapsed time since the previous frame.
	public override void _Process(double delta) {}
}
