// Stands in for the Godot source generator's output: the method names of StoryScreen that its code calls by name.
using Godot;

namespace Lorrotia.Game.UI.Screens;

public partial class StoryScreen
{
    /// <summary>As the generator's nested MethodName class, for CallDeferred(MethodName.JumpToEnd).</summary>
    public static class MethodName
    {
        public static readonly StringName JumpToEnd = "JumpToEnd";
    }
}
