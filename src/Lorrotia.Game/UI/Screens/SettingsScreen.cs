/*
 * Builds the Settings page once in _Ready by appending rows to TopBar, and each control writes its
 * change straight to GameScreen.Root or PlayerSettings. Fill later rewrites the status label with
 * the last turn's timings and adds the background job rows to Body from the game view. The updater
 * row subscribes to Updater.Changed in _Ready and unsubscribes in _ExitTree, and RefreshUpdateRow
 * turns the updater stage into status text and button state. ProviderRow links a provider picker
 * to a model picker, and Choice and OnOff wrap Segmented with a selection callback.
 */
using System;
using System.Globalization;
using System.Linq;
using Lorrotia.Brain.Packs;
using Lorrotia.Brain.Session;
using Lorrotia.Brain.Transport;
using Lorrotia.Brain.Turns;
using Lorrotia.Core.Localization;
using Lorrotia.Core.Views;
using Lorrotia.Game.Boot;
using Lorrotia.Game.UI.Components;
using Lorrotia.Game.UI.Localization;
using Lorrotia.Game.UI.Shell;
using Lorrotia.Game.UI.Theme;
using Godot;

namespace Lorrotia.Game.UI.Screens;

/// The Settings page: language, model routing, background work, reading and visual
/// preferences, the story catalogue, updates, and the runtime monitor. The catalogue
/// and updater rows are per screen instance; everything else reads the shared state.
public partial class SettingsScreen : PageScreen
{
    /// <summary>
    /// Created when the field is initialised so Fill can rewrite its text on every pass. It is
    /// placed in TopBar directly under the model and background work rows.
    /// </summary>
    private readonly Label _now = Ui.Text("", TextStyle.Meta, true);
    /// <summary>
    /// Both update fields stay null when the updater is disabled, and RefreshUpdateRow returns
    /// early in that case.
    /// </summary>
    private Label _updateStatus;
    private Button _updateAction;

    public override void _Ready()
    {
        base._Ready();
        var prefs = PlayerSettings.Current;
        var brain = GameScreen.Root.Brain;
        var providers = Providers.All();

        // Language.
        TopBar.AddChild(Heading(UiStrings.HeadingLanguage));
        TopBar.AddChild(new OptionRow(UiStrings.LanguageLabel,
            UiStrings.LanguageHelp,
            Choice([("en", "English"), ("zh", "简体中文")], Loc.Code(Loc.Current),
                code => GameScreen.Root.SetLanguage(code))));

        // Who tells the story, and whose hand guides it.
        TopBar.AddChild(Heading(UiStrings.HeadingWhoTells));
        TopBar.AddChild(ProviderRow(UiStrings.StorytellerLabel, UiStrings.StorytellerHelp, providers, brain.Storyteller.Provider, brain.Storyteller.Model,
            (p, m) => GameScreen.Root.SetStoryteller(p, m), helper: false));
        TopBar.AddChild(ProviderRow(UiStrings.HelperLabel, UiStrings.HelperHelp, providers, brain.Helper.Provider, brain.Helper.Model,
            (p, m) => GameScreen.Root.SetHelper(p, m), helper: true));
        TopBar.AddChild(new OptionRow(UiStrings.BackgroundWorkLabel, UiStrings.BackgroundWorkHelp,
            OnOff(prefs.BackgroundJobs, on => GameScreen.Root.SetBackgroundJobs(on))));
        TopBar.AddChild(_now);

        // Reading.
        TopBar.AddChild(Heading(UiStrings.HeadingReading));
        // Options are keyed by invariant-culture strings. The current scale is formatted with
        // "0.##", so 1.0 gives "1" and 1.12 gives "1.12", matching the ids. A stored scale such as
        // 1.1 matches none of them.
        TopBar.AddChild(new OptionRow(UiStrings.TextSizeLabel, "",
            Choice([("0.9", UiStrings.SizeSmaller), ("1", UiStrings.SizeNormal), ("1.12", UiStrings.SizeLarger), ("1.25", UiStrings.SizeLargest)],
                prefs.TextScale.ToString("0.##", CultureInfo.InvariantCulture),
                v => PlayerSettings.Update(x => x.TextScale = float.Parse(v, CultureInfo.InvariantCulture)))));
        TopBar.AddChild(new OptionRow(UiStrings.MarginNotesLabel, UiStrings.MarginNotesHelp,
            OnOff(prefs.ShowMarginNotes, on => PlayerSettings.Update(x => x.ShowMarginNotes = on))));
        TopBar.AddChild(new OptionRow(UiStrings.ReduceMotionLabel, UiStrings.ReduceMotionHelp,
            OnOff(prefs.ReduceMotion, on => PlayerSettings.Update(x => x.ReduceMotion = on))));

        // Story catalogue.
        TopBar.AddChild(Heading(UiStrings.HeadingNewStory));
        // The locals declared in each iteration are captured by that pack's button closures, so
        // each button restarts its own pack.
        foreach (var pack in GameScreen.Root.Content.Packs())
        {
            var id = pack.Id;
            var name = pack.Name;
            // Marks the pack that is already loaded, which switches the button text to the
            // begin-again label and adds the this-story tag.
            var current = id == GameScreen.Root.Pack.Id;
            // Nothing restarts until the player confirms. Confirming starts a new story from the
            // pack id and then opens the story page.
            var action = Ui.Button(current ? UiStrings.BeginAgain : UiStrings.BeginHere,
                "Outline",
                () => AppShell.Instance.Confirm(UiStrings.ConfirmRestartTitle(name, current), UiStrings.ConfirmRestartBody, UiStrings.BeginConfirmBtn,
                    () =>
                    {
                        GameScreen.Root.NewStory(id);
                        AppShell.Instance.Open("story");
                    }));
            action.SizeFlagsHorizontal = SizeFlags.ShrinkBegin;
            TopBar.AddChild(new EntryRow(name,
                pack.Manifest.Summary,
                current ? UiStrings.ThisStoryTag : "",
                "").With(Ui.Margin(action, 0, 8, 0, 0)));
        }

        // Write your own opening.
        var customPrompt = new TextEdit
        {
            CustomMinimumSize = new Vector2(0, 96),
            WrapMode = TextEdit.LineWrappingMode.Boundary,
            PlaceholderText = UiStrings.CustomOpeningPlaceholder,
        };
        var customStart = Ui.Button(UiStrings.BeginCustomBtn, "Outline", () =>
        {
            // Trimming means an opening of only whitespace counts as empty, and no confirmation is
            // shown for it.
            var opening = customPrompt.Text.Trim();
            if (opening.Length == 0) return;
            AppShell.Instance.Confirm(UiStrings.ConfirmCustomTitle, UiStrings.ConfirmCustomBody, UiStrings.BeginConfirmBtn,
                () =>
                {
                    GameScreen.Root.NewCustomStory(opening);
                    AppShell.Instance.Open("story");
                });
        });
        customStart.SizeFlagsHorizontal = SizeFlags.ShrinkBegin;
        var customControls = Ui.Column(10, customPrompt, customStart);
        TopBar.AddChild(new EntryRow(UiStrings.CustomOpeningTitle,
            UiStrings.CustomOpeningDesc,
            "", "")
            .With(Ui.Margin(customControls, 0, 8, 0, 0)));
        // When Release is null, a null label is passed on to the saved-after-every-turn text.
        TopBar.AddChild(Ui.Text(UiStrings.SavedAfterEveryTurn(GameScreen.Root.SavePath, GameScreen.Root.Release?.Label), TextStyle.Meta, wrap: true));

        // Updates.
        if (GameScreen.Root.Updater.IsEnabled)
        {
            // The whole updates section, including the Changed subscription, is built only when
            // the updater is enabled.
            TopBar.AddChild(Heading(UiStrings.HeadingUpdates));
            _updateStatus = Ui.Text("", TextStyle.Meta, true);
            _updateStatus.AutowrapMode = TextServer.AutowrapMode.WordSmart;
            _updateAction = Ui.Button(UiStrings.CheckForUpdatesBtn, "Outline", () =>
            {
                // One button does two jobs. Once an update is ready to install it restarts to
                // apply it, and otherwise it starts a check.
                if (GameScreen.Root.Updater.Stage == AppUpdateStage.ReadyToInstall)
                {
                    GameScreen.Root.RestartAndApplyUpdate();
                }
                else
                {
                    GameScreen.Root.CheckForUpdates();
                }
            });
            _updateAction.SizeFlagsHorizontal = SizeFlags.ShrinkBegin;
            TopBar.AddChild(Ui.Column(10, _updateStatus, _updateAction));
            // This handler is removed in _ExitTree. The call below brings the row in line with the
            // updater's current stage straight away.
            GameScreen.Root.Updater.Changed += RefreshUpdateRow;
            RefreshUpdateRow();
        }

        // Runtime — last turn timings and background work, at a glance.
        TopBar.AddChild(Heading(UiStrings.HeadingBackgroundWork));
        Refresh();
    }

    public override void _ExitTree()
    {
        // Removing a handler that was never added does nothing in C#, so this also holds when the
        // updater is disabled.
        if (GameScreen.Root.Updater != null)
            GameScreen.Root.Updater.Changed -= RefreshUpdateRow;
        base._ExitTree();
    }

    private void RefreshUpdateRow()
    {
        if (_updateStatus == null || _updateAction == null) return;
        var u = GameScreen.Root.Updater;
        // Maps the stage to the key UpdateStatusText takes. Any stage not listed falls through to
        // "idle".
        var stage = u.Stage switch
        {
            AppUpdateStage.Checking => "checking",
            AppUpdateStage.UpToDate => "up_to_date",
            AppUpdateStage.Downloading => "downloading",
            AppUpdateStage.ReadyToInstall => "ready",
            AppUpdateStage.Failed => "failed",
            _ => "idle",
        };
        _updateStatus.Text = UiStrings.UpdateStatusText(u.CurrentVersion, stage, u.AvailableVersion);
        _updateAction.Text = u.Stage == AppUpdateStage.ReadyToInstall
            ? UiStrings.RestartToUpdateBtn(u.AvailableVersion)
            : UiStrings.CheckForUpdatesBtn;
        // The button is disabled while checking or downloading, so it cannot be pressed again
        // while that work is running.
        _updateAction.Disabled = u.Stage is AppUpdateStage.Checking or AppUpdateStage.Downloading;
    }

    protected override void Fill(GameView view)
    {
        var last = GameScreen.Root.Session.LastTurn;
        // Timings are shown only when IntentTime is positive. A missing turn, or one with zero
        // IntentTime, passes null for all three times, while its error still goes through.
        var timed = last != null && last.IntentTime.Ticks > 0;
        _now.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        _now.Text = UiStrings.SettingsStatusNow(GameScreen.Root.Session.BrainName, GameScreen.Root.Session.HelperName,
            timed ? last!.TotalTime.TotalSeconds : null,
            timed ? last!.IntentTime.TotalSeconds : null,
            timed ? last!.NarrateTime.TotalSeconds : null, last?.Error);

        var background = view.Background;
        if (background.Working)
        {
            // Current is taken to be non-null whenever Working is true.
            Body.AddChild(Ui.Text(UiStrings.WorkingStatus(background.Current!), TextStyle.Caption, true));
        }
        // With no recent jobs, the idle message is shown and the method returns. A working line
        // added above still stays.
        if (background.Recent.Count == 0)
        {
            Body.AddChild(Ui.Text(UiStrings.BackgroundIdleEmpty, TextStyle.Meta, true));
            return;
        }

        foreach (var job in background.Recent)
        {
            Body.AddChild(new EntryRow(job.Label, job.Detail,
                UiStrings.JobStatusTag(job.Status), $"{job.At:HH:mm:ss} · {job.Seconds:0.0} s"));
        }
    }

    private static Label Heading(string text) => Ui.Text(text, TextStyle.SectionTitle, true);

    private static Control ProviderRow(string label, string help, System.Collections.Generic.IReadOnlyList<ProviderInfo> providers,
        string chosen, string model, Action<string, string> apply, bool helper)
    {
        var models = new Segmented();
        // Lists the provider's default models plus the current one, and Distinct drops the repeat.
        // With defaults [a, b], current b gives a, b, while current c gives a, b, c, so a custom
        // model stays selectable.
        void Rebuild(string provider, string current)
        {
            Ui.Clear(models);
            var options = Providers.Defaults(provider).Models
                .Concat(new[] { current })
                .Distinct();
            foreach (var id in options)
                models.Add(id, id);
            models.Select(current);
        }

        // A tool that is not installed still shows, just explains itself.
        var tools = new Segmented();
        foreach (var p in providers)
        {
            var name = UiStrings.ProviderLabel(p.Id, p.Label);
            // Installed is passed as the third argument, and a tooltip is set only for providers
            // that are not installed.
            tools.Add(p.Id, name, p.Installed, tooltip: p.Installed ? null : UiStrings.NotInstalledTooltip(name));
        }
        tools.Select(chosen);
        // The first build uses the saved model, not the provider default.
        Rebuild(chosen, model);

        // Switching provider takes the helper or default model from that provider's defaults. It
        // rebuilds the model list around that model and applies the pair at once.
        tools.Changed += p =>
        {
            var defaults = Providers.Defaults(p);
            var m = helper ? defaults.HelperModel : defaults.DefaultModel;
            Rebuild(p, m);
            apply(p, m);
        };
        // A model change is applied together with whichever provider is selected at that moment.
        models.Changed += m => apply(tools.Value, m);

        return new OptionRow(label, help, Ui.Column(10, tools, models));
    }

    private static Segmented Choice((string, string)[] options, string selected, Action<string> changed)
    {
        var segmented = new Segmented();
        foreach (var (id, text) in options) segmented.Add(id, text);
        segmented.Select(selected);
        segmented.Changed += changed;
        return segmented;
    }

    /// <summary>
    /// Maps the bool to the "on" and "off" ids and back, so callers work only with bool values.
    /// </summary>
    private static Segmented OnOff(bool on, Action<bool> changed) =>
        Choice([("on", UiStrings.On), ("off", UiStrings.Off)], on ? "on" : "off", v => changed(v == "on"));
}
