/*
 * Carries queued deliveries. Bagel queues a drop spot and adds its price to the player's Debt.
 * Each frame, _Process spawns the cargo for the front entry as a child, eases toward that entry's
 * spot, then hands the cargo to the parent and dequeues the entry. The cargo field keeps the
 * current cargo between frames. With nothing queued, the node drifts toward (-1000, -1000).
 */
using Godot;
using System.Collections.Generic;

public partial class Lagrange : Node2D
{
    private PlayerCharacterBody2D _player;
    private Queue<Target> _targets;

    /// <summary>
    /// One queued delivery: Type picks the cargo scene and price (0 or 1), Spot is the drop spot in
    /// parent space.
    /// </summary>
    private struct Target
    {
        public int Type;
        public Vector2 Spot;
        public Target(int type, float x, float y)
        {
            Type = type;
            Spot = new Vector2(x, y);
        }
    }
    private Node2D cargo;

    public override void _Ready()
    {
        // Expects a sibling node named Player.
        _player = GetParent().GetNode<PlayerCharacterBody2D>("Player");
        _targets = new Queue<Target>();
    }

    public override void _Process(double dd)
    {
        float delta = (float)dd;
        if (_targets.TryPeek(out Target target))
        {
            // Cargo is built once per entry and stays set across frames until that entry ends.
            if(cargo == null)
            {
                if(target.Type == 0)
                {
                    cargo = GD.Load<PackedScene>("res://src/B1.tscn").Instantiate<Node2D>();
                } else
                {
                    cargo = GD.Load<PackedScene>("res://src/B2.tscn").Instantiate<Node2D>();
                }
                
                AddChild(cargo);
                cargo.Position = new Vector2(-6, -8);
            }
            // Lerp with delta as its weight covers a fraction of the remaining gap each frame,
            // about 1.6% at delta 0.016, so the approach slows near the spot.
            Position = Position.Lerp(target.Spot, delta);

            // The entry also ends if the cargo was freed elsewhere before arrival.
            if ((Position - target.Spot).Length() < 10 || !IsInstanceValid(cargo))
            {
                _targets.Dequeue();
                if(IsInstanceValid(cargo))
                {
                    // Type 0 cargo must be rooted at a RigidBody2D; unfreezing lets physics move
                    // it once released.
                    if(target.Type == 0)
                    {
                        ((RigidBody2D)cargo).Freeze = false;
                    }
                    // Set before reparenting, because after the move Position is read in the
                    // parent's space.
                    cargo.Position = cargo.GlobalPosition;
                    RemoveChild(cargo);
                    GetParent().AddChild(cargo);
                }
                cargo = null;
            }
        }
        else
        {
            // At 400 units per second.
            Position = Position.MoveToward(new Vector2(-1000, -1000), delta * 400);
        }
    }

    public void Bagel(int type, float x, float y)
    {
        _targets.Enqueue(new Target(type,x,y));
        GD.Print(type);
        // Types other than 0 and 1 are queued but add nothing to Debt.
        if (type == 0)
            _player.Debt += 4.99f;
        if (type == 1)
            _player.Debt += 14.99f;
    }
}
