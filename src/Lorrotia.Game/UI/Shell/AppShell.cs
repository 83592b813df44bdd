/*
 * Builds the game's root control: a gradient background, a header holding the player identity and
 * the navigation bar above the screen host, and an overlay layer for whispers and confirmation
 * dialogs. On ready it subscribes to the GameRoot view and session events and to settings changes,
 * opens "story", pushes the current view, and only then starts the root and attaches screenshot
 * capture. Each view update rebinds the identity, refreshes the settings marker and forwards the
 * view to the host. Session changes and text-scale or language changes reset the host and replay
 * the current view. The handlers are removed again in _ExitTree.
 */
using System.Linq;
using Godot;
using Lorrotia.Core.Localization;
using Lorrotia.Core.Views;
using Lorrotia.Game.Boot;
using Lorrotia.Game.UI.Components;
using Lorrotia.Game.UI.Screens;
using Lorrotia.Game.UI.Theme;
using static Lorrotia.Game.UI.Components.Ui;

namespace Lorrotia.Game.UI.Shell;

/// <summary>
/// The single long window: playing the world, or configuring it. Exactly
/// one screen is mounted at a time, the background persists under any
/// screen, and whispers and confirmations sit above everything.
/// </summary>
public partial class AppShell : Control
{
    /// <summary>
    /// Assigned in _EnterTree, which runs before _Ready, so code reached from _Ready can already
    /// use it for whispers and confirmations.
    /// </summary>
    public static AppShell Instance { get; private set; } = null!;

    private readonly ScreenHost _host = new ();
    public ScreenHost Host => _host;

    private readonly NavBar _nav = new ();
    private readonly PlayerIdentity _identity = new ();
    private readonly Control _overlay = new ();
    private readonly VBoxContainer _whispers = new ();

    private float _textScale;
    private GameLanguage _language;

    public override void _EnterTree() => Instance = this;

    public override void _Ready()
    {
        SetAnchorsPreset(LayoutPreset.FullRect);
        Theme = ThemeFactory.Build();
        // Scale and language are remembered so OnSettingsChanged can tell whether a change touched
        // them or can be ignored.
        _textScale = PlayerSettings.Current.TextScale;
        _language = Loc.Current;
        SizeDefaultWindow();

        AddChild(Background());
        var column = Column(0, Header(), _host);
        column.SetAnchorsPreset(LayoutPreset.FullRect);
        AddChild(column);
        AddChild(Overlay());

        // Navigation and host stay in sync both ways: picking a nav item opens a screen, and any
        // open, including hotkeys and Open calls, marks that item active.
        _nav.Selected += Open;
        _host.Opened += id => _nav.SetActive(id);

        var root = GameRoot.Instance;
        root.ViewChanged += OnView;
        root.SessionChanged += OnSessionChanged;
        PlayerSettings.Changed += OnSettingsChanged;

        // The story screen is opened before the first OnView so the host has a mounted screen to
        // receive the view. The subscriptions above are in place before root.Begin, so events
        // raised from Begin reach the handlers.
        _host.Open("story");
        OnView(root.View);
        root.Begin();
        DevShots.Attach(this);
    }

    public override void _ExitTree()
    {
        GameRoot.Instance.ViewChanged -= OnView;
        GameRoot.Instance.SessionChanged -= OnSessionChanged;
        PlayerSettings.Changed -= OnSettingsChanged;
    }

    /// <summary>The navigation vocabulary, exposed for whoever needs to move the player.</summary>
    public void Open(string id) => _host.Open(id);

    public void Whisper(string text) =>
        _whispers.AddChild(new Whisper(text));

    public void Confirm(string title, string text, string confirmLabel, System.Action onConfirm) =>
        _overlay.AddChild(new ConfirmDialog(title, text, confirmLabel, onConfirm));

    public override void _ShortcutInput(InputEvent e)
    {
        if (e is not InputEventKey { Pressed: true, Echo: false } key) return;

        // A child count of 1 means the overlay holds only the whispers column and no confirm
        // dialog. Escape then returns to story, unless story is already showing.
        if (key.Keycode == Key.Escape && _overlay.GetChildCount() == 1 && _host.CurrentId != "story")
        {
            Open("story");
            GetViewport().SetInputAsHandled();
            return;
        }

        // The modifier is Command on macOS and Ctrl elsewhere. For example, Ctrl+3 gives Key3 -
        // Key1 + 1 = 3 and opens the first catalog entry whose Hotkey is 3. With no matching entry
        // the event is left unhandled.
        var mac = OS.GetName() == "macOS";
        if (mac ? key.MetaPressed : key.CtrlPressed)
            if (key.Keycode is >= Key.Key1 and <= Key.Key9)
                if (ScreenCatalog.All.FirstOrDefault(s => s.Hotkey == (int)key.Keycode - (int)Key.Key1 + 1) is { } entry)
                {
                    Open(entry.Id);
                    GetViewport().SetInputAsHandled();
                }
    }

    private void SizeDefaultWindow()
    {
        var window = GetWindow();
        window.MinSize = new Vector2I(1100, 680);
        // Headless runs and fullscreen or maximized windows keep only the minimum size.
        if (DisplayServer.GetName() == "headless" || window.Mode != Window.ModeEnum.Windowed) return;

        var usable = DisplayServer.ScreenGetUsableRect(window.CurrentScreen);
        if (usable.Size.X <= 0 || usable.Size.Y <= 0) return;

        // The window is 82% of the usable width at 16:9, clamped to 86% of the usable height. For
        // a 2560x1080 area: width 2099 and height 1181, which exceeds the 929 maximum, so height
        // becomes 929 and width round(929*16/9) = 1652.
        var width = Mathf.RoundToInt(usable.Size.X * 0.82f);
        var height = Mathf.RoundToInt(width * 9f / 16f);
        var maxHeight = Mathf.RoundToInt(usable.Size.Y * 0.86f);
        if (height > maxHeight)
        {
            height = maxHeight;
            width = Mathf.RoundToInt(height * 16f / 9f);
        }

        window.Size = new Vector2I(width, height);
        // Centres the window within the usable rect; the halving is integer division.
        window.Position = usable.Position + (usable.Size - window.Size) / 2;
    }

    private void OnView(GameView view)
    {
        _identity.Bind(view.Identity);
        // The settings item is marked when the newest entry in view.Background.Recent has status
        // "failed". An empty list yields null, so nothing is marked.
        _nav.SetMarked("settings", view.Background.Recent.FirstOrDefault()?.Status == "failed");
        _host.Show(view);
    }

    /// <summary>A new session starts with fresh screens.</summary>
    private void OnSessionChanged()
    {
        // The fresh screens are empty until the current view is pushed again.
        _host.Reset();
        OnView(GameRoot.Instance.View);
    }

    /// <summary>
    /// A theme-affecting setting changes fonts, sizes and spacing. Rebuild the
    /// theme and recreate the screens, while the player stays where they are —
    /// the alternative is asking them to restart to read the words we changed.
    /// </summary>
    private void OnSettingsChanged()
    {
        // An approximate comparison keeps float noise from triggering a rebuild. Settings changes
        // that touch neither scale nor language return here.
        var scaleChanged = !Mathf.IsEqualApprox(_textScale, PlayerSettings.Current.TextScale);
        var languageChanged = _language != Loc.Current;
        if (!scaleChanged && !languageChanged) return;

        _textScale = PlayerSettings.Current.TextScale;
        _language = Loc.Current;
        Theme = ThemeFactory.Build();
        if (languageChanged) _nav.RefreshLabels();
        // The story screen is recreated only when the language changed; a scale-only change passes
        // resetStory false.
        _host.Reset(resetStory: languageChanged);
        OnView(GameRoot.Instance.View);
    }

    private static Control Background()
    {
        var gradient = new Gradient();
        gradient.SetColor(0, Tokens.CanvasTop);
        gradient.SetColor(1, Tokens.CanvasDeep);
        // Stops run top colour at 0, Canvas at 0.64 and deep colour at 1, filling from top to
        // bottom.
        gradient.AddPoint(0.64f, Tokens.Canvas);

        var texture = new TextureRect
        {
            Texture = new GradientTexture2D { Gradient = gradient, FillFrom = new Vector2(0, 0), FillTo = new Vector2(0, 1), Width = 8, Height = 256 },
            ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
            StretchMode = TextureRect.StretchModeEnum.Scale,
            // The gradient is atmosphere. It sits under the UI and never catches it.
            MouseFilter = MouseFilterEnum.Ignore,
        };
        texture.SetAnchorsPreset(LayoutPreset.FullRect);
        return texture;
    }

    private Control Header()
    {
        var bar = new PanelContainer
        {
            CustomMinimumSize = new Vector2(0, Tokens.HeaderHeight),
            MouseFilter = MouseFilterEnum.Pass,
        };
        var barStyle = new StyleBoxFlat
        {
            BgColor = Tokens.Canvas with { A = 0.95f },
            BorderColor = Tokens.HeaderRule,
        };
        barStyle.BorderWidthBottom = 1;
        barStyle.ContentMarginLeft = Tokens.HeaderPadX;
        // The right margin is a fixed 48, unlike the token-based left padding.
        barStyle.ContentMarginRight = 48;
        bar.AddThemeStyleboxOverride("panel", barStyle);

        // The spring pushes the vertical hairline to the right end of the brand group. The 388
        // minimum width keeps the nav starting at the same offset whatever the identity's width.
        var brand = Row(0, _identity, Spring(), new Hairline(vertical: true,
            color: Tokens.LineBright with { A = 0.6f }, length: 56));
        brand.CustomMinimumSize = new Vector2(388, 0);
        brand.Alignment = BoxContainer.AlignmentMode.Center;

        var all = Row(36, brand, _nav);
        all.SizeFlagsVertical = SizeFlags.ExpandFill;
        _nav.SizeFlagsVertical = SizeFlags.Fill;

        bar.AddChild(all);
        return bar;
    }

    private Control Overlay()
    {
        _overlay.SetAnchorsPreset(LayoutPreset.FullRect);
        // The overlay ignores the mouse itself, so clicks on its empty area reach the screens
        // beneath.
        _overlay.MouseFilter = MouseFilterEnum.Ignore;

        _whispers.Alignment = BoxContainer.AlignmentMode.End;
        _whispers.AddThemeConstantOverride("separation", 8);
        _whispers.MouseFilter = MouseFilterEnum.Ignore;
        // Whispers are anchored bottom-centre, 130 px up, and grow upward and to both sides. Newly
        // added whispers append at the bottom of the stack.
        _whispers.SetAnchorsPreset(LayoutPreset.CenterBottom);
        _whispers.GrowHorizontal = GrowDirection.Both;
        _whispers.GrowVertical = GrowDirection.Begin;
        _whispers.OffsetBottom = -130;

        _overlay.AddChild(_whispers);
        return _overlay;
    }
}
