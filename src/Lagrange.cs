using Godot;
using System.Collections.Generic;

public partial class Lagrange : Node2D
{
    private PlayerCharacterBody2D _player;
    private Queue<Target> q;

    /// <summary>
    /// One queued delivery: t picks the cargo scene and price (0 or 1), p is the drop spot in
    /// parent space.
    /// </summary>
    private struct Target
    {
        public int t;
        public Vector2 p;
        public Target(int tt, float xx, float yy)
        {
            t = tt;
            p = new Vector2(xx, yy);
        }
    }
    private Node2D cargo;

    public override void _Ready()
    {
        _player = GetParent().GetNode<PlayerCharacterBody2D>("Player");
        q = new Queue<Target>();
    }

    public override void _Process(double dd)
    {
        float delta = (float)dd;
        if (q.TryPeek(out Target target))
        {
            // A cargo is built once per queue head and reused every frame until that target is
            // dequeued.
            if(cargo == null)
            {
                if(target.t == 0)
                {
                    cargo = GD.Load<PackedScene>("res://src/B1.tscn").Instantiate<Node2D>();
                } else
                {
                    cargo = GD.Load<PackedScene>("res://src/B2.tscn").Instantiate<Node2D>();
                }
                
                AddChild(cargo);
                cargo.Position = new Vector2(-6, -8);
            }
            // Lerp by delta each frame closes the gap exponentially, so the craft slows near the
            // spot and relies on the 10-unit threshold to finish.
            Position = Position.Lerp(target.p, delta * 1);

            // If the cargo was freed elsewhere, the target is dropped instead of flying on with
            // nothing to deliver.
            if ((Position - target.p).Length() < 10 || !IsInstanceValid(cargo))
            {
                q.Dequeue();
                if(IsInstanceValid(cargo))
                {
                    if(target.t == 0)
                    {
                        ((RigidBody2D)cargo).Freeze = false;
                    }
                    // Copying the global position into Position keeps the cargo in place after
                    // reparenting, provided the parent sits at the origin.
                    cargo.Position = cargo.GlobalPosition;
                    RemoveChild(cargo);
                    GetParent().AddChild(cargo);
                }
                cargo = null;
            }
        }
        else
        {
            // With nothing queued, the craft drifts off toward (-1000, -1000) at 400 units per
            // second.
            Position = Position.MoveToward(new Vector2(-1000, -1000), delta * 400);
        }
    }

    /// <summary>
    /// Each call queues a delivery and charges the player at once, before anything arrives.
    /// </summary>
    public void Bagel(int type, float x, float y)
    {
        q.Enqueue(new Target(type,x,y));
        GD.Print(type);
        if (type == 0)
            _player.Debt += 4.99f;
        if (type == 1)
            _player.Debt += 14.99f;
    }
}
