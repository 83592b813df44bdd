/*
 * Captures screenshots when the game is launched with the user argument --shot or --tour; without
 * either, Attach returns without changing anything. Run waits a delay, can type a draft into the
 * story composer, then either captures every catalog screen into numbered files, optionally
 * capturing one sent turn at each stage, or captures one screen to one path, and finally quits.
 * Capture opens a screen, scrolls its first SmoothScroll and snaps once a frame has been drawn.
 * Options come from Args' "--key value" parsing.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Godot;
using Lorrotia.Game.UI.Components;
using Lorrotia.Game.UI.Screens;

namespace Lorrotia.Game.UI.Shell;

/// <summary>
/// Headless-safe state capture, for whoever has no display to look at.
/// --shot PATH renders one screen; --tour DIR renders all of them.
/// </summary>
public static class DevShots
{
    public static void Attach(AppShell shell)
    {
        var args = Args();
        if (!args.ContainsKey("tour") && !args.ContainsKey("shot")) return;
        // Low-processor mode redraws only when needed; turning it off keeps frames coming so
        // FramePostDraw fires while waiting.
        OS.LowProcessorUsageMode = false;
        var window = shell.GetWindow();
        // A fixed 1600x900 size gives shots consistent dimensions, and the window is placed far
        // off to the left.
        window.Size = new Vector2I(1600, 900);
        window.Position = new Vector2I(-3000, 60);
        // The task is discarded; Run ends by quitting the tree.
        _ = Run(shell, args);
    }

    private static async Task Run(AppShell shell, Dictionary<string, string> args)
    {
        var tree = shell.GetTree();
        // Parsed with the invariant culture so "1.5" reads the same under any locale; a missing or
        // unparseable delay falls back to 2.5 s.
        var wait = args.TryGetValue("delay", out var delay) && double.TryParse(
            delay, System.Globalization.CultureInfo.InvariantCulture, out var seconds) ? seconds : 2.5;

        // The game opens on whatever the player was last reading, so stages
        // are never assumed.
        await Wait(tree, wait);

        // Text is set directly (typing via key events is unreliable for
        // multi-byte characters injected into a live window).
        if (args.TryGetValue("draft", out var draft) && shell.Host.Get("story") is StoryScreen liveStory)
            liveStory.Composer.Type(draft);

        if (args.TryGetValue("tour", out var tourDir))
        {
            Directory.CreateDirectory(tourDir);
            // The story screen is shot twice, first scrolled to the bottom and then to the top.
            // Every other screen is shot from the top, numbered from 03 with two-digit padding.
            await Capture(shell, "story", false, Path.Combine(tourDir, "01-story.png"));
            await Capture(shell, "story", true, Path.Combine(tourDir, "02-story-top.png"));
            var n = 3;
            foreach (var entry in ScreenCatalog.All.Where(e => e.Id != "story"))
                await Capture(shell, entry.Id, true, Path.Combine(tourDir, $"{n++:00}-{entry.Id}.png"));

            // One real turn, captured at each stage. The composer is typed
            // and sent as the player would: via its own API.
            if (args.TryGetValue("send", out var send) &&
                shell.Host.Get("story") is StoryScreen story)
            {
                shell.Open("story");
                await Wait(tree, 0.5);
                story.Composer.Type(send);
                await Wait(tree, 0.3);
                await Snap(shell, Path.Combine(tourDir, $"{n++:00}-typed.png"));
                story.Composer.Send();
                await Wait(tree, 0.9);
                await Snap(shell, Path.Combine(tourDir, $"{n++:00}-writing.png"));
                while (Lorrotia.Game.Boot.GameRoot.Instance.View.Busy) await Wait(tree, 0.05);
                await Wait(tree, 0.2);
                await Snap(shell, Path.Combine(tourDir, $"{n++:00}-fading-in.png"));
                await Wait(tree, 2.5);
                await Snap(shell, Path.Combine(tourDir, $"{n++:00}-settled.png"));
            }
        }
        else
        {
            // Defaults to story scrolled to the bottom unless --scroll top is given. Reaching this
            // branch means --tour is absent, so Attach guarantees --shot exists.
            var screen = args.GetValueOrDefault("screen", "story");
            var top = args.GetValueOrDefault("scroll") == "top";
            await Capture(shell, screen, top, args["shot"]);
        }

        GD.Print("[lorrotia] screenshots done");
        tree.Quit();
    }

    private static async Task Capture(AppShell shell, string screen, bool top, string path)
    {
        shell.Open(screen);
        var tree = shell.GetTree();
        await Wait(tree, 0.4);
        // Only the first SmoothScroll found depth-first is scrolled; a screen without one is shot
        // as it is.
        if (shell.Host.Current is { } live && FindScroll(live) is { } scroll)
            if (top) scroll.ScrollToTop(animated: false); else scroll.ScrollToBottom(animated: false);
        await Wait(tree, 0.9);
        await Snap(shell, path);
    }

    private static async Task Snap(AppShell shell, string path)
    {
        // Waiting for FramePostDraw ensures the viewport texture holds a fully drawn frame.
        await shell.ToSignal(RenderingServer.Singleton, RenderingServer.SignalName.FramePostDraw);
        var image = shell.GetViewport().GetTexture().GetImage();
        image.SavePng(path);
        GD.Print($"[lorrotia] saved {path} ({image.GetWidth()}x{image.GetHeight()})");
    }

    private static SmoothScroll? FindScroll(Node node)
    {
        // Searches depth-first, checking the node itself before its children in order.
        if (node is SmoothScroll found) return found;
        foreach (var child in node.GetChildren())
            if (FindScroll(child) is { } hit) return hit;
        return null;
    }

    private static async Task Wait(SceneTree tree, double seconds) =>
        await tree.ToSignal(tree.CreateTimer(seconds), SceneTreeTimer.SignalName.Timeout);

    private static Dictionary<string, string> Args()
    {
        var raw = OS.GetCmdlineUserArgs();
        var map = new Dictionary<string, string>();
        for (var i = 0; i < raw.Length; i++)
            if (raw[i].StartsWith("--"))
                map[raw[i][2..]] = i + 1 < raw.Length && !raw[i + 1].StartsWith("--") ? raw[++i] : "";
        return map;
    }
}
