using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Lorrotia.Brain;
using Lorrotia.Brain.Updates;
using Lorrotia.Game.UI.Shell;
using Godot;

namespace Lorrotia.Game.Boot;

/// <summary>
/// Tiny desktop updater for macOS .app bundles.
///
/// When a newer release exists, it downloads + stages in
/// the background. Nothing touches the running bundle until quit
/// — `ApplyOnQuitIfReady` hands off to a detached helper that waits
/// for the process to die and swaps the bundle. Net
/// effect: one click of X still quits the app, quietly updated.
///
/// Off when no version is known, and gated off in editor/debug
/// unless LORROTIA_UPDATE_URL is set (keeps the dev loop offline
/// and deterministic).
/// </summary>
public sealed class AppUpdater
{
    private readonly GameRoot _root;
    private readonly UpdateClient _client = new();

    private string? _stagedAppPath; // staged .app bundle, set once downloaded
    private bool _whisperedVersion; // one whisper per version per run
    private bool _appliedOnExit;    // the swap runs at most once
    private int _checking;          // interlock: only one check at a time

    public string? AppBundlePath { get; } // macOS .app bundle path when running inside one

    public bool IsEnabled { get; }

    public string AvailableVersion { get; private set; } = "";

    public string ErrorMessage { get; private set; } = "";

    /// <summary>
    /// Release info wins over the project setting, and an empty result disables the updater
    /// entirely.
    /// </summary>
    public string CurrentVersion => _root.Release is { } rel &&
                                    !string.IsNullOrEmpty(rel.Version)
        ? rel.Version
        : ProjectSettings.GetSetting("application/config/version", "")
            .AsString();

    public AppUpdateStage Stage { get; private set; }

    public event Action? Changed;

    public AppUpdater(GameRoot root)
    {
        _root = root;

        AppBundlePath = DetectAppBundlePath();
        // In the editor or a debug build the updater also needs LORROTIA_UPDATE_URL set; release
        // builds need only a bundle and a version.
        IsEnabled = AppBundlePath != null &&
                    !string.IsNullOrEmpty(CurrentVersion) &&
                    (Godot.OS.HasFeature("editor") || Godot.OS.IsDebugBuild()
                        ? !string.IsNullOrEmpty(
                            System.Environment.GetEnvironmentVariable("LORROTIA_UPDATE_URL"))
                        : true);
    }

    /// <summary>~3s after boot, quietly: check, and stage if newer.</summary>
    public void StartBackgroundCheck(CancellationToken ct)
    {
        if (!IsEnabled) return;
        // Fire-and-forget: cancelling during the delay or the check ends quietly, and other
        // failures are handled inside CheckAndStageAsync.
        _ = Task.Run(async () =>
        {
            try
            {
                await Task.Delay(TimeSpan.FromSeconds(3), ct);
                await CheckAndStageAsync(manual: false, ct);
            }
            catch (OperationCanceledException) { }
        }, ct);
    }

    /// <summary>Explicit "check for updates" (settings / error card).</summary>
    public void CheckNow(CancellationToken ct)
    {
        if (!IsEnabled) return;
        _ = Task.Run(() => CheckAndStageAsync(manual: true, ct), ct);
    }

    /// <summary>Swap now and relaunch — one deliberate click.</summary>
    public async Task ApplyAndRestartAsync(CancellationToken ct = default)
    {
        if (!IsEnabled || Stage != AppUpdateStage.ReadyToInstall ||
            _stagedAppPath is null || AppBundlePath is null) return;

        _appliedOnExit = true; // before the await: the exit hook must not double-apply
        try
        {
            // The save happens before the helper launches, so a failed save leaves the app running
            // with the update still staged.
            if (!string.IsNullOrWhiteSpace(_root.SavePath))
                await _root.Session.SaveAsync(_root.SavePath, ct);
        }
        catch
        {
            _appliedOnExit = false; // not applied: a later quit still installs the staged update
            throw;
        }
        // Explicit confirm: swap now and reopen when done.
        _client.LaunchMacSwapHelper(Godot.OS.GetProcessId(), _stagedAppPath, AppBundlePath, relaunch: true);
        _root.GetTree().Quit(0);
    }

    /// <summary>Called on app exit — apply a staged update without reopening.</summary>
    public void ApplyOnQuitIfReady()
    {
        if (_appliedOnExit || !IsEnabled || Stage != AppUpdateStage.ReadyToInstall) return;
        // The staged bundle must still exist on disk; otherwise the helper is not launched.
        if (_stagedAppPath is null || AppBundlePath is null ||
            !Directory.Exists(_stagedAppPath)) return;

        // Set before launching, so a helper that fails to start is not retried. The failure is
        // only logged because this runs during exit.
        _appliedOnExit = true;
        try
        {
            _client.LaunchMacSwapHelper(Godot.OS.GetProcessId(), _stagedAppPath,
                AppBundlePath, relaunch: false);
        }
        catch (Exception ex)
        {
            GD.PushWarning("[lorrotia] could not schedule update on quit: " + ex.Message);
        }
    }

    private async Task CheckAndStageAsync(bool manual, CancellationToken ct)
    {
        // A second concurrent check returns at once instead of queueing behind the first.
        if (Interlocked.Exchange(ref _checking, 1) != 0) return; // already running

        try
        {
            // Keeps the previously known version visible while checking.
            NotifyMain(AppUpdateStage.Checking, AvailableVersion);
            var manifest = await _client.CheckForUpdateAsync(CurrentVersion, ct);
            if (manifest is null)
            {
                NotifyMain(AppUpdateStage.UpToDate);
                return;
            }

            NotifyMain(AppUpdateStage.Downloading, manifest.Version);
            // The team id read from the running bundle is handed to staging along with the
            // manifest.
            var team = AppBundlePath is not null
                ? UpdateClient.ReadBundleTeamId(AppBundlePath)
                : null;
            _stagedAppPath = await _client.DownloadAndStageAsync(manifest, team, true, ct);
            NotifyMain(AppUpdateStage.ReadyToInstall, manifest.Version,
                whisper: !_whisperedVersion || manual);

            _whisperedVersion = true;
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            GD.PushWarning("[lorrotia] update check failed: " + ex.Message);
            // A failed check keeps the last known version alongside the error message.
            NotifyMain(AppUpdateStage.Failed, AvailableVersion, error: ex.Message);
        }
        finally
        {
            Interlocked.Exchange(ref _checking, 0);
        }
    }

    private void NotifyMain(AppUpdateStage stage, string? version = null,
                            string? error = null, bool whisper = false)
    {
        // Workers call this, so state and the Changed event are applied on the main thread through
        // a deferred call.
        Callable.From(() =>
        {
            Stage = stage;
            AvailableVersion = version ?? "";
            ErrorMessage = error ?? "";
            Changed?.Invoke();
            if (whisper && stage == AppUpdateStage.ReadyToInstall)
                AppShell.Instance?.Whisper(UI.Localization.UiStrings.WhisperUpdateReady(version!));
        }).CallDeferred();
    }

    /// <summary>
    /// The Mac .app bundle we're running from, if any.
    /// </summary>
    private static string? DetectAppBundlePath()
    {
        if (!OperatingSystem.IsMacOS()) return null;

        // OS.GetExecutablePath() for .app exports is the path *inside*
        // the bundle: Foo.app/Contents/MacOS/<binary>. Walk up to the
        // nearest directory ending with ".app".
        var exe = Godot.OS.GetExecutablePath();
        if (string.IsNullOrWhiteSpace(exe)) return null;

        var dir = new DirectoryInfo(exe).Parent; // .../MacOS
        while (dir != null)
        {
            // Skips the Godot editor's own bundle, and requires an Info.plist so that a folder
            // merely named ".app" does not count.
            if (dir.Name.EndsWith(".app", StringComparison.OrdinalIgnoreCase) &&
                !dir.Name.Equals("Godot_mono.app", StringComparison.OrdinalIgnoreCase) &&
                !dir.Name.Equals("Godot.app",      StringComparison.OrdinalIgnoreCase) &&
                File.Exists(Path.Combine(dir.FullName, "Contents", "Info.plist")))
            {
                return dir.FullName;
            }
            dir = dir.Parent;
        }
        return null;
    }
}
