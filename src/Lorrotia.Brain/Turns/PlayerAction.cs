using Lorrotia.Core.Localization;

namespace Lorrotia.Brain.Turns;

/// <summary>One thing the player does: a typed line, a tapped option, or the story's opening.</summary>
public sealed record PlayerAction(string Text, ActionSource Source = ActionSource.Typed)
{
    /// <summary>The action that starts the story.</summary>
    public static PlayerAction Opening() =>
        new(Loc.Pick("(the story begins)", "（故事开始）"), ActionSource.Opening);
}
