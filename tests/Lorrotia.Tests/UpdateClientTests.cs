/*
 * Exercises the update path end to end. Each test publishes a zipped app bundle and a latest.json
 * manifest into its own temp directory, which FeedServer serves. UpdateClient is pointed at that
 * feed through an environment variable and checked on version comparison, download, checksum
 * verification and staging. The last test runs the mac swap helper against a short-lived process.
 * xUnit builds a fresh instance per test, so directory and feed are per test and released in
 * Dispose.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Security.Cryptography;
using Lorrotia.Brain.Updates;
using Lorrotia.Stubs.UpdateFeed;

namespace Lorrotia.Tests;

/// <summary>The updater's job through UpdateClient against the stand-in feed on 127.0.0.1.</summary>
public sealed class UpdateClientTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("lorrotia-updates-").FullName;
    private readonly FeedServer _feed;
    private readonly UpdateClient _client = new();

    public UpdateClientTests() => _feed = new FeedServer(_dir);

    public void Dispose()
    {
        _feed.Dispose();
        // The recursive delete also removes every build folder and zip that Publish left behind.
        Directory.Delete(_dir, recursive: true);
    }

    /// <summary>Puts a zipped Lorrotia.app of <paramref name="version"/> and its manifest on the feed.</summary>
    private void Publish(string version, string? sha256 = null)
    {
        var build = Path.Combine(_dir, "build-" + version);
        WriteBundle(Path.Combine(build, "Lorrotia.app"), version);
        var archive = Path.Combine(_dir, $"Lorrotia-{version}.zip");
        ZipFile.CreateFromDirectory(build, archive);
        // By default the checksum is the archive's SHA-256 as uppercase hex, so only a
        // caller-supplied value can make it disagree.
        sha256 ??= Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(archive)));
        // The url is relative to latest.json's location on the feed.
        File.WriteAllText(Path.Combine(_dir, "latest.json"),
            $$"""{"version":"{{version}}","url":"Lorrotia-{{version}}.zip","sha256":"{{sha256}}"}""");
        // The variable is process-wide, so each Publish resets it to this test's feed address.
        Environment.SetEnvironmentVariable(UpdateClient.FeedVariable, _feed.BaseUrl + "latest.json");
    }

    private static void WriteBundle(string app, string version)
    {
        Directory.CreateDirectory(Path.Combine(app, "Contents", "MacOS"));
        File.WriteAllText(Path.Combine(app, "Contents", "MacOS", "version"), version);
    }

    private static string BundleVersion(string app) => File.ReadAllText(Path.Combine(app, "Contents", "MacOS", "version"));

    [Fact]
    public async Task NewerVersionIsFoundDownloadedVerifiedAndStaged()
    {
        Publish("1.10");

        // Expecting a manifest here means "1.10" must rank above "1.9"; a plain string comparison
        // would order them the other way.
        var manifest = await _client.CheckForUpdateAsync("1.9", default);
        var staged = await _client.DownloadAndStageAsync(manifest!, null, true, default);

        Assert.Equal("1.10", manifest!.Version);
        Assert.Equal("Lorrotia.app", Path.GetFileName(staged));
        Assert.Equal("1.10", BundleVersion(staged));
    }

    [Fact]
    public async Task SameVersionIsUpToDate()
    {
        Publish("1.10");

        Assert.Null(await _client.CheckForUpdateAsync("1.10", default));
    }

    [Fact]
    public async Task WrongChecksumIsRefused()
    {
        Publish("2.0", sha256: new string('0', 64));

        var manifest = await _client.CheckForUpdateAsync("1.9", default);

        var error = await Assert.ThrowsAsync<InvalidDataException>(() => _client.DownloadAndStageAsync(manifest!, null, true, default));
        Assert.Contains("failed verification", error.Message);
    }

    [Fact]
    public async Task UnreachableFeedEndsInError()
    {
        Publish("2.0");
        // Stopping the server before the check makes the manifest request fail at the HTTP level.
        _feed.Dispose();

        await Assert.ThrowsAsync<HttpRequestException>(() => _client.CheckForUpdateAsync("1.9", default));
    }

    [Fact]
    public async Task SwapHelperSwapsTheBundleOnceTheProcessIsGone()
    {
        var app = Path.Combine(_dir, "Lorrotia.app");
        var staged = Path.Combine(_dir, "staged", "Lorrotia.app");
        WriteBundle(app, "1.9");
        WriteBundle(staged, "1.10");
        // The sleep process lives about two seconds, so the helper has a live process id to wait
        // on.
        using var game = Process.Start("sleep", "2");

        _client.LaunchMacSwapHelper(game.Id, staged, app, relaunch: false);
        await Task.Delay(500);
        Assert.Equal("1.9", BundleVersion(app)); // untouched while the process runs
        await game.WaitForExitAsync();
        // Polls for up to 50 × 100 ms, about five seconds, until the helper has moved the staged
        // bundle in and removed the .old backup.
        for (var i = 0; i < 50 && (Directory.Exists(staged) || Directory.Exists(app + ".old")); i++)
            await Task.Delay(100);

        Assert.Equal("1.10", BundleVersion(app));
        Assert.False(Directory.Exists(staged));
        Assert.False(Directory.Exists(app + ".old"));
    }
}
