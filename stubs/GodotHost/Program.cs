// Stands in for the Godot engine running the game: project.godot's autoloads under a 1600x900 root window,
// the main loop at 60 frames a second until SceneTree.Quit, and each line of standard input typed as keys.
using System.Collections.Concurrent;
using System.Diagnostics;
using Godot;

// Like the engine's command line: the game's own arguments follow "--" (all of them when there is none).
var separator = Array.IndexOf(args, "--");
var tree = Host.Boot(separator < 0 ? args : args[(separator + 1)..]);

var typed = new ConcurrentQueue<string>();
new Thread(() =>
{
    while (Console.In.ReadLine() is { } line) typed.Enqueue(line);
}) { IsBackground = true }.Start();

var frame = TimeSpan.FromSeconds(1.0 / 60);
var clock = Stopwatch.StartNew();
var last = clock.Elapsed;
while (true)
{
    while (typed.TryDequeue(out var line)) Host.Type(tree.Root, line);
    var now = clock.Elapsed;
    if (tree.Frame((now - last).TotalSeconds)) break;
    last = now;
    var spare = frame - (clock.Elapsed - now);
    if (spare > TimeSpan.Zero) Thread.Sleep(spare);
}
tree.Shutdown();
return tree.ExitCode;

/// <summary>The engine's part: the project's autoloads under a 1600x900 root window, and typed lines as keys.</summary>
public static class Host
{
    /// <summary>Reads src/Lorrotia.Game/project.godot and adds its autoloads, in order, under a new tree's root.</summary>
    public static SceneTree Boot(string[] userArgs)
    {
        OS.CmdlineUserArgs = userArgs;
        var project = Path.Combine(FindUi(AppContext.BaseDirectory), "project.godot");
        ProjectSettings.Load(project);

        var tree = new SceneTree();
        tree.Root.Size = new Vector2I(1600, 900);
        foreach (var (name, path) in Autoloads(project))
        {
            // A C# autoload is its script's class, named as the file.
            var className = Path.GetFileNameWithoutExtension(path);
            var type = typeof(Host).Assembly.GetTypes().FirstOrDefault(t => t.Name == className && t.IsSubclassOf(typeof(Node)))
                ?? throw new InvalidOperationException($"autoload {name}: no Node class {className} for {path}.");
            var node = (Node)Activator.CreateInstance(type)!;
            node.Name = name;
            tree.Root.AddChild(node);
        }
        return tree;
    }

    // src/Lorrotia.Game, found by walking up from the host's build folder.
    static string FindUi(string start)
    {
        for (var dir = new DirectoryInfo(start); dir is not null; dir = dir.Parent)
            if (Directory.Exists(Path.Combine(dir.FullName, "src", "Lorrotia.Game"))) return Path.Combine(dir.FullName, "src", "Lorrotia.Game");
        throw new DirectoryNotFoundException($"No src/Lorrotia.Game above {start}");
    }
    
    // The [autoload] section's Name="*res://path/File.cs" lines, in order.
    static IEnumerable<(string Name, string Path)> Autoloads(string projectFile)
    {
        var inSection = false;
        foreach (var raw in File.ReadLines(projectFile))
        {
            var line = raw.Trim();
            if (line.StartsWith('[')) inSection = line == "[autoload]";
            else if (inSection && line.IndexOf('=') is > 0 and var at)
                yield return (line[..at], line[(at + 1)..].Trim('"').TrimStart('*'));
        }
    }
    
    // A typed line: a press and a release for each character, then Enter.
    public static void Type(Viewport viewport, string line)
    {
        foreach (var rune in line.EnumerateRunes())
            Press(viewport, KeyOf(rune), rune.Value);
        Press(viewport, Key.Enter, 0);
    }
    
    static void Press(Viewport viewport, Key key, int unicode)
    {
        viewport.PushInput(new InputEventKey { Keycode = key, Unicode = unicode, Pressed = true });
        viewport.PushInput(new InputEventKey { Keycode = key, Unicode = unicode, Pressed = false });
    }
    
    static Key KeyOf(System.Text.Rune rune) => rune.Value switch
    {
        ' ' => Key.Space,
        >= '0' and <= '9' => Key.Key0 + (rune.Value - '0'),
        >= 'a' and <= 'z' => Key.A + (rune.Value - 'a'),
        >= 'A' and <= 'Z' => Key.A + (rune.Value - 'A'),
        _ => Key.None,
    };
}
