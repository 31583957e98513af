using Godot;

public partial class Settings : Node
{
}
