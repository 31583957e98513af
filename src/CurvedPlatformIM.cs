/*
 * Shuttles the platform between its starting Position and the Target node: 150 units per second
 * when farther than 50, easing in closer, and swapping ends within 1 unit.
 */
using Godot;

public partial class CurvedPlatformIM : StaticBody2D
{
	private Vector2 dest;
	private Vector2 source;
	
	public override void _Ready()
	{
		dest = GetParent<Node2D>().ToLocal(GetNode<Node2D>("Target").GlobalPosition);

		source = Position;

		GD.Print(source);
		GD.Print(dest);

	}
	

	public override void _Process(double dd)
	{	
		var delta = (float)dd;
		
		if ((Position - dest).Length() < 50)
		{
			Position = Position.Lerp(dest, delta * 5f);
		}
		else
		{
			Position = Position.MoveToward(dest, delta * 150f);
		}

		if ((Position - dest).Length() < 1)
		{
			var temp = dest;
			dest = source;
			source = temp;
		}
	}
}
