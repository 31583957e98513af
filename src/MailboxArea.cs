/*
 * Shows the sibling Mailbox canvas layer when a PlayerCharacterBody2D enters this area, and hides
 * it when any body exits. Pressing right, left or up also hides it.
 */
using Godot;

public partial class MailboxArea : Area2D
{
    private CanvasLayer _canvas;
    private bool _entered;
	public override void _Ready()
	{
        _canvas = 
            GetParent().GetNode<CanvasLayer>("Mailbox");
        _canvas.Hide();
        BodyEntered += (body) => {
            if (body is PlayerCharacterBody2D)
            {
                // _entered stays true after a move key hides the canvas, so the canvas reappears
                // only after the body exits and enters again.
                if(!_entered)
                {
                    _canvas.Show();
                    _entered = true;
                }
            }
        };
        BodyExited += (body) => {
            _canvas.Hide();
            _entered = false;
        };
	}
    public override void _Input(InputEvent ev)
    {
        if (
            ev.IsActionPressed("mv_r") ||
            ev.IsActionPressed("mv_l") ||
            ev.IsActionPressed("mv_u")
        )
        {
            _canvas.Hide();
        }
    }
    public override void _Process(double delta)
    {
    }
}
