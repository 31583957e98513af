/*
 * Pickup area that deletes itself once a PlayerCharacterBody2D body enters it.
 */
using Godot;

public partial class Key : Area2D
{
    public override void _Ready()
    {
        BodyEntered += (Node2D body) =>
        {
            if (body is PlayerCharacterBody2D)
            {
                QueueFree();
            }
        };
    }

    public override void _Process(double delta)
    {
    }
}
