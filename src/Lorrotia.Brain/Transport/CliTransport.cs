using System.Diagnostics;
using System.Text;
using System.Text.Json;

namespace Lorrotia.Brain.Transport;

/// <summary>
/// A storyteller reached through its maker's command-line program, run once per request,
/// non-interactively, in a neutral working folder. The prompt goes in on stdin; the program's
/// JSON event lines are read as they come, so the reply streams where the program streams.
/// </summary>
public abstract class CliTransport(string id, string model) : IModelTransport
{
    /// <summary>The folder every program runs in, so none picks up a project's own instructions.</summary>
    private static readonly string NeutralFolder = Path.Combine(Path.GetTempPath(), "lorrotia-storyteller");

    protected string Model => model;

    public string Name => $"{Providers.Defaults(id).Label} ({model})";

    /// <summary>The program's path on PATH or in its usual install folders; null when it is not there.</summary>
    public static string? Locate(string id)
    {
        try
        {
            string home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            // On Windows a program may be an .exe or a .cmd script, so both are tried before the
            // bare name.
            string[] names = OperatingSystem.IsWindows() ? [id + ".exe", id + ".cmd", id] : [id];
            IEnumerable<string> folders = (Environment.GetEnvironmentVariable("PATH") ?? "")
                .Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries)
                .Concat(OperatingSystem.IsWindows()
                    ? [Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "npm"), Path.Combine(home, ".local", "bin")]
                    : [Path.Combine(home, ".local", "bin"), Path.Combine(home, ".claude", "local"), Path.Combine(home, ".opencode", "bin"),
                       Path.Combine(home, ".npm-global", "bin"), "/usr/local/bin", "/opt/homebrew/bin"]);
            // PATH entries come first, in PATH order, then the fixed folders. Within each folder
            // the names are tried in order, and the first existing file wins.
            return folders.SelectMany(folder => names.Select(name => Path.Combine(folder, name))).FirstOrDefault(File.Exists);
        }
        catch (Exception)
        {
            // Any failure reading the environment or the folders counts as not installed.
            return null;
        }
    }

    /// <summary>The program's arguments for one request.</summary>
    protected abstract IEnumerable<string> Arguments(ModelRequest request);

    /// <summary>What goes in on stdin.</summary>
    protected virtual string Input(ModelRequest request) => request.System + "\n\n" + request.User;

    /// <summary>The reply so far after one line of output; <paramref name="text"/> is the reply before it.</summary>
    protected abstract string Read(JsonElement line, string text);

    public Task<string> CompleteAsync(ModelRequest request, CancellationToken ct) => RunAsync(request, null, ct);

    public Task<string> CompleteStreamingAsync(ModelRequest request, Action<string> onPartial, CancellationToken ct)
        => RunAsync(request, onPartial, ct);

    private async Task<string> RunAsync(ModelRequest request, Action<string>? onPartial, CancellationToken ct)
    {
        string program = Locate(id)
            ?? throw new BrainException($"{Name}: the '{id}' program was not found on PATH or in its usual install folders.");
        var start = new ProcessStartInfo(program)
        {
            WorkingDirectory = Directory.CreateDirectory(NeutralFolder).FullName,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            StandardInputEncoding = new UTF8Encoding(false),
            StandardOutputEncoding = Encoding.UTF8,
            StandardErrorEncoding = Encoding.UTF8,
        };
        foreach (string argument in Arguments(request)) start.ArgumentList.Add(argument);

        using var process = new Process { StartInfo = start };
        try
        {
            process.Start();
        }
        catch (Exception ex)
        {
            throw new BrainException($"{Name}: could not start {program}: {ex.Message}");
        }

        // Cancellation kills the whole process tree, which also ends the stdout loop below.
        using var kill = ct.Register(() =>
        {
            try { process.Kill(entireProcessTree: true); }
            catch (InvalidOperationException) { }   // already gone
        });
        // Stderr is drained alongside stdout. If either pipe filled up unread, the program would
        // block and never exit.
        Task<string> errors = process.StandardError.ReadToEndAsync();
        // Stdin is written on its own task so a large prompt cannot stall while the program waits
        // for its output to be read. Closing stdin marks the end of the prompt.
        Task feed = Task.Run(async () =>
        {
            try
            {
                await process.StandardInput.WriteAsync(Input(request));
                process.StandardInput.Close();
            }
            catch (IOException) { }   // the program quit without reading it all; its exit code says why
        });

        string text = "";
        while (await process.StandardOutput.ReadLineAsync() is { } line)
        {
            // Only lines that look like JSON objects are parsed. Banners, other output and lines
            // that fail to parse are skipped.
            if (!line.StartsWith('{')) continue;
            string next;
            try
            {
                using var doc = JsonDocument.Parse(line);
                next = Read(doc.RootElement, text);
            }
            catch (JsonException) { continue; }
            // Events that leave the reply unchanged are not passed to onPartial.
            if (next == text) continue;
            text = next;
            onPartial?.Invoke(text);
        }
        // Not cancellable: even after a kill, the exit is awaited before ExitCode is read.
        await process.WaitForExitAsync(CancellationToken.None);
        await feed;
        // Checked only once the process is gone, so a cancelled run throws
        // OperationCanceledException rather than an exit-code error.
        ct.ThrowIfCancellationRequested();

        string stderr = (await errors).Trim();
        // Only the last 400 characters of stderr go into the message, with an ellipsis in front
        // when cut.
        string tail = stderr.Length > 400 ? "…" + stderr[^400..] : stderr;
        if (process.ExitCode != 0)
            throw new BrainException($"{Name} exited with code {process.ExitCode}." + (tail.Length > 0 ? " " + tail : ""));
        // Exit code 0 with only whitespace output still counts as a failure.
        if (text.Trim().Length == 0)
            throw new BrainException($"{Name} gave no reply." + (tail.Length > 0 ? " " + tail : ""));
        return text;
    }

    /// <summary>The string property at <paramref name="path"/>, or null.</summary>
    protected static string? Text(JsonElement element, params string[] path)
    {
        foreach (string name in path)
            if (element.ValueKind != JsonValueKind.Object || !element.TryGetProperty(name, out element)) return null;
        return element.ValueKind == JsonValueKind.String ? element.GetString() : null;
    }
}

/// <summary>
/// Claude Code: <c>claude -p</c> with the prompt on stdin, the system prompt replacing Claude Code's
/// own, and <c>stream-json</c> events with partial messages, so the reply streams token by token.
/// </summary>
public sealed class ClaudeCliTransport(string model) : CliTransport(Providers.Claude, model)
{
    /// <summary>
    /// The system prompt travels as an argument here, which is why Input sends only the user
    /// prompt.
    /// </summary>
    protected override IEnumerable<string> Arguments(ModelRequest request) =>
        ["-p", "--model", Model, "--system-prompt", request.System,
         "--output-format", "stream-json", "--verbose", "--include-partial-messages"];

    protected override string Input(ModelRequest request) => request.User;

    /// <summary>
    /// Text deltas are appended and a message_start resets the reply. The final result event
    /// replaces the reply, or keeps the streamed text when it has no result string.
    /// </summary>
    protected override string Read(JsonElement line, string text) => Text(line, "type") switch
    {
        "stream_event" when Text(line, "event", "type") == "message_start" => "",
        "stream_event" => text + (Text(line, "event", "delta", "text") ?? ""),
        "result" => Text(line, "result") ?? text,
        _ => text,
    };
}

/// <summary>
/// Codex: <c>codex exec --json</c> with the prompt on stdin (<c>-</c>), outside any git repository,
/// without keeping a session; the reply is its last agent message. Model "default" leaves Codex's own.
/// </summary>
public sealed class CodexCliTransport(string model) : CliTransport(Providers.Codex, model)
{
    /// <summary>
    /// Model "default" adds no --model flag. The trailing "-" makes Codex read the prompt from
    /// stdin.
    /// </summary>
    protected override IEnumerable<string> Arguments(ModelRequest request) =>
        ["exec", "--json", "--skip-git-repo-check", "--ephemeral", .. Model == "default" ? Array.Empty<string>() : ["--model", Model], "-"];

    /// <summary>
    /// Each completed agent message replaces the reply, so the last one wins and nothing streams
    /// before it.
    /// </summary>
    protected override string Read(JsonElement line, string text) =>
        Text(line, "type") == "item.completed" && Text(line, "item", "type") == "agent_message"
            ? Text(line, "item", "text") ?? text
            : text;
}

/// <summary>
/// OpenCode: <c>opencode run --format json</c> with the prompt on stdin; the reply is its last text part.
/// </summary>
public sealed class OpenCodeCliTransport(string model) : CliTransport(Providers.OpenCode, model)
{
    protected override IEnumerable<string> Arguments(ModelRequest request) =>
        ["run", "--format", "json", "--model", Model];

    /// <summary>
    /// Each text event replaces the reply rather than appending to it, so the last part wins.
    /// </summary>
    protected override string Read(JsonElement line, string text) =>
        Text(line, "type") == "text" ? Text(line, "part", "text") ?? text : text;
}
