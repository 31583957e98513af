using Godot;

public partial class Ingame : Node2D
{
	private Control _cv;
	private Timer ttt = new Timer();
	public override void _Ready()
	{
		_cv = GetNode<Control>("PauseMenu/PauseMenu");
		AddChild(ttt);
		ttt.WaitTime = 2;
		ttt.OneShot = true;
		GD.Print(GetNode("PauseMenu").GetNode<Godot.Control>("EndcardGG3"));
		// The endcard stays visible for two seconds after the scene loads and is then hidden.
		ttt.Timeout += () => {
			GetNode("PauseMenu").GetNode<Godot.Control>("EndcardGG3").Hide();
		};
		ttt.Start();
	}
	public override void _Input(InputEvent ev)
	{
		if (ev.IsActionReleased("pause"))
		{
			_cv.Show();
			// Pausing the tree stops paused-mode nodes, so the menu itself must keep processing to
			// unpause.
			GetTree().Paused = true;
		}
	}
	public override void _Process(double delta)
	{
	}
}
