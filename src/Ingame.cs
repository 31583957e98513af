/*
 * Pauses the scene tree and shows the pause menu when the pause action is released, and hides the
 * EndcardGG3 overlay two seconds after the scene becomes ready.
 */
using Godot;

public partial class Ingame : Node2D
{
	private Control _pauseMenu;
	private Timer _endcardTimer = new Timer();
	public override void _Ready()
	{
		_pauseMenu = GetNode<Control>("PauseMenu/PauseMenu");
		AddChild(_endcardTimer);
		_endcardTimer.WaitTime = 2;
		_endcardTimer.OneShot = true;
		GD.Print(GetNode("PauseMenu").GetNode<Control>("EndcardGG3"));
		// Runs once, because the timer is one-shot.
		_endcardTimer.Timeout += () => {
			GetNode("PauseMenu").GetNode<Control>("EndcardGG3").Hide();
		};
		_endcardTimer.Start();
	}
	public override void _Input(InputEvent ev)
	{
		if (ev.IsActionReleased("pause"))
		{
			_pauseMenu.Show();
			GetTree().Paused = true;
		}
	}
	public override void _Process(double delta)
	{
	}
}
