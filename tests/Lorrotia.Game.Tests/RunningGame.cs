using Godot;
using Lorrotia.Game.Boot;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Lorrotia.Game.Tests;

/// <summary>The game started on the Godot stand-in as the host starts it, with its own save and settings
/// folder and the offline storyteller; the test drives its frames.</summary>
public sealed class RunningGame : IDisposable
{
    /// <summary>
    /// Captured before booting so Dispose can put back whatever context was current when the test
    /// began.
    /// </summary>
    private readonly SynchronizationContext? _outer = SynchronizationContext.Current;

    public SceneTree Tree { get; }
    /// <summary>
    /// A fresh folder per game, so the saves and settings of one test never reach another.
    /// </summary>
    public string Home { get; } = Path.Combine(Path.GetTempPath(), "lorrotia-game-" + Guid.NewGuid().ToString("N"));

    public RunningGame(params string[] args)
    {
        // Set before Host.Boot so the booted game reads them. The brain is forced offline.
        System.Environment.SetEnvironmentVariable("LORROTIA_HOME", Home);
        System.Environment.SetEnvironmentVariable("LORROTIA_BRAIN", "offline");
        PlayerSettings.Update(s => { s.Language = "en"; s.BackgroundJobs = false; s.ShowMarginNotes = true; });
        Tree = Host.Boot(args);
        // Returns once the opening narration is in and no turn is running.
        Until(() => GameRoot.Instance.View.Story.Lines.Any(l => l.Kind == Lorrotia.Core.Story.EntryKind.Narration) && !GameRoot.Instance.View.Busy);
    }

    /// <summary>Runs frames until the condition holds; fails after about ten seconds.</summary>
    public void Until(Func<bool> condition)
    {
        var clock = System.Diagnostics.Stopwatch.StartNew();
        while (!condition())
        {
            // Checked before each frame, so a condition that already holds costs no frames.
            Assert.True(clock.Elapsed < TimeSpan.FromSeconds(10), "the game never got there");
            Frames(1);
            // The short sleep lets work off the main thread make progress between frames.
            Thread.Sleep(1);
        }
    }

    public void Frames(int count)
    {
        for (int i = 0; i < count; i++) Tree.Frame(1.0 / 60);
    }

    /// <summary>Types a line as keys, as the host does with standard input, and lets the turn play.</summary>
    public void Type(string line)
    {
        Host.Type(Tree.Root, line);
        Settle();
    }

    /// <summary>Lets a started turn and its view reach the screen.</summary>
    public void Settle()
    {
        // The first two frames give a just-started turn time to mark the view busy. Waiting at
        // once could find it idle and return early.
        Frames(2);
        Until(() => !GameRoot.Instance.View.Busy);
        Frames(5);
    }

    /// <summary>Every node of type T in tree order, under the root or the given node.</summary>
    public IEnumerable<T> All<T>(Node? under = null) where T : Node => Walk(under ?? Tree.Root).OfType<T>();

    /// <summary>
    /// Pre-order: each child comes before its own descendants. GetChildren(true) includes internal
    /// children too.
    /// </summary>
    private static IEnumerable<Node> Walk(Node node) =>
        node.GetChildren(true).SelectMany(child => Walk(child).Prepend(child));

    public void Dispose()
    {
        Tree.Shutdown();
        // Restores the context captured at construction, whatever booting or frames have set
        // since.
        SynchronizationContext.SetSynchronizationContext(_outer);
    }

    /// <summary>The text of each visible label, button and text field under the node, one a line.</summary>
    public string Shown(Node under) => string.Join("\n", All<Control>(under).Where(c => c.IsVisibleInTree())
        .Select(c => c switch { Label l => l.Text, RichTextLabel r => r.Text, Button b => b.Text, LineEdit e => e.Text, TextEdit t => t.Text, _ => "" })
        .Where(s => s.Length > 0));

    /// <summary>Presses the first visible button with this text under the node, as a click does, and lets it play.</summary>
    public void Press(Node under, string text)
    {
        // Throws if no visible button has exactly this text. The signal is emitted directly,
        // without going through input events.
        All<Button>(under).First(b => b.Text == text && b.IsVisibleInTree()).EmitSignal(BaseButton.SignalName.Pressed);
        Settle();
    }

    /// <summary>Presses and releases a key, as the engine delivers it to the window, and runs a frame.</summary>
    public void Press(Key key, bool ctrl = false, long unicode = 0)
    {
        // A press, then a release (Pressed defaults to false). A unicode of 0 types no character.
        Tree.Root.PushInput(new InputEventKey { Keycode = key, Unicode = unicode, CtrlPressed = ctrl, Pressed = true });
        Tree.Root.PushInput(new InputEventKey { Keycode = key, Unicode = unicode, CtrlPressed = ctrl });
        Frames(1);
    }
}
