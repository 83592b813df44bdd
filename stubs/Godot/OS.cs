// Stands in for the Godot engine's C# API (GodotSharp 4.4): OS, project settings and paths, display server, time.
using System.Diagnostics;
using System.Globalization;

namespace Godot;

public static class OS
{
    /// <summary>The arguments after "--" on the engine's command line: here, set by the host.</summary>
    public static string[] CmdlineUserArgs { get; set; } = [];

    public static bool LowProcessorUsageMode { get; set; }

    public static string[] GetCmdlineUserArgs() => CmdlineUserArgs;

    public static string GetName() =>
        OperatingSystem.IsMacOS() ? "macOS" : OperatingSystem.IsWindows() ? "Windows" : OperatingSystem.IsLinux() ? "Linux" : "FreeBSD";

    public static string GetExecutablePath() => Environment.ProcessPath ?? "";

    public static int GetProcessId() => Environment.ProcessId;

    /// <summary>The stand-in runs as a debug export template on a PC: no "editor" feature.</summary>
    public static bool HasFeature(string tagName) =>
        tagName is "debug" or "template" or "pc" || tagName == GetName().ToLowerInvariant();

    public static bool IsDebugBuild() => HasFeature("debug");
}

/// <summary>
/// The settings of project.godot (read by <see cref="Load"/>), and the res:// and user:// folders:
/// res:// is the folder of project.godot, user:// the engine's app data folder for the project's name
/// unless the host sets <see cref="UserPath"/>.
/// </summary>
public static class ProjectSettings
{
    private static readonly Dictionary<string, Variant> Settings = new();
    private static string _userPath;

    public static string ResourcePath { get; set; } = Directory.GetCurrentDirectory();

    public static string UserPath
    {
        get => _userPath ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "godot", "app_userdata",
            GetSetting("application/config/name", "[unnamed project]").AsString());
        set => _userPath = value;
    }

    /// <summary>Reads a project.godot: "[section]" then key=value lines, found as "section/key".</summary>
    public static void Load(string projectFile)
    {
        ResourcePath = Path.GetDirectoryName(Path.GetFullPath(projectFile))!;
        var section = "";
        foreach (var raw in File.ReadAllLines(projectFile))
        {
            var line = raw.Trim();
            if (line.StartsWith('[') && line.EndsWith(']')) section = line[1..^1];
            else if (line.IndexOf('=') is > 0 and var at && !line.StartsWith(';'))
                Settings[section.Length > 0 ? $"{section}/{line[..at]}" : line[..at]] = Value(line[(at + 1)..]);
        }
    }

    public static Variant GetSetting(string name, Variant defaultValue = default) =>
        Settings.TryGetValue(name, out var value) ? value : defaultValue;

    public static string GlobalizePath(string path)
    {
        if (path.StartsWith("res://")) return ResourcePath + "/" + path["res://".Length..];
        if (!path.StartsWith("user://")) return path;
        Directory.CreateDirectory(UserPath); // the engine makes the user folder at start
        return UserPath + "/" + path["user://".Length..];
    }

    private static Variant Value(string text) => text switch
    {
        ['"', .., '"'] => System.Text.RegularExpressions.Regex.Unescape(text[1..^1]),
        "true" or "false" => text == "true",
        _ when long.TryParse(text, CultureInfo.InvariantCulture, out var number) => number,
        _ when double.TryParse(text, CultureInfo.InvariantCulture, out var real) => real,
        _ => text,
    };
}

/// <summary>No display here: the engine's headless display server.</summary>
public static class DisplayServer
{
    public static string GetName() => "headless";

    /// <summary>The clipboard, kept in the process.</summary>
    public static string Clipboard { get; private set; } = "";
    public static void ClipboardSet(string clipboard) => Clipboard = clipboard;

    /// <summary>Headless has no screens: an empty rectangle.</summary>
    public static Rect2I ScreenGetUsableRect(int screen = -1) => default;
}

public static class Time
{
    private static readonly Stopwatch Clock = Stopwatch.StartNew();

    public static ulong GetTicksMsec() => (ulong)Clock.ElapsedMilliseconds;
}
