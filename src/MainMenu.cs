/*
 * Menu layer: the ok action loads the in-game scene unless the tree is paused, and ShowPauseMenu
 * pauses the tree.
 */
using Godot;

public partial class MainMenu : CanvasLayer
{
    public override void _Input(InputEvent ev)
    {
        // Ignored while paused.
        if (!GetTree().Paused && ev.IsActionPressed("ok"))
        {
            GetTree().ChangeSceneToFile("res://src/ingame/Ingame.tscn");
        }
    }

    private void StartGame()
    {
        GetTree().ChangeSceneToFile("res://src/ingame/Ingame.tscn");
    }

    private void ShowPauseMenu()
    {
        GetNode<Control>("PauseMenu").Show();
        GetTree().Paused = true;
    }
}
