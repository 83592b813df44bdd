using System.ComponentModel;
using System.Diagnostics;
using System.IO.Compression;
using System.Net.Http.Json;
using System.Security.Cryptography;

namespace Lorrotia.Brain.Updates;

/// <summary>What the update feed announces: the newest version, where its zipped <c>.app</c> is
/// (absolute, or relative to the feed) and the archive's SHA-256 in hex.</summary>
public sealed record UpdateManifest(string Version, string Url, string Sha256);

/// <summary>
/// The desktop updater's client: reads the manifest at <c>LORROTIA_UPDATE_URL</c>, downloads and
/// verifies a newer release's archive, stages its <c>.app</c>, and hands the swap to a detached
/// shell helper that runs once the game has quit. Failures throw with a message fit to show.
/// </summary>
public sealed class UpdateClient
{
    public const string FeedVariable = "LORROTIA_UPDATE_URL";

    /// <summary>
    /// One client for every check and download made through this instance.
    /// </summary>
    private readonly HttpClient _http = new();

    /// <summary>The feed's manifest (its archive URL made absolute) when its version is newer than
    /// <paramref name="currentVersion"/>; null when this version is up to date.</summary>
    public async Task<UpdateManifest?> CheckForUpdateAsync(string currentVersion, CancellationToken ct)
    {
        var feed = Environment.GetEnvironmentVariable(FeedVariable);
        if (string.IsNullOrWhiteSpace(feed))
            throw new InvalidOperationException($"No update feed is configured ({FeedVariable} is not set).");
        var feedUri = new Uri(feed);
        var manifest = await _http.GetFromJsonAsync<UpdateManifest>(feedUri, ct);
        // Every field must be non-empty; a missing or blank field fails here rather than later
        // during download or hashing.
        if (manifest is not { Version.Length: > 0, Url.Length: > 0, Sha256.Length: > 0 })
            throw new InvalidDataException("The update feed's manifest lacks its version, url or sha256.");
        // An equal or older feed version means no update.
        if (CompareVersions(manifest.Version, currentVersion) <= 0) return null;
        // A relative url such as "app.zip" resolves next to the feed file; an absolute one passes
        // through unchanged.
        return manifest with { Url = new Uri(feedUri, manifest.Url).AbsoluteUri };
    }

    /// <summary>Downloads the manifest's archive, refuses it unless its SHA-256 matches, unpacks it into a
    /// staging folder and returns the <c>.app</c> inside. With <paramref name="requireSameTeam"/> and a known
    /// <paramref name="teamId"/>, a bundle not signed by that team is refused.</summary>
    public async Task<string> DownloadAndStageAsync(UpdateManifest manifest, string? teamId, bool requireSameTeam,
        CancellationToken ct)
    {
        var staging = Path.Combine(Path.GetTempPath(), "lorrotia-update", manifest.Version);
        // Each version gets a fresh staging folder, so leftovers from an earlier try can't mix
        // into the unpacked bundle.
        if (Directory.Exists(staging)) Directory.Delete(staging, recursive: true);
        Directory.CreateDirectory(staging);
        var archive = Path.Combine(staging, "update.zip");

        using (var response = await _http.GetAsync(manifest.Url, HttpCompletionOption.ResponseHeadersRead, ct))
        {
            // A failed status throws before any archive file is written.
            response.EnsureSuccessStatusCode();
            await using var file = File.Create(archive);
            await response.Content.CopyToAsync(file, ct);
        }

        string sha256;
        await using (var file = File.OpenRead(archive))
            sha256 = Convert.ToHexString(await SHA256.HashDataAsync(file, ct));
        // Convert.ToHexString gives upper-case hex, so the feed's digest is trimmed and compared
        // ignoring case.
        if (!sha256.Equals(manifest.Sha256.Trim(), StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException(
                $"Update {manifest.Version} failed verification: its SHA-256 is {sha256}, the feed says {manifest.Sha256}.");

        // Extraction happens only after the hash matches, so nothing from an unverified archive is
        // unpacked.
        ZipFile.ExtractToDirectory(archive, staging);
        File.Delete(archive);
        // Takes the first top-level .app only; bundles deeper in the archive are not found.
        var app = Directory.GetDirectories(staging, "*.app").FirstOrDefault()
                  ?? throw new InvalidDataException($"Update {manifest.Version} holds no .app bundle.");
        // An unsigned or ad-hoc bundle reads as a null team, which never equals a known teamId, so
        // it is refused too.
        if (requireSameTeam && teamId is not null && ReadBundleTeamId(app) is var team && team != teamId)
            throw new InvalidDataException(
                $"Update {manifest.Version} is signed by {team ?? "no team"}, not by this app's team {teamId}.");
        return app;
    }

    /// <summary>The code-signing team of a macOS bundle (<c>TeamIdentifier=</c> in <c>codesign -dv</c>);
    /// null when it is unsigned, ad-hoc signed, or codesign is not there.</summary>
    public static string? ReadBundleTeamId(string appBundlePath)
    {
        try
        {
            var info = new ProcessStartInfo("codesign") { RedirectStandardError = true };
            info.ArgumentList.Add("-dv");
            info.ArgumentList.Add(appBundlePath);
            // Process.Start throws Win32Exception when codesign cannot be found, which the catch
            // below turns into null.
            using var codesign = Process.Start(info)!;
            // Reading all of stderr before WaitForExit keeps a full pipe from stalling both
            // processes.
            var output = codesign.StandardError.ReadToEnd(); // codesign -d writes its display to stderr
            codesign.WaitForExit();
            var team = output.Split('\n').FirstOrDefault(l => l.StartsWith("TeamIdentifier="))?["TeamIdentifier=".Length..].Trim();
            return string.IsNullOrEmpty(team) || team == "not set" ? null : team;
        }
        catch (Win32Exception)
        {
            return null;
        }
    }

    /// <summary>Starts a detached /bin/sh that waits for process <paramref name="pid"/> to exit, moves the old
    /// bundle aside, moves the staged one in (putting the old back if that fails), removes the old one, and
    /// reopens the app when <paramref name="relaunch"/> is set.</summary>
    public void LaunchMacSwapHelper(int pid, string stagedAppPath, string appBundlePath, bool relaunch)
    {
        const string script = """
            trap '' HUP
            exec </dev/null >/dev/null 2>&1
            while kill -0 "$1"; do sleep 0.2; done
            old="$3.old"
            rm -rf "$old"
            if mv "$3" "$old"; then
              if mv "$2" "$3"; then rm -rf "$old"; else mv "$old" "$3"; fi
            fi
            if [ "$4" = 1 ]; then open "$3"; fi
            """;
        var info = new ProcessStartInfo("/bin/sh");
        // "lorrotia-update" fills $0, so the pid, staged path, bundle path and relaunch flag
        // arrive as $1 to $4.
        foreach (var arg in new[] { "-c", script, "lorrotia-update", pid.ToString(), stagedAppPath, appBundlePath, relaunch ? "1" : "0" })
            info.ArgumentList.Add(arg);
        Process.Start(info)!.Dispose();
    }

    /// <summary>Compares dotted versions number by number (1.10 is newer than 1.9; a missing part is 0).</summary>
    private static int CompareVersions(string a, string b)
    {
        var x = Numbers(a);
        var y = Numbers(b);
        for (var i = 0; i < Math.Max(x.Length, y.Length); i++)
        {
            // Missing parts count as 0, so "1.2" equals "1.2.0" and "1.10" beats "1.9" because 10
            // > 9.
            var order = (i < x.Length ? x[i] : 0).CompareTo(i < y.Length ? y[i] : 0);
            if (order != 0) return order;
        }
        return 0;
    }

    private static int[] Numbers(string version) =>
        version.Trim().TrimStart('v').Split('.').Select(p => int.TryParse(p, out var n) ? n : 0).ToArray();
}
