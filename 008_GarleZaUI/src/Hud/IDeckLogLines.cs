using Godot;

namespace GarleZa.UI.Hud;

/// <summary>The log lines a deck log presents.</summary>
public interface IDeckLogLines
{
    long Revision { get; }
    int Count { get; }
    double StampSeconds(int index);
    string Text(int index);
    /// <summary>
    /// The return type is Godot's Color; C# allows the member to share its name.
    /// </summary>
    Color Color(int index);
}
