using Lorrotia.Core.Views;
using Lorrotia.Game.Boot;
using Godot;

namespace Lorrotia.Game.UI.Shell;

/// <summary>
/// One screen's view, painted from a <see cref="GameView"/> snapshot by <see cref="Render"/>.
/// </summary>
public abstract partial class GameScreen : Control
{
    public abstract void Render(GameView view);
    /// <summary>
    /// Starts true so a newly built screen is painted the first time it is opened.
    /// </summary>
    public bool            Dirty { get; set; } = true;
    protected GameScreen() {
        SetAnchorsPreset(LayoutPreset.FullRect);
        MouseFilter = MouseFilterEnum.Pass;
    }
    /// <summary>
    /// Assigned by ScreenHost when it builds the screen, before the screen enters the tree. It is
    /// null until then.
    /// </summary>
    public ScreenEntry Entry { get; set; } = null!;
    protected static GameRoot Root => GameRoot.Instance;
    public virtual void OnShown() { }
    public virtual void OnHidden() { }
}
