/*
 * Main launcher window. It builds the whole borderless interface in code, keeps it behind a
 * sign-in overlay, and runs sign-in, update checks, telemetry polling, launcher self-update, full
 * client install and game launch through one LauncherEngine instance. Once the window is shown,
 * InitializeCabinetAuthAsync either validates a remembered token or locks to the overlay. A
 * successful sign-in goes through UnlockForCabinetAsync, which hides the overlay, starts the
 * telemetry timer and runs the first update check. The update check, launcher update and client
 * install share _syncCts, each cancelling the one before it, and all three report through
 * UpdateProgressUI. Their results are cached in fields such as _lastManifest and the telemetry
 * values, so ApplyLanguage can redraw every text when the language changes.
 */
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace ArenaPvPLauncher;

/// <summary>
/// All controls are readonly fields assigned once in the constructor. Later methods only change
/// their text, colours, size, position, visibility and enabled state; they never rebuild the
/// layout.
/// </summary>
public sealed class MainForm : Form
{
    /// <summary>
    /// Palette shared by the paint handlers and control setup. Colours built with four arguments
    /// carry an alpha value first (PanelGlass 224, PanelDeep 240, BorderSubtle 30), so they are
    /// translucent; the rest are opaque.
    /// </summary>
    private static readonly Color BgDark = Color.FromArgb(6, 8, 15);
    private static readonly Color BgElev = Color.FromArgb(11, 15, 25);
    private static readonly Color PanelSolid = Color.FromArgb(15, 21, 35);
    private static readonly Color PanelGlass = Color.FromArgb(224, 11, 15, 25);
    private static readonly Color PanelDeep = Color.FromArgb(240, 7, 10, 18);

    // Corporate arena accents
    private static readonly Color BorderBlue = Color.FromArgb(0, 212, 255); // Electric blue structural border
    private static readonly Color AccentGold = Color.FromArgb(240, 190, 79);
    private static readonly Color AccentGoldBright = Color.FromArgb(255, 217, 120);
    private static readonly Color BorderSubtle = Color.FromArgb(30, 255, 255, 255);
    private static readonly Color TextPrimary = Color.FromArgb(241, 245, 249);
    private static readonly Color TextMuted = Color.FromArgb(148, 163, 184);
    private static readonly Color StatusGreen = Color.FromArgb(52, 211, 153);

    // Corporate Omnissiah Duality Accent Colors
    private static readonly Color PureBlue = Color.FromArgb(0, 212, 255);       // Electric Cyan Blue
    private static readonly Color PureBlueBright = Color.FromArgb(92, 228, 255);
    private static readonly Color MutantRed = Color.FromArgb(255, 42, 75);     // Arena Alert Red
    private static readonly Color MutantRedBright = Color.FromArgb(255, 92, 119);

    /// <summary>
    /// Single engine instance used for config storage, port probes, telemetry, sign-in calls,
    /// update sync and installs; every async operation below goes through it.
    /// </summary>
    private readonly LauncherEngine _engine = new();
    /// <summary>
    /// Presence client. It is updated only from the background task started by
    /// TriggerDiscordPresenceUpdate, cleared in FormClosing and disposed in FormClosed.
    /// </summary>
    private readonly DiscordRpcClient _discordRpc = new();
    /// <summary>
    /// Captured once when the form is created and passed unchanged to every TrySetPresence call as
    /// the session start time, so it does not move with each 15-second refresh.
    /// </summary>
    private readonly long _sessionStartUnix = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
    /// <summary>
    /// Loaded in the constructor and written back through _engine.SaveConfig whenever language,
    /// credentials, game folder or settings change. Every handler reads this same object, so edits
    /// are visible to the rest of the window at once.
    /// </summary>
    private LauncherConfig _config;
    /// <summary>
    /// Replaced by every completed update check, including with null when no manifest came back. It
    /// supplies the news, the Discord app id, the client install manifest URL, and the executable
    /// and arguments used to launch the game.
    /// </summary>
    private UpdateManifest? _lastManifest;
    /// <summary>
    /// Non-null only between ShowUpdateBanner and HideUpdateBanner.
    /// DownloadAndApplyLauncherUpdateAsync does nothing while it is null, and ApplyLanguage uses it
    /// to rebuild the banner text.
    /// </summary>
    private LauncherArtifact? _pendingLauncherUpdate;
    /// <summary>
    /// One cancellation source shared by the update check, launcher update and client install. Each
    /// of the three cancels the previous source before creating its own, so starting one stops
    /// whichever was running. The install button, LockToCabinetLogin and FormClosing also cancel
    /// it.
    /// </summary>
    private CancellationTokenSource? _syncCts;
    /// <summary>
    /// True from the start of RunFullClientInstallAsync until ResetInstallButtonStyle. While it is
    /// set, the install button cancels instead of opening the dialog, SetBusyState keeps that
    /// button enabled, and OpenInstallClientDialog returns at once.
    /// </summary>
    private bool _isInstallingClient;
    /// <summary>
    /// Decides whether the play button opens the install dialog or launches the game. It is set
    /// from a disk check at startup and after failures, and from the update check result otherwise.
    /// </summary>
    private bool _clientInstalled;
    /// <summary>
    /// Non-null exactly while the launcher is unlocked. UnlockForCabinetAsync sets it, a refresh in
    /// LaunchGameAsync can replace it, and LockToCabinetLogin clears it.
    /// </summary>
    private CabinetAuthResponse? _cabinetSession;
    /// <summary>
    /// Plain token for the current session, kept in memory for re-validation in LaunchGameAsync and
    /// for the logout call. Only the protected form, or an empty string, is ever written to the
    /// config.
    /// </summary>
    private string _activeCabinetToken = "";
    /// <summary>
    /// Set while a sign-in or saved-session check is in flight. SubmitCabinetLoginAsync returns
    /// early while it is set, and ApplyLanguage leaves the sign-in button's busy text alone.
    /// </summary>
    private bool _isAuthenticating;
    /// <summary>
    /// Telemetry cache filled by RefreshTelemetryAndStatusAsync. The two nullable port results stay
    /// null until the first refresh finishes, and RenderTelemetryDisplay shows placeholders while
    /// either is null.
    /// </summary>
    private TelemetryResponse? _lastTelemetry;
    /// <summary>
    /// Last online player count read from the telemetry widgets. Only the Discord presence uses it,
    /// and it keeps its previous value when a refresh returns no widgets.
    /// </summary>
    private long? _lastOnlineCount;
    private bool? _lastLoginOnline;
    private bool? _lastGameOnline;
    private DateTime? _lastTelemetryCheckTime;
    /// <summary>
    /// Install manifest address used by RunFullClientInstallAsync when the last update manifest
    /// does not name one, so a client can still be installed when no update manifest was received.
    /// </summary>
    private const string DefaultClientInstallUrl = "https://downloads.example/client-install.json";

    // Embedded custom artwork
    private Image? _backdropImage;
    /// <summary>
    /// Artwork filled by LoadEmbeddedArtwork. Any of these may be null when its resource is missing
    /// or fails to load, and the paint code checks for null before drawing. All of them are
    /// disposed in FormClosed.
    /// </summary>
    private Image? _pureCardImage;
    private Image? _mutantCardImage;
    private Image? _roundLogoImage;
    private Icon? _l2Icon;

    /// <summary>
    /// Telemetry poll timer, started by UnlockForCabinetAsync and stopped by LockToCabinetLogin and
    /// on close.
    /// </summary>
    private readonly System.Windows.Forms.Timer _telemetryTimer;
    /// <summary>
    /// Discord refresh timer. It starts when the form is shown and runs whether or not the user is
    /// signed in.
    /// </summary>
    private readonly System.Windows.Forms.Timer _discordTimer;
    /// <summary>
    /// Flag holding 0 or 1, switched with Interlocked; it is 1 while a presence update runs on the
    /// thread pool. A trigger that finds it set is dropped, not queued; the next timer tick picks
    /// up any change.
    /// </summary>
    private int _discordUpdating;
    private readonly ToolTip _toolTip;
    /// <summary>
    /// Header title; each update check that returns a manifest replaces its text with the server
    /// name in upper case.
    /// </summary>
    private readonly KineticBrandTitle _titleLabel;
    private readonly Label _subtitleLabel;
    private readonly Button _navWebsiteBtn;
    private readonly Button _navCabinetBtn;
    private readonly Button _navRankingsBtn;
    private readonly Button _navBossesBtn;
    private readonly Button _navDonateBtn;
    /// <summary>
    /// Flag buttons; ApplyLanguage sets their IsSelected state from the active language.
    /// </summary>
    private readonly LanguageFlagButton _langEnBtn;
    private readonly LanguageFlagButton _langEsBtn;
    /// <summary>
    /// Shows the running version, or the remote version with a trailing '!' while a launcher update
    /// is pending.
    /// </summary>
    private readonly Label _versionBadge;

    // Telemetry
    private readonly Label _telTitleLabel;
    private readonly Label _telOnlineBadge;
    private readonly Label _telLoginBadge;
    private readonly Label _telGameBadge;
    /// <summary>
    /// Hidden until sign-in. It shows the account name and game account count from
    /// UpdateCabinetBadgeText, and clicking it opens the account page.
    /// </summary>
    private readonly Label _cabinetBadgeLabel;
    private readonly Button _cabinetSignOutBtn;
    private readonly Label _telUpdatedLabel;
    private readonly Button _telRefreshBtn;
    private readonly Label _telMetricsLabel;

    // Integrated Authentication Gate
    private readonly Panel _authOverlayPanel;
    private readonly Label _authTitleLabel;
    private readonly Label _authSubLabel;
    private readonly Label _authUserLbl;
    private readonly TextBox _authUserBox;
    private readonly Label _authPassLbl;
    private readonly TextBox _authPassBox;
    private readonly CheckBox _authRememberCheck;
    private readonly GoldActionButton _authSignInBtn;
    private readonly Label _authStatusLabel;
    private readonly Button _authCreateBtn;
    private readonly Button _authSettingsBtn;

    // Banner
    private readonly Panel _updateBannerPanel;
    private readonly Label _updateBannerLabel;
    private readonly Button _updateNowButton;

    /// <summary>
    /// Holds the news box. ShowUpdateBanner and HideUpdateBanner move and resize it to make room
    /// for the banner.
    /// </summary>
    private readonly Panel _newsContainer;
    private readonly Label _newsHeaderLabel;
    private readonly Label _newsSubLabel;
    private readonly RichTextBox _newsBox;

    // Team Showcase Card Controls
    private readonly Label _showTitleLabel;
    private readonly Label _pureSubLabel;
    private readonly Label _mutantSubLabel;
    /// <summary>
    /// Key/value label pairs of the highlight grid, in creation order. ApplyLanguage rewrites them
    /// by index, so their order must match its localized arrays.
    /// </summary>
    private readonly List<(Label Key, Label Val)> _highlightRows = new();
    private readonly Button _fullInfoBtn;
    private readonly Button _buildGuideBtn;

    private readonly Label _statusLabel;
    private readonly Label _detailLabel;
    /// <summary>
    /// Takes UpdateProgressInfo.Percent directly from UpdateProgressUI, and is set to 0 or 100 when
    /// an update check ends.
    /// </summary>
    private readonly GoldProgressBar _progressBar;
    /// <summary>
    /// Enabled only through SetBusyState with canPlay true. It starts disabled, so it cannot be
    /// used before sign-in and the first finished update check.
    /// </summary>
    private readonly GoldActionButton _playButton;
    private readonly Button _checkButton;
    private readonly Button _settingsButton;
    private readonly Button _folderBtn;
    private readonly Button _donateShortcutBtn;
    /// <summary>
    /// Doubles as a cancel button while a client install runs; its click handler in the constructor
    /// switches between the two roles.
    /// </summary>
    private readonly Button _installClientButton;

    /// <summary>
    /// Builds the window in a fixed order: config and language, artwork, header, telemetry strip,
    /// update banner, news, showcase, footer and sign-in overlay, then ApplyLanguage, timers and
    /// lifecycle handlers. No network work starts until the Shown event.
    /// </summary>
    public MainForm()
    {
        // Config and language are set before any text is produced, because the window title just
        // below and ApplyLanguage both read LauncherI18n.
        _config = _engine.LoadConfig();
        LauncherI18n.SetLanguage(_config.Language);
        _toolTip = new ToolTip();
        // Artwork must be loaded before the controls are made. The round logo boxes receive
        // _roundLogoImage in their constructors, and the window icon is assigned a few lines down.
        LoadEmbeddedArtwork();

        Text = LauncherI18n.T("ARENA PVP - H5 Launcher", "ARENA PVP - Launcher H5");
        // No system frame, so the window has no native title bar. DragWindow provides moving, and
        // the custom header buttons provide minimize and close.
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.CenterScreen;
        Size = new Size(1180, 740);
        BackColor = BgDark;
        ForeColor = TextPrimary;
        DoubleBuffered = true;
        // Double buffering with all painting done in WM_PAINT reduces flicker when
        // OnPaintBackground redraws the full-window backdrop.
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint, true);
        if (_l2Icon != null) Icon = _l2Icon;

        // === PANEL 1: KINETIC CORPORATE ARSENAL MASTHEAD ===
        var headerPanel = new Panel
        {
            Dock = DockStyle.Top,
            Height = 76,
            BackColor = Color.FromArgb(245, 6, 9, 16)
        };
        // Pressing the left button on the header, logo, title, subtitle or version badge starts a
        // window drag. The nav, language and window buttons do not get this handler, so they stay
        // ordinary buttons.
        headerPanel.MouseDown += DragWindow;
        headerPanel.Paint += (_, e) =>
        {
            var g = e.Graphics;
            // Corporate Electric Pulse Pulse Bar
            using var pulseBrush = new LinearGradientBrush(new Rectangle(0, headerPanel.Height - 2, headerPanel.Width, 2), PureBlue, MutantRed, 0f);
            // Two-pixel strip along the header's bottom edge. The brush rectangle matches the
            // filled strip, so the gradient spans its full width. InterpolationColors replaces the
            // plain blue-to-red blend with five stops: blue at the left, near-white at the centre
            // (0.5) and red at the right. GDI+ requires the positions to start at 0, end at 1 and
            // equal the number of colours.
            var pulseBlend = new ColorBlend
            {
                Colors = [
                    PureBlue,
                    Color.FromArgb(200, 180, 240, 255),
                    Color.FromArgb(220, 255, 255, 255),
                    Color.FromArgb(215, MutantRedBright),
                    MutantRed
                ],
                Positions = [0f, 0.36f, 0.5f, 0.64f, 1f]
            };
            pulseBrush.InterpolationColors = pulseBlend;
            g.FillRectangle(pulseBrush, 0, headerPanel.Height - 2, headerPanel.Width, 2);
        };

        // Round logo
        var roundLogo = new CircularLogoBox(_roundLogoImage)
        {
            Location = new Point(18, 9),
            Size = new Size(58, 58)
        };
        roundLogo.MouseDown += DragWindow;

        // Custom italic kinetic bold title - horizontally expanded to prevent clipping
        _titleLabel = new KineticBrandTitle("ARENA PVP")
        {
            Location = new Point(82, 11),
            Size = new Size(250, 34)
        };
        _titleLabel.MouseDown += DragWindow;

        _subtitleLabel = new Label
        {
            Text = "H5  //  1+1 SUBSTACK  //  PUREBLOOD VS MUTANT",
            Font = new Font("Segoe UI", 7.8f, FontStyle.Bold),
            ForeColor = TextMuted,
            BackColor = Color.Transparent,
            AutoSize = true,
            Location = new Point(84, 47)
        };
        _subtitleLabel.MouseDown += DragWindow;

        // Top-level Corporate Header Navigation Nav Links
        _navWebsiteBtn = CreateNavButton("WEBSITE", new Point(446, 22), new Size(82, 32));
        // The plain website link is opened unchanged apart from the language parameter that
        // OpenWebsiteUrl adds.
        _navWebsiteBtn.Click += (_, _) => OpenWebsiteUrl(_config.WebsiteUrl);

        _navCabinetBtn = CreateNavButton("CABINET", new Point(534, 22), new Size(86, 32));
        _navCabinetBtn.Click += (_, _) => OpenWebsiteUrl(_config.WebsiteUrl.TrimEnd('/') + "/?tab=account");

        _navRankingsBtn = CreateNavButton("RANKINGS", new Point(626, 22), new Size(90, 32));
        _navRankingsBtn.Click += (_, _) => OpenWebsiteUrl(_config.WebsiteUrl.TrimEnd('/') + "/?tab=rankings");

        _navBossesBtn = CreateNavButton("BOSSES", new Point(722, 22), new Size(78, 32));
        _navBossesBtn.Click += (_, _) => OpenWebsiteUrl(_config.WebsiteUrl.TrimEnd('/') + "/?tab=bosses");

        _navDonateBtn = CreateNavButton("SHOP", new Point(806, 22), new Size(86, 32), highlightAccent: true);
        _navDonateBtn.Click += (_, _) => OpenWebsiteUrl(_config.WebsiteUrl.TrimEnd('/') + "/?tab=donate");

        _langEnBtn = new LanguageFlagButton("en") { Location = new Point(904, 24), Size = new Size(34, 28) };
        // Flag clicks go through SwitchLanguage, which saves the choice and relabels the whole
        // window.
        _langEnBtn.Click += (_, _) => SwitchLanguage("en");
        _toolTip.SetToolTip(_langEnBtn, "English (US)");

        _langEsBtn = new LanguageFlagButton("es") { Location = new Point(942, 24), Size = new Size(34, 28) };
        _langEsBtn.Click += (_, _) => SwitchLanguage("es");
        _toolTip.SetToolTip(_langEsBtn, "Español");

        // Starts with the running version; ShowUpdateBanner and HideUpdateBanner change its text
        // and colour later.
        _versionBadge = new Label
        {
            Text = "v" + LauncherEngine.CurrentVersion,
            Font = new Font("Consolas", 8.5f, FontStyle.Bold),
            ForeColor = StatusGreen,
            BackColor = Color.FromArgb(14, 34, 30),
            TextAlign = ContentAlignment.MiddleCenter,
            AutoSize = false,
            Size = new Size(76, 28),
            Location = new Point(990, 24)
        };
        _versionBadge.Paint += (_, e) =>
        {
            using var versionPen = new Pen(Color.FromArgb(135, StatusGreen), 1f);
            // Width and height are reduced by one because DrawRectangle covers one pixel more than
            // the given size; otherwise the right and bottom edges would fall outside the label.
            e.Graphics.DrawRectangle(versionPen, 0, 0, _versionBadge.Width - 1, _versionBadge.Height - 1);
        };
        _versionBadge.MouseDown += DragWindow;

        // Custom minimize and close buttons replace the missing native frame; Close runs the
        // FormClosing cleanup set up below.
        var minBtn = CreateHeaderButton("-", new Point(1084, 20));
        minBtn.Click += (_, _) => WindowState = FormWindowState.Minimized;

        var closeBtn = CreateHeaderButton("X", new Point(1124, 20), isClose: true);
        closeBtn.Click += (_, _) => Close();

        headerPanel.Controls.Add(roundLogo);
        headerPanel.Controls.Add(_titleLabel);
        headerPanel.Controls.Add(_subtitleLabel);
        headerPanel.Controls.Add(_navWebsiteBtn);
        headerPanel.Controls.Add(_navCabinetBtn);
        headerPanel.Controls.Add(_navRankingsBtn);
        headerPanel.Controls.Add(_navBossesBtn);
        headerPanel.Controls.Add(_navDonateBtn);
        headerPanel.Controls.Add(_langEnBtn);
        headerPanel.Controls.Add(_langEsBtn);
        headerPanel.Controls.Add(_versionBadge);
        headerPanel.Controls.Add(minBtn);
        headerPanel.Controls.Add(closeBtn);

        // Live status strip: badges for the online count and the login and game ports, the sign-in
        // badge and sign-out button, the last-update time, a manual refresh and a one-line metrics
        // summary. Every text here is a placeholder until RenderTelemetryDisplay runs.
        var telemetryPanel = new Panel
        {
            Location = new Point(22, 90),
            Size = new Size(1136, 72),
            BackColor = PanelGlass
        };
        telemetryPanel.Paint += (_, e) => PaintKineticCard(e.Graphics, telemetryPanel.ClientRectangle, PureBlue, leftStripe: true, topStripe: false, chamferTopRight: true);

        _telTitleLabel = new Label
        {
            Text = "●  LIVE TELEMETRY",
            Font = new Font("Segoe UI", 9.4f, FontStyle.Italic | FontStyle.Bold),
            ForeColor = PureBlue,
            BackColor = Color.Transparent,
            AutoSize = true,
            Location = new Point(18, 11)
        };

        _telOnlineBadge = new Label
        {
            Text = "0 ONLINE",
            Font = new Font("Consolas", 8.5f, FontStyle.Bold),
            ForeColor = StatusGreen,
            BackColor = Color.FromArgb(14, 38, 32),
            AutoSize = true,
            Padding = new Padding(8, 2, 8, 2),
            Location = new Point(196, 10)
        };

        _telLoginBadge = new Label
        {
            Text = "LOGIN: ...",
            Font = new Font("Consolas", 8.4f, FontStyle.Bold),
            ForeColor = TextMuted,
            BackColor = Color.FromArgb(18, 24, 38),
            AutoSize = true,
            Padding = new Padding(8, 2, 8, 2),
            Location = new Point(308, 10)
        };

        _telGameBadge = new Label
        {
            Text = "GAME: ...",
            Font = new Font("Consolas", 8.4f, FontStyle.Bold),
            ForeColor = TextMuted,
            BackColor = Color.FromArgb(18, 24, 38),
            AutoSize = true,
            Padding = new Padding(8, 2, 8, 2),
            Location = new Point(422, 10)
        };

        // Fixed 248-pixel width with centred text, so the sign-out button can sit at a fixed
        // position to its right. Both stay hidden until UnlockForCabinetAsync.
        _cabinetBadgeLabel = new Label
        {
            Text = "",
            Font = new Font("Segoe UI", 8.3f, FontStyle.Bold),
            ForeColor = PureBlueBright,
            BackColor = Color.FromArgb(10, 28, 42),
            AutoSize = false,
            TextAlign = ContentAlignment.MiddleCenter,
            Size = new Size(248, 22),
            Location = new Point(536, 10),
            Cursor = Cursors.Hand,
            Visible = false
        };
        _cabinetBadgeLabel.Paint += (_, e) =>
        {
            using var badgePen = new Pen(Color.FromArgb(145, PureBlue), 1f);
            e.Graphics.DrawRectangle(badgePen, 0, 0, _cabinetBadgeLabel.Width - 1, _cabinetBadgeLabel.Height - 1);
        };
        _cabinetBadgeLabel.Click += (_, _) => OpenWebsiteUrl(_config.WebsiteUrl.TrimEnd('/') + "/?tab=account");

        _cabinetSignOutBtn = new Button
        {
            Text = "SIGN OUT",
            Font = new Font("Segoe UI", 7.8f, FontStyle.Bold),
            ForeColor = MutantRedBright,
            BackColor = Color.FromArgb(36, 13, 20),
            FlatStyle = FlatStyle.Flat,
            Size = new Size(78, 24),
            Location = new Point(790, 9),
            Cursor = Cursors.Hand,
            Visible = false
        };
        _cabinetSignOutBtn.FlatAppearance.BorderColor = Color.FromArgb(155, MutantRed);
        _cabinetSignOutBtn.FlatAppearance.MouseOverBackColor = Color.FromArgb(65, 18, 28);
        _cabinetSignOutBtn.Click += async (_, _) => await SignOutCabinetAsync();

        // Placeholder matching the 15-minute timer; RenderTelemetryDisplay later replaces it with
        // the check time.
        _telUpdatedLabel = new Label
        {
            Text = "Auto 15m",
            Font = new Font("Segoe UI", 8.2f),
            ForeColor = TextMuted,
            BackColor = Color.Transparent,
            AutoSize = false,
            TextAlign = ContentAlignment.MiddleRight,
            Size = new Size(204, 20),
            Location = new Point(874, 11)
        };

        _telRefreshBtn = new Button
        {
            Text = "↻",
            Font = new Font("Segoe UI", 10.5f, FontStyle.Bold),
            ForeColor = PureBlue,
            BackColor = Color.FromArgb(15, 23, 38),
            FlatStyle = FlatStyle.Flat,
            Size = new Size(32, 24),
            Location = new Point(1088, 9),
            Cursor = Cursors.Hand
        };
        _telRefreshBtn.FlatAppearance.BorderColor = Color.FromArgb(120, PureBlue);
        _telRefreshBtn.FlatAppearance.MouseOverBackColor = Color.FromArgb(18, 42, 62);
        // Manual refresh runs the same probes and fetch as the timer, without restarting the
        // timer.
        _telRefreshBtn.Click += async (_, _) => await RefreshTelemetryAndStatusAsync();

        _telMetricsLabel = new Label
        {
            Text = "Connecting to Arena PVP telemetry (Accounts  |  Players  |  1+1 Builds  |  PvP/PK  |  Grand Bosses  |  Clans)...",
            Font = new Font("Segoe UI", 9.1f, FontStyle.Regular),
            ForeColor = TextPrimary,
            BackColor = Color.Transparent,
            AutoSize = false,
            Size = new Size(1100, 22),
            Location = new Point(18, 41)
        };

        telemetryPanel.Controls.Add(_telTitleLabel);
        telemetryPanel.Controls.Add(_telOnlineBadge);
        telemetryPanel.Controls.Add(_telLoginBadge);
        telemetryPanel.Controls.Add(_telGameBadge);
        telemetryPanel.Controls.Add(_cabinetBadgeLabel);
        telemetryPanel.Controls.Add(_cabinetSignOutBtn);
        telemetryPanel.Controls.Add(_telUpdatedLabel);
        telemetryPanel.Controls.Add(_telRefreshBtn);
        telemetryPanel.Controls.Add(_telMetricsLabel);

        // === PANEL: LAUNCHER UPDATE BANNER ===
        _updateBannerPanel = new Panel
        {
            Location = new Point(22, 176),
            Size = new Size(766, 44),
            BackColor = Color.FromArgb(236, 10, 34, 30),
            Visible = false
        };
        // Banner hidden at startup, placed at the news panel's spot (y 176). ShowUpdateBanner
        // pushes the news panel down by 54 pixels (the banner's 44 plus a 10-pixel gap) to y 230
        // and shortens it from 412 to 358, so its bottom edge stays at 588. HideUpdateBanner
        // restores the original values.
        _updateBannerPanel.Paint += (_, e) => PaintKineticCard(e.Graphics, _updateBannerPanel.ClientRectangle, StatusGreen, leftStripe: true, topStripe: false, chamferTopRight: false);

        _updateBannerLabel = new Label
        {
            Text = "NEW LAUNCHER VERSION READY FOR DOWNLOAD!",
            Font = new Font("Segoe UI", 9.3f, FontStyle.Bold),
            ForeColor = Color.FromArgb(236, 255, 244),
            BackColor = Color.Transparent,
            AutoSize = false,
            TextAlign = ContentAlignment.MiddleLeft,
            Size = new Size(574, 42),
            Location = new Point(16, 1)
        };

        _updateNowButton = new Button
        {
            Text = "DOWNLOAD & UPDATE",
            Font = new Font("Segoe UI", 8.6f, FontStyle.Bold),
            ForeColor = Color.FromArgb(4, 19, 34),
            BackColor = PureBlue,
            FlatStyle = FlatStyle.Flat,
            Size = new Size(160, 30),
            Location = new Point(594, 7),
            Cursor = Cursors.Hand
        };
        _updateNowButton.FlatAppearance.BorderSize = 0;
        _updateNowButton.FlatAppearance.MouseOverBackColor = PureBlueBright;
        // Downloads the pending launcher version; the handler returns at once when no update is
        // pending.
        _updateNowButton.Click += async (_, _) => await DownloadAndApplyLauncherUpdateAsync();

        _updateBannerPanel.Controls.Add(_updateBannerLabel);
        _updateBannerPanel.Controls.Add(_updateNowButton);

        // Default geometry used while no banner is shown; ShowUpdateBanner shifts and shortens it.
        _newsContainer = new Panel
        {
            Location = new Point(22, 176),
            Size = new Size(766, 412),
            BackColor = PanelGlass
        };
        _newsContainer.Paint += (_, e) => PaintKineticCard(e.Graphics, _newsContainer.ClientRectangle, PureBlue, leftStripe: false, topStripe: true, chamferTopRight: true);

        var newsIndex = new Label
        {
            Text = "01 //",
            Font = new Font("Consolas", 10.5f, FontStyle.Bold),
            ForeColor = PureBlue,
            BackColor = Color.Transparent,
            AutoSize = true,
            Location = new Point(20, 17)
        };

        _newsHeaderLabel = new Label
        {
            Text = "ANNOUNCEMENTS & PATCH NOTES",
            Font = new Font("Segoe UI", 12f, FontStyle.Italic | FontStyle.Bold),
            ForeColor = Color.White,
            BackColor = Color.Transparent,
            AutoSize = true,
            Location = new Point(72, 14)
        };

        _newsSubLabel = new Label
        {
            Text = "Latest Realm Changelogs & Launcher Updates",
            Font = new Font("Segoe UI", 8.5f),
            ForeColor = TextMuted,
            BackColor = Color.Transparent,
            AutoSize = true,
            Location = new Point(22, 41)
        };

        // Read-only rich text, so RenderNews can colour and size each part of a news entry. The
        // initial text stays until a manifest arrives or ApplyLanguage replaces it.
        _newsBox = new RichTextBox
        {
            Location = new Point(20, 66),
            Size = new Size(726, 328),
            BackColor = Color.FromArgb(8, 12, 21),
            ForeColor = TextPrimary,
            BorderStyle = BorderStyle.None,
            ReadOnly = true,
            Font = new Font("Segoe UI", 9.8f),
            Text = "Connecting to Arena PVP update server..."
        };

        _newsContainer.Controls.Add(newsIndex);
        _newsContainer.Controls.Add(_newsHeaderLabel);
        _newsContainer.Controls.Add(_newsSubLabel);
        _newsContainer.Controls.Add(_newsBox);

        // === CORPORATE KINETIC 1+1 OMNISSAIAH HIGHLANDERS CONCLAVE SHOWCASE ===
        var showcasePanel = new Panel
        {
            Location = new Point(804, 176),
            Size = new Size(354, 412),
            BackColor = PanelGlass
        };
        showcasePanel.Paint += (_, e) => PaintKineticCard(e.Graphics, showcasePanel.ClientRectangle, MutantRed, leftStripe: false, topStripe: true, chamferTopRight: true);

        var showIndex = new Label
        {
            Text = "02 //",
            Font = new Font("Consolas", 10.5f, FontStyle.Bold),
            ForeColor = MutantRed,
            BackColor = Color.Transparent,
            AutoSize = true,
            Location = new Point(18, 17)
        };
        _showTitleLabel = new Label
        {
            Text = "BLOODLINE REALM",
            Font = new Font("Segoe UI", 12f, FontStyle.Italic | FontStyle.Bold),
            ForeColor = Color.White,
            BackColor = Color.Transparent,
            AutoSize = true,
            Location = new Point(70, 14)
        };

        // SIDE BY SIDE WIDE CARDS FOR PROPORTIONS 85/80 VS 85/85
        var pureCard = new Panel
        {
            Location = new Point(18, 46),
            Size = new Size(154, 68),
            BackColor = Color.FromArgb(10, 22, 36)
        };
        pureCard.Paint += (_, e) =>
        {
            var g = e.Graphics;
            g.InterpolationMode = InterpolationMode.HighQualityBicubic;
            // The card image is stretched to the card's rectangle without keeping its aspect
            // ratio. Without an image the card shows only its back colour, accent bar and border.
            if (_pureCardImage != null)
                g.DrawImage(_pureCardImage, new Rectangle(0, 0, pureCard.Width, pureCard.Height));

            using var topPureAccent = new SolidBrush(PureBlue);
            g.FillRectangle(topPureAccent, 0, 0, pureCard.Width, 3);
            using var pureBorderPen = new Pen(Color.FromArgb(150, PureBlue), 1f);
            g.DrawRectangle(pureBorderPen, 0, 0, pureCard.Width - 1, pureCard.Height - 1);
        };

        pureCard.Controls.Add(new Label
        {
            Text = "PUREBLOOD",
            Font = new Font("Segoe UI", 9.6f, FontStyle.Bold | FontStyle.Italic),
            ForeColor = PureBlue,
            BackColor = Color.Transparent,
            AutoSize = true,
            Location = new Point(10, 10)
        });
        // Kept in a field so ApplyLanguage can translate it; the title label beside it is
        // anonymous because its text never changes.
        _pureSubLabel = new Label
        {
            Text = "85 / 85  Same-Race\n212 Dual-Class Builds",
            Font = new Font("Segoe UI", 7.9f, FontStyle.Bold),
            ForeColor = TextPrimary,
            BackColor = Color.Transparent,
            AutoSize = true,
            Location = new Point(10, 31)
        };
        pureCard.Controls.Add(_pureSubLabel);

        var mutantCard = new Panel
        {
            Location = new Point(182, 46),
            Size = new Size(154, 68),
            BackColor = Color.FromArgb(36, 12, 18)
        };
        mutantCard.Paint += (_, e) =>
        {
            var g = e.Graphics;
            g.InterpolationMode = InterpolationMode.HighQualityBicubic;
            if (_mutantCardImage != null)
                g.DrawImage(_mutantCardImage, new Rectangle(0, 0, mutantCard.Width, mutantCard.Height));

            using var topMutantGlow = new SolidBrush(MutantRed);
            g.FillRectangle(topMutantGlow, 0, 0, mutantCard.Width, 3);
            using var mutantBorderPen = new Pen(Color.FromArgb(155, MutantRed), 1f);
            g.DrawRectangle(mutantBorderPen, 0, 0, mutantCard.Width - 1, mutantCard.Height - 1);
        };

        mutantCard.Controls.Add(new Label
        {
            Text = "MUTANT",
            Font = new Font("Segoe UI", 9.6f, FontStyle.Bold | FontStyle.Italic),
            ForeColor = MutantRedBright,
            BackColor = Color.Transparent,
            AutoSize = true,
            Location = new Point(10, 10)
        });
        _mutantSubLabel = new Label
        {
            Text = "85 / 80  Cross-Race\n722 Dual-Class Builds",
            Font = new Font("Segoe UI", 7.9f, FontStyle.Bold),
            ForeColor = TextPrimary,
            BackColor = Color.Transparent,
            AutoSize = true,
            Location = new Point(10, 31)
        };
        mutantCard.Controls.Add(_mutantSubLabel);

        showcasePanel.Controls.Add(showIndex);
        showcasePanel.Controls.Add(_showTitleLabel);
        showcasePanel.Controls.Add(pureCard);
        showcasePanel.Controls.Add(mutantCard);

        // Champion Highlights Grid
        (string keyEn, string valEn, Color valColor)[] highlights = [
            ("XP / SP Rates", "x100", AccentGoldBright),
            ("Adena Rate", "x50", AccentGoldBright),
            ("Crafting Materials", "x15 (x5 Chance, x3 Qty)", TextPrimary),
            ("Drop & Spoil / Bosses", "x10 Mob  |  x4 Raid", TextPrimary),
            ("Max Enchant Cap", "+10 (Fair Play)", StatusGreen),
            ("Retail Buff Slots", "20+4 / 12 (0-Slot Triggers)", TextPrimary),
            ("Auto-Farm Starter", "7 Days FREE Unlimited", PureBlue),
            ("Automated PvP Events", "TvT / CtF / DM (Every 2h)", MutantRedBright)
        ];

        // Rows start at y 126, below the two cards (46 + 68 plus a 12-pixel gap), and advance by
        // 29, one pixel more than the 28-pixel row height. With eight rows the last one starts at
        // 329 and ends at 357, clear of the buttons at y 368. Each row keeps its colour from the
        // table, but ApplyLanguage overwrites all key and value texts before the form is shown.
        int rowY = 126;
        foreach (var (keyEn, valEn, valColor) in highlights)
        {
            var rowPanel = new Panel
            {
                Location = new Point(18, rowY),
                Size = new Size(318, 28),
                BackColor = Color.FromArgb(155, 11, 16, 28)
            };
            rowPanel.Paint += (_, e) =>
            {
                using var rowPen = new Pen(BorderSubtle, 1f);
                // Only a bottom hairline is drawn, separating each row from the next.
                e.Graphics.DrawLine(rowPen, 0, rowPanel.Height - 1, rowPanel.Width, rowPanel.Height - 1);
            };

            var keyLabel = new Label
            {
                Text = keyEn,
                Font = new Font("Segoe UI", 8.5f),
                ForeColor = TextMuted,
                BackColor = Color.Transparent,
                AutoSize = true,
                Location = new Point(10, 6)
            };
            var valLabel = new Label
            {
                Text = valEn,
                Font = new Font("Segoe UI", 8.5f, FontStyle.Bold),
                ForeColor = valColor,
                BackColor = Color.Transparent,
                AutoSize = false,
                TextAlign = ContentAlignment.MiddleRight,
                Size = new Size(176, 22),
                Location = new Point(132, 3)
            };
            rowPanel.Controls.Add(keyLabel);
            rowPanel.Controls.Add(valLabel);

            // Stored in creation order, which ApplyLanguage relies on.
            _highlightRows.Add((keyLabel, valLabel));
            showcasePanel.Controls.Add(rowPanel);
            rowY += 29;
        }

        // Both showcase buttons open website tabs, with the language parameter added.
        _fullInfoBtn = CreateSecondaryButton("SERVER INFO", new Point(18, 368), new Size(154, 30), PureBlue);
        _fullInfoBtn.Click += (_, _) => OpenWebsiteUrl(_config.WebsiteUrl.TrimEnd('/') + "/?tab=serverinfo");

        _buildGuideBtn = CreateSecondaryButton("1+1 BUILD GUIDE", new Point(182, 368), new Size(154, 30), MutantRed);
        _buildGuideBtn.Click += (_, _) => OpenWebsiteUrl(_config.WebsiteUrl.TrimEnd('/') + "/?tab=classes");

        showcasePanel.Controls.Add(_fullInfoBtn);
        showcasePanel.Controls.Add(_buildGuideBtn);

        // === BOTTOM CLASH CONCLAVE CONTROL DIRECTIVE BAR ===
        var footerPanel = new Panel
        {
            Location = new Point(22, 602),
            Size = new Size(1136, 118),
            BackColor = PanelDeep
        };
        footerPanel.Paint += (_, e) => PaintClashCard(e.Graphics, footerPanel.ClientRectangle);

        _statusLabel = new Label
        {
            Text = "Initializing...",
            Font = new Font("Segoe UI", 10.5f, FontStyle.Bold),
            ForeColor = Color.White,
            BackColor = Color.Transparent,
            AutoSize = false,
            Size = new Size(804, 24),
            Location = new Point(20, 12)
        };

        _detailLabel = new Label
        {
            Text = "",
            Font = new Font("Segoe UI", 8.8f),
            ForeColor = TextMuted,
            BackColor = Color.Transparent,
            AutoSize = false,
            Size = new Size(804, 20),
            Location = new Point(20, 36)
        };

        _progressBar = new GoldProgressBar
        {
            Location = new Point(20, 60),
            Size = new Size(804, 15)
        };

        _settingsButton = CreateSecondaryButton("SETTINGS", new Point(20, 82), new Size(116, 28));
        _settingsButton.Click += (_, _) => OpenSettingsDialog();

        // FILE CHECK reruns the full update check and sync, cancelling any operation still holding
        // _syncCts.
        _checkButton = CreateSecondaryButton("FILE CHECK", new Point(146, 82), new Size(134, 28));
        _checkButton.Click += async (_, _) => await RunUpdateCheckAsync();

        _folderBtn = CreateSecondaryButton("GAME FOLDER", new Point(290, 82), new Size(146, 28));
        _folderBtn.Click += (_, _) => OpenGameFolder();

        _donateShortcutBtn = CreateSecondaryButton("ARENA SHOP", new Point(446, 82), new Size(164, 28), MutantRed);
        _donateShortcutBtn.Click += (_, _) => OpenWebsiteUrl(_config.WebsiteUrl.TrimEnd('/') + "/?tab=donate");

        // Colour overrides on top of CreateSecondaryButton; ResetInstallButtonStyle restores them
        // after an install ends.
        _installClientButton = CreateSecondaryButton("INSTALL FULL CLIENT", new Point(620, 82), new Size(204, 28), PureBlue);
        _installClientButton.ForeColor = PureBlueBright;
        _installClientButton.FlatAppearance.BorderColor = Color.FromArgb(155, PureBlue);
        // One button, two roles. During an install it cancels _syncCts, which
        // RunFullClientInstallAsync reports as a pause; otherwise it opens the install dialog.
        _installClientButton.Click += (_, _) =>
        {
            if (_isInstallingClient)
                _syncCts?.Cancel();
            else
                OpenInstallClientDialog();
        };

        // Initial disk check of the configured game folder picks the play button's first label;
        // later update checks and installs keep the flag current.
        _clientInstalled = LauncherEngine.IsFullClientInstalled(_config.GameDirectory);

        // Starts disabled; it becomes enabled only after sign-in, when an operation finishes with
        // canPlay true.
        _playButton = new GoldActionButton
        {
            Text = _clientInstalled ? "PLAY NOW" : "INSTALL CLIENT",
            Size = new Size(276, 86),
            Location = new Point(842, 16),
            Enabled = false
        };
        _playButton.Click += async (_, _) =>
        {
            // Without a detected client the play button acts as an install shortcut. With one, it
            // goes through the session and account checks in LaunchGameAsync.
            if (!_clientInstalled)
                OpenInstallClientDialog();
            else
                await LaunchGameAsync();
        };

        footerPanel.Controls.Add(_statusLabel);
        footerPanel.Controls.Add(_detailLabel);
        footerPanel.Controls.Add(_progressBar);
        footerPanel.Controls.Add(_settingsButton);
        footerPanel.Controls.Add(_checkButton);
        footerPanel.Controls.Add(_folderBtn);
        footerPanel.Controls.Add(_donateShortcutBtn);
        footerPanel.Controls.Add(_installClientButton);
        footerPanel.Controls.Add(_playButton);

        // Overlay fills the window below the 76-pixel header and leaves 2 pixels on the left,
        // right and bottom for the gradient border drawn in OnPaint: 2 + 1176 + 2 = 1180 wide, and
        // 76 + 662 = 738 of 740 high. It starts visible, so nothing under it can be used before
        // sign-in.
        _authOverlayPanel = new Panel
        {
            Location = new Point(2, 76),
            Size = new Size(1176, 662),
            BackColor = Color.FromArgb(204, BgDark),
            Visible = true
        };
        // Card centred horizontally in the overlay: (1176 - 460) / 2 = 358.
        var authCard = new Panel
        {
            Location = new Point(358, 76),
            Size = new Size(460, 492),
            BackColor = PanelDeep
        };
        authCard.Paint += (_, e) => PaintClashCard(e.Graphics, authCard.ClientRectangle);

        var authLogoCenter = new CircularLogoBox(_roundLogoImage)
        {
            Location = new Point(188, 20),
            Size = new Size(84, 84)
        };

        _authTitleLabel = new Label
        {
            Text = "CABINET SIGN IN",
            Font = new Font("Segoe UI", 16f, FontStyle.Italic | FontStyle.Bold),
            ForeColor = Color.White,
            BackColor = Color.Transparent,
            AutoSize = false,
            TextAlign = ContentAlignment.MiddleCenter,
            Size = new Size(420, 32),
            Location = new Point(20, 110)
        };

        _authSubLabel = new Label
        {
            Text = "Sign in with your Arena PVP Website Cabinet account\nto unlock the launcher, updates, and game client.",
            Font = new Font("Segoe UI", 8.8f),
            ForeColor = TextMuted,
            BackColor = Color.Transparent,
            AutoSize = false,
            TextAlign = ContentAlignment.MiddleCenter,
            Size = new Size(420, 36),
            Location = new Point(20, 144)
        };

        _authUserLbl = new Label
        {
            Text = "CABINET USERNAME OR EMAIL",
            Font = new Font("Segoe UI", 8.2f, FontStyle.Bold),
            ForeColor = PureBlue,
            BackColor = Color.Transparent,
            AutoSize = true,
            Location = new Point(34, 192)
        };
        _authUserBox = new TextBox
        {
            Text = _config.CabinetUsername,
            Font = new Font("Segoe UI", 10.5f),
            BackColor = Color.FromArgb(11, 16, 28),
            ForeColor = TextPrimary,
            BorderStyle = BorderStyle.FixedSingle,
            Location = new Point(34, 214),
            Size = new Size(392, 28)
        };

        _authPassLbl = new Label
        {
            Text = "CABINET PASSWORD",
            Font = new Font("Segoe UI", 8.2f, FontStyle.Bold),
            ForeColor = PureBlue,
            BackColor = Color.Transparent,
            AutoSize = true,
            Location = new Point(34, 254)
        };
        _authPassBox = new TextBox
        {
            Font = new Font("Segoe UI", 10.5f),
            BackColor = Color.FromArgb(11, 16, 28),
            ForeColor = TextPrimary,
            BorderStyle = BorderStyle.FixedSingle,
            UseSystemPasswordChar = true,
            Location = new Point(34, 276),
            Size = new Size(392, 28)
        };
        // Enter submits from the password box. SuppressKeyPress keeps the key from reaching the
        // single-line text box, which would otherwise beep.
        _authPassBox.KeyDown += async (_, e) =>
        {
            if (e.KeyCode == Keys.Enter)
            {
                e.SuppressKeyPress = true;
                await SubmitCabinetLoginAsync();
            }
        };
        // Enter in the user box moves to the password box while that is empty, and submits once
        // both are filled.
        _authUserBox.KeyDown += async (_, e) =>
        {
            if (e.KeyCode == Keys.Enter)
            {
                e.SuppressKeyPress = true;
                if (string.IsNullOrWhiteSpace(_authPassBox.Text)) _authPassBox.Focus();
                else await SubmitCabinetLoginAsync();
            }
        };

        // Pre-checked from the saved preference; SubmitCabinetLoginAsync stores the box's state on
        // each successful sign-in.
        _authRememberCheck = new CheckBox
        {
            Text = "Keep me signed in on this PC",
            Font = new Font("Segoe UI", 8.8f),
            ForeColor = TextPrimary,
            BackColor = Color.Transparent,
            Checked = _config.RememberCabinet,
            Location = new Point(34, 314),
            Size = new Size(392, 22)
        };

        // Stays enabled except while a sign-in or saved-session check runs.
        _authSignInBtn = new GoldActionButton
        {
            Text = "SIGN IN",
            Font = new Font("Segoe UI", 13.5f, FontStyle.Italic | FontStyle.Bold),
            Location = new Point(34, 346),
            Size = new Size(392, 48),
            Enabled = true
        };
        _authSignInBtn.Click += async (_, _) => await SubmitCabinetLoginAsync();

        // Error and progress line of the sign-in card. LockToCabinetLogin shows it muted for an
        // empty message and red otherwise.
        _authStatusLabel = new Label
        {
            Text = "",
            Font = new Font("Segoe UI", 8.6f, FontStyle.Bold),
            ForeColor = MutantRedBright,
            BackColor = Color.Transparent,
            AutoSize = false,
            TextAlign = ContentAlignment.MiddleCenter,
            Size = new Size(392, 34),
            Location = new Point(34, 400)
        };

        // Accounts are created on the website, so this button only opens the account tab.
        _authCreateBtn = CreateSecondaryButton("CREATE ACCOUNT", new Point(34, 442), new Size(222, 30), MutantRed);
        _authCreateBtn.Click += (_, _) => OpenWebsiteUrl(_config.WebsiteUrl.TrimEnd('/') + "/?tab=account");

        // Settings stay reachable while locked, so a wrong website URL can be changed before
        // signing in.
        _authSettingsBtn = CreateSecondaryButton("SETTINGS", new Point(266, 442), new Size(160, 30));
        _authSettingsBtn.Click += (_, _) => OpenSettingsDialog();

        authCard.Controls.Add(authLogoCenter);
        authCard.Controls.Add(_authTitleLabel);
        authCard.Controls.Add(_authSubLabel);
        authCard.Controls.Add(_authUserLbl);
        authCard.Controls.Add(_authUserBox);
        authCard.Controls.Add(_authPassLbl);
        authCard.Controls.Add(_authPassBox);
        authCard.Controls.Add(_authRememberCheck);
        authCard.Controls.Add(_authSignInBtn);
        authCard.Controls.Add(_authStatusLabel);
        authCard.Controls.Add(_authCreateBtn);
        authCard.Controls.Add(_authSettingsBtn);

        _authOverlayPanel.Controls.Add(authCard);

        // The overlay is added last and raised with BringToFront, so it draws above every panel,
        // including the update banner when that appears later.
        Controls.Add(headerPanel);
        Controls.Add(telemetryPanel);
        Controls.Add(_updateBannerPanel);
        Controls.Add(_newsContainer);
        Controls.Add(showcasePanel);
        Controls.Add(footerPanel);
        Controls.Add(_authOverlayPanel);
        _authOverlayPanel.BringToFront();

        // Runs once every control exists, because it touches almost every field. When Spanish is
        // active, it also replaces the English literals set above.
        ApplyLanguage();

        // 900000 ms is 15 minutes. The timer is not started here; UnlockForCabinetAsync starts it
        // and LockToCabinetLogin stops it.
        _telemetryTimer = new System.Windows.Forms.Timer { Interval = 900000 };
        _telemetryTimer.Tick += async (_, _) => await RefreshTelemetryAndStatusAsync();

        // Presence is refreshed every 15 seconds, whether or not anyone is signed in.
        _discordTimer = new System.Windows.Forms.Timer { Interval = 15000 };
        _discordTimer.Tick += (_, _) => TriggerDiscordPresenceUpdate();

        // Network work starts only after the window is on screen, so the overlay's 'verifying'
        // text is visible while a saved session is checked.
        Shown += async (_, _) =>
        {
            _discordTimer.Start();
            TriggerDiscordPresenceUpdate();
            await InitializeCabinetAuthAsync();
        };
        // Stops work before the form goes away: cancels whatever holds _syncCts, stops both timers
        // and clears the Discord presence. Disposal follows in FormClosed.
        FormClosing += (_, _) => { _syncCts?.Cancel(); _telemetryTimer.Stop(); _discordTimer.Stop(); _discordRpc.ClearPresence(); };
        // Releases the timers, presence client, tooltip and all loaded artwork once the window has
        // closed.
        FormClosed += (_, _) =>
        {
            _telemetryTimer.Dispose();
            _discordTimer.Dispose();
            _discordRpc.Dispose();
            _toolTip.Dispose();
            _backdropImage?.Dispose();
            _pureCardImage?.Dispose();
            _mutantCardImage?.Dispose();
            _roundLogoImage?.Dispose();
            _l2Icon?.Dispose();
        };
    }

    /// <summary>
    /// Fills the four image fields and the icon from embedded resources. Names are matched by
    /// suffix, ignoring case, because manifest resource names carry a namespace and folder prefix
    /// in front of the file name.
    /// </summary>
    private void LoadEmbeddedArtwork()
    {
        var asm = System.Reflection.Assembly.GetExecutingAssembly();
        string[] resources = asm.GetManifestResourceNames();
        _backdropImage = LoadImageFromResources("bg-castle-fortress.jpg", asm, resources);
        _pureCardImage = LoadImageFromResources("pure-card-bg.jpg", asm, resources);
        _mutantCardImage = LoadImageFromResources("mutant-card-bg.jpg", asm, resources);
        _roundLogoImage = LoadImageFromResources("arena-round-logo.png", asm, resources);

        // The icon is loaded separately because it needs an Icon rather than an Image. A missing
        // or unreadable resource leaves _l2Icon null, and the form keeps its default icon.
        string? iconRes = resources.FirstOrDefault(r => r.EndsWith("l2.ico", StringComparison.OrdinalIgnoreCase));
        if (iconRes != null)
        {
            try
            {
                using var stream = asm.GetManifestResourceStream(iconRes);
                if (stream != null)
                    _l2Icon = new Icon(stream);
            }
            catch { /* ignore */ }
        }
    }

    /// <summary>
    /// Returns the first resource whose name ends with fileName. It returns null when no name
    /// matches, the stream is missing or decoding throws; callers treat null as having no artwork.
    /// </summary>
    private static Image? LoadImageFromResources(string fileName, System.Reflection.Assembly asm, string[] resources)
    {
        string? res = resources.FirstOrDefault(r => r.EndsWith(fileName, StringComparison.OrdinalIgnoreCase));
        if (res == null) return null;
        try
        {
            // The stream stays open: GDI+ reads from it for as long as the image lives.
            var stream = asm.GetManifestResourceStream(res);
            return stream != null ? Image.FromStream(stream) : null;
        }
        catch { return null; }
    }

    /// <summary>
    /// Paints the backdrop: a cover-fitted image darkened by a vertical gradient, or plain BgDark
    /// when there is no image, then one coloured glow on each side.
    /// </summary>
    protected override void OnPaintBackground(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.InterpolationMode = InterpolationMode.HighQualityBicubic;
        g.SmoothingMode = SmoothingMode.AntiAlias;

        if (_backdropImage != null)
        {
            // Draw highly stunning dynamic crop-fitted castle backdrop
            float scale = Math.Max((float)Width / _backdropImage.Width, (float)Height / _backdropImage.Height);
            
            // Cover fit: the larger of the two ratios makes the image fill the whole window, and
            // centring crops the overflow equally. For a 1920x1080 image in the 1180x740 window
            // the ratios are 0.615 and 0.685, so scale is 0.685. The image is drawn 1315x740, and
            // drawX is (1180 - 1315) / 2 = -67, cropping about 67 pixels on each side.
            int drawW = (int)(_backdropImage.Width * scale);
            int drawH = (int)(_backdropImage.Height * scale);
            int drawX = (Width - drawW) / 2;
            int drawY = (Height - drawH) / 2;

            g.DrawImage(_backdropImage, drawX, drawY, drawW, drawH);

            // The 90-degree angle makes the darkening run top to bottom over the whole window.
            using var gradientOverlay = new LinearGradientBrush(
                new Rectangle(0, 0, Width, Height),
                Color.FromArgb(95, BgDark), // Top dark overlay 38% alpha
                Color.FromArgb(165, BgDark), // Bottom dark overlay 65% alpha
                90f);
            g.FillRectangle(gradientOverlay, 0, 0, Width, Height);
        }
        else
        {
            using var fallbackBrush = new SolidBrush(BgDark);
            g.FillRectangle(fallbackBrush, 0, 0, Width, Height);
        }

        // Strong corporate ambient highlights
        DrawAmbientOrb(g, new Rectangle(-160, 140, 480, 480), Color.FromArgb(44, PureBlue)); // Blue ambient left
        // Each glow is 480 pixels wide and partly off-screen. The left one spans x -160 to 320,
        // centred at x 80; the right one starts at Width - 320, which centres it 80 pixels from
        // the right edge (x 1100 in the 1180-pixel window).
        DrawAmbientOrb(g, new Rectangle(Width - 320, 140, 480, 480), Color.FromArgb(42, MutantRed)); // Red ambient right
    }

    /// <summary>
    /// Fills the ellipse with a radial gradient from centerColor at the centre to fully transparent
    /// at the edge, giving a soft glow with no visible outline.
    /// </summary>
    private static void DrawAmbientOrb(Graphics g, Rectangle bounds, Color centerColor)
    {
        using var path = new GraphicsPath();
        path.AddEllipse(bounds);
        using var brush = new PathGradientBrush(path)
        {
            CenterColor = centerColor,
            SurroundColors = [Color.Transparent]
        };
        g.FillPath(brush, path);
    }

    /// <summary>
    /// Draws the 2-pixel blue-to-red window border after the base paint. The rectangle is inset by
    /// 1 and shrunk by 2 so the pen, which is centred on its path by default, stays inside the
    /// window.
    /// </summary>
    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        using var borderBrush = new LinearGradientBrush(
            new Rectangle(0, 0, Width, Height),
            Color.FromArgb(170, PureBlue),
            Color.FromArgb(170, MutantRed),
            0f);
        using var borderPen = new Pen(borderBrush, 2f);
        e.Graphics.DrawRectangle(borderPen, 1, 1, Width - 2, Height - 2);
    }

    /// <summary>
    /// Anything other than 'es' becomes 'en'. The method returns early only when both the saved
    /// config and the active LauncherI18n language already match, so a mismatch between the two is
    /// still corrected. Otherwise the choice is saved, every text is rebuilt and the presence text
    /// is refreshed in the new language.
    /// </summary>
    private void SwitchLanguage(string lang)
    {
        var normalized = string.Equals(lang, "es", StringComparison.OrdinalIgnoreCase) ? "es" : "en";
        if (string.Equals(_config.Language, normalized, StringComparison.OrdinalIgnoreCase) &&
            string.Equals(LauncherI18n.CurrentLanguage, normalized, StringComparison.OrdinalIgnoreCase))
            return;

        _config.Language = normalized;
        LauncherI18n.SetLanguage(normalized);
        _engine.SaveConfig(_config);
        ApplyLanguage();
        TriggerDiscordPresenceUpdate();
    }

    /// <summary>
    /// Starts at most one background presence update at a time. Interlocked.Exchange sets the flag
    /// to 1 and returns the old value; an old value of 1 means an update is already running, so
    /// this call is dropped.
    /// </summary>
    private void TriggerDiscordPresenceUpdate()
    {
        if (Interlocked.Exchange(ref _discordUpdating, 1) == 1) return;

        // Config, manifest, telemetry and language are read here, on the UI thread, and only these
        // copies are used inside Task.Run. The manifest's app id wins when it is not blank;
        // otherwise the config's is used, with a missing value becoming empty.
        bool enabled = _config.EnableDiscordRpc;
        string appId = !string.IsNullOrWhiteSpace(_lastManifest?.DiscordAppId)
            ? _lastManifest!.DiscordAppId!.Trim()
            : (_config.DiscordAppId ?? "").Trim();
        long? onlineCount = _lastOnlineCount;
        string websiteUrl = LauncherI18n.AppendLangParam(_config.WebsiteUrl);
        bool isEs = LauncherI18n.IsSpanish;

        Task.Run(() =>
        {
            try
            {
                // Presence switched off in settings, or no app id from either source, clears any
                // presence shown before.
                if (!enabled || string.IsNullOrWhiteSpace(appId))
                {
                    _discordRpc.ClearPresence();
                    return;
                }

                // The process check runs on the thread pool, off the UI thread.
                bool inGame = IsGameClientRunning();
                string details = inGame
                    ? (isEs ? "En Juego | H5 Substack 1+1" : "In-Game | H5 1+1 Substack")
                    : (isEs ? "En el Launcher | H5 Substack 1+1" : "In Launcher | H5 1+1 Substack");

                // The online count uses N0 grouping, so 1234 becomes '1,234' under an English
                // culture. Until telemetry supplies a count, the state omits the number.
                string state = onlineCount.HasValue
                    ? (isEs ? $"x100 Pureblood vs Mutant • {onlineCount.Value:N0} En Línea" : $"x100 Pureblood vs Mutant • {onlineCount.Value:N0} Online")
                    : "x100 Pureblood vs Mutant";

                string buttonLabel = isEs ? "Jugar Arena PVP" : "Play Arena PVP";

                _discordRpc.TrySetPresence(
                    appId,
                    details,
                    state,
                    _sessionStartUnix,
                    "arena_logo",
                    "Arena PVP - H5 1+1 Substack",
                    buttonLabel,
                    websiteUrl);
            }
            catch { /* ignore discord errors */ }
            finally
            {
                // Cleared in finally so that a failed update does not block every later one.
                Interlocked.Exchange(ref _discordUpdating, 0);
            }
        });
    }

    /// <summary>
    /// Reports whether a process named l2 or L2 exists. Any exception from the process query counts
    /// as not running.
    /// </summary>
    private static bool IsGameClientRunning()
    {
        try
        {
            if (Process.GetProcessesByName("l2").Length > 0) return true;
            if (Process.GetProcessesByName("L2").Length > 0) return true;
        }
        catch { }
        return false;
    }

    /// <summary>
    /// Rebuilds every visible string from the active language and the cached state: pending
    /// launcher update, last manifest, install and sign-in flags, and telemetry. It can therefore
    /// run at any moment without losing what is shown.
    /// </summary>
    private void ApplyLanguage()
    {
        bool es = LauncherI18n.IsSpanish;
        Text = LauncherI18n.T("ARENA PVP - H5 Launcher", "ARENA PVP - Launcher H5");
        _subtitleLabel.Text = LauncherI18n.T("H5  //  1+1 SUBSTACK  //  PUREBLOOD VS MUTANT", "H5  //  SUBSTACK 1+1  //  PUREBLOOD VS MUTANT");
        _langEnBtn.IsSelected = !es;
        _langEsBtn.IsSelected = es;

        _navWebsiteBtn.Text = LauncherI18n.T("WEBSITE", "WEB");
        _navCabinetBtn.Text = LauncherI18n.T("CABINET", "GABINETE");
        _navRankingsBtn.Text = LauncherI18n.T("RANKINGS", "RANKINGS");
        _navBossesBtn.Text = LauncherI18n.T("BOSSES", "JEFES");
        _navDonateBtn.Text = LauncherI18n.T("SHOP", "TIENDA");

        _toolTip.SetToolTip(_navWebsiteBtn, LauncherI18n.T("Open Arena PVP Official Website", "Abrir Sitio Oficial de Arena PVP"));
        _toolTip.SetToolTip(_navCabinetBtn, LauncherI18n.T("Open Website Cabinet & Create In-Game Accounts", "Abrir Gabinete Web y Crear Cuentas de Juego"));
        _toolTip.SetToolTip(_navRankingsBtn, LauncherI18n.T("View Live Top PvP, PK, Level & Clans", "Ver Top PvP, PK, Nivel y Clanes en Vivo"));
        _toolTip.SetToolTip(_navBossesBtn, LauncherI18n.T("Open Live Epic Raid Bosses Tracker", "Abrir Rastreador de Jefes Épicos en Vivo"));
        _toolTip.SetToolTip(_navDonateBtn, LauncherI18n.T("Open Arena Coin Shop & Donation Tiers", "Abrir Tienda de Arena Coins y Paquetes"));

        _telTitleLabel.Text = LauncherI18n.T("●  LIVE TELEMETRY", "●  TELEMETRÍA EN VIVO");
        _cabinetSignOutBtn.Text = LauncherI18n.T("SIGN OUT", "SALIR");
        _toolTip.SetToolTip(_cabinetBadgeLabel, LauncherI18n.T("Signed-in Website Cabinet (click to manage In-Game Accounts)", "Gabinete Web conectado (clic para gestionar Cuentas de Juego)"));
        _toolTip.SetToolTip(_cabinetSignOutBtn, LauncherI18n.T("Sign out of your Cabinet account and lock the launcher", "Cerrar sesión de tu Gabinete y bloquear el launcher"));
        _toolTip.SetToolTip(_telRefreshBtn, LauncherI18n.T("Refresh Live Realm Status & Telemetry", "Actualizar Estado y Telemetría del Reino"));

        // Badge and telemetry are redrawn from cached results; no network call is made.
        UpdateCabinetBadgeText();
        RenderTelemetryDisplay();

        // With a pending update the banner names both versions; otherwise the generic text is kept
        // for the hidden banner.
        if (_pendingLauncherUpdate != null)
            _updateBannerLabel.Text = LauncherI18n.T(
                $"NEW LAUNCHER READY: v{_pendingLauncherUpdate.Version} (Installed: v{LauncherEngine.CurrentVersion}) - Update now!",
                $"NUEVO LAUNCHER LISTO: v{_pendingLauncherUpdate.Version} (Instalado: v{LauncherEngine.CurrentVersion}) - ¡Actualiza ahora!");
        else
            _updateBannerLabel.Text = LauncherI18n.T("NEW LAUNCHER VERSION READY FOR DOWNLOAD!", "¡NUEVA VERSIÓN DEL LAUNCHER LISTA PARA DESCARGAR!");

        // While disabled, the button shows 'Downloading...', which must not be replaced by the
        // idle label.
        if (_updateNowButton.Enabled)
            _updateNowButton.Text = LauncherI18n.T("DOWNLOAD & UPDATE", "ACTUALIZAR AHORA");

        _newsHeaderLabel.Text = LauncherI18n.T("ANNOUNCEMENTS & PATCH NOTES", "ANUNCIOS Y NOTAS DEL PARCHE");
        _newsSubLabel.Text = LauncherI18n.T("Latest Realm Changelogs & Launcher Updates", "Últimos Cambios del Reino y Actualizaciones del Launcher");
        // News is rendered again from the cached manifest, so titles and bodies pass through
        // TranslateNewsText in the new language.
        if (_lastManifest != null)
            RenderNews(_lastManifest.News);
        else
            _newsBox.Text = LauncherI18n.T("Connecting to Arena PVP update server...", "Conectando al servidor de actualizaciones de Arena PVP...");

        _showTitleLabel.Text = LauncherI18n.T("BLOODLINE REALM", "REINO BLOODLINE");
        _pureSubLabel.Text = LauncherI18n.T("85 / 85  Same-Race\n212 Dual-Class Builds", "85 / 85  Misma Raza\n212 Builds Doble Clase");
        _mutantSubLabel.Text = LauncherI18n.T("85 / 80  Cross-Race\n722 Dual-Class Builds", "85 / 80  Raza Cruzada\n722 Builds Doble Clase");

        (string Key, string Val)[] localizedHighlights = es
            ? [
                ("Rates XP / SP", "x100"),
                ("Rate Adena", "x50"),
                ("Materiales Crafteo", "x15 (x5 Prob., x3 Cant.)"),
                ("Drop & Spoil / Jefes", "x10 Mob  |  x4 Raid"),
                ("Tope Encantamiento", "+10 (33% Fair Play)"),
                ("Slots de Buff H5", "20+4 / 12 (Triggers 0-Slot)"),
                ("Auto-Farm Inicial", "7 Días GRATIS Ilimitado"),
                ("Eventos PvP 24/7", "TvT / CtF / DM (Cada 2h)")
              ]
            : [
                ("XP / SP Rates", "x100"),
                ("Adena Rate", "x50"),
                ("Crafting Materials", "x15 (x5 Chance, x3 Qty)"),
                ("Drop & Spoil / Bosses", "x10 Mob  |  x4 Raid"),
                ("Max Enchant Cap", "+10 (33% Fair Play)"),
                ("Retail Buff Slots", "20+4 / 12 (0-Slot Triggers)"),
                ("Auto-Farm Starter", "7 Days FREE Unlimited"),
                ("Automated PvP Events", "TvT / CtF / DM (Every 2h)")
              ];

        // Math.Min guards against a count mismatch: extra rows or extra entries are left alone
        // instead of indexing past either list.
        for (int i = 0; i < Math.Min(_highlightRows.Count, localizedHighlights.Length); i++)
        {
            _highlightRows[i].Key.Text = localizedHighlights[i].Key;
            _highlightRows[i].Val.Text = localizedHighlights[i].Val;
        }

        _fullInfoBtn.Text = LauncherI18n.T("SERVER INFO", "INFO SERVIDOR");
        _buildGuideBtn.Text = LauncherI18n.T("1+1 BUILD GUIDE", "GUÍA BUILD 1+1");

        _settingsButton.Text = LauncherI18n.T("SETTINGS", "AJUSTES");
        _checkButton.Text = LauncherI18n.T("FILE CHECK", "VERIFICAR");
        _folderBtn.Text = LauncherI18n.T("GAME FOLDER", "CARPETA");
        _donateShortcutBtn.Text = LauncherI18n.T("ARENA SHOP", "TIENDA ARENA");
        _installClientButton.Text = _isInstallingClient
            ? LauncherI18n.T("Pause / Cancel", "Pausar / Cancelar")
            : LauncherI18n.T("INSTALL FULL CLIENT", "INSTALAR CLIENTE");
        _toolTip.SetToolTip(_installClientButton, LauncherI18n.T("Download and install the full H5 client (resumable)", "Descarga e instala el cliente completo H5 (reanudable)"));
        _playButton.Text = _clientInstalled ? LauncherI18n.T("PLAY NOW", "JUGAR AHORA") : LauncherI18n.T("INSTALL CLIENT", "INSTALAR CLIENTE");

        // Only three known idle messages are translated, recognised by their exact text in either
        // language. These literals must stay identical to the ones set in RunUpdateCheckAsync and
        // the constructor. Other statuses, such as engine progress or errors, keep their old
        // language until the next update writes them.
        string status = _statusLabel.Text;
        if (status == "Initializing..." || status == "Inicializando...")
            _statusLabel.Text = LauncherI18n.T("Initializing...", "Inicializando...");
        else if (status == "Client Up to Date - Ready to Play" || status == "Cliente Actualizado - Listo para Jugar")
            _statusLabel.Text = LauncherI18n.T("Client Up to Date - Ready to Play", "Cliente Actualizado - Listo para Jugar");
        else if (status == "Full H5 Client Not Detected" || status == "Cliente Completo H5 No Detectado")
        {
            _statusLabel.Text = LauncherI18n.T("Full H5 Client Not Detected", "Cliente Completo H5 No Detectado");
            _detailLabel.Text = LauncherI18n.T("Click INSTALL CLIENT to download (~5.5 GB, resumable), or select an existing folder.", "Haz clic en INSTALAR CLIENTE para descargar (~5.5 GB, reanudable), o elige una carpeta existente.");
        }

        _authTitleLabel.Text = LauncherI18n.T("CABINET SIGN IN", "INICIAR SESIÓN");
        _authSubLabel.Text = LauncherI18n.T("Sign in with your Arena PVP Website Cabinet account\nto unlock the launcher, updates, and game client.", "Inicia sesión con tu cuenta de Gabinete de Arena PVP\npara desbloquear el launcher, parches y cliente.");
        _authUserLbl.Text = LauncherI18n.T("CABINET USERNAME OR EMAIL", "USUARIO O CORREO DEL GABINETE");
        _authPassLbl.Text = LauncherI18n.T("CABINET PASSWORD", "CONTRASEÑA DEL GABINETE");
        _authRememberCheck.Text = LauncherI18n.T("Keep me signed in on this PC", "Mantener sesión iniciada en esta PC");
        // Skipped during sign-in so 'SIGNING IN...' or 'VERIFYING...' stays on the button.
        if (!_isAuthenticating) _authSignInBtn.Text = LauncherI18n.T("SIGN IN", "INICIAR SESIÓN");
        _authCreateBtn.Text = LauncherI18n.T("CREATE ACCOUNT", "CREAR CUENTA");
        _authSettingsBtn.Text = LauncherI18n.T("SETTINGS", "AJUSTES");
    }

    /// <summary>
    /// Does nothing without a session holding a cabinet; the pattern 'is not { } cabinet' binds the
    /// non-null value. With no accounts (a null list or zero) it asks the user to create one.
    /// Otherwise it shows the count, with a plural 's' except for one: '(1 Game Acct)', '(3 Game
    /// Accts)'.
    /// </summary>
    private void UpdateCabinetBadgeText()
    {
        if (_cabinetSession?.Cabinet is not { } cabinet) return;
        int accountCount = _cabinetSession.GameAccounts?.Count ?? 0;
        _cabinetBadgeLabel.Text = accountCount <= 0
            ? LauncherI18n.T($"CABINET: {cabinet.Username} (Create Game Acct!)", $"GABINETE: {cabinet.Username} (¡Crea Cuenta!)")
            : LauncherI18n.T($"CABINET: {cabinet.Username} ({accountCount} Game Acct{(accountCount == 1 ? "" : "s")})", $"GABINETE: {cabinet.Username} ({accountCount} Cuenta{(accountCount == 1 ? "" : "s")})");
    }

    /// <summary>
    /// Draws the telemetry strip from cached results. Until both port probes have a result, only
    /// placeholders are shown. With widgets, their values fill the metrics line; without them, a
    /// fixed server summary is shown instead.
    /// </summary>
    private void RenderTelemetryDisplay()
    {
        string realmLabel = LauncherI18n.T("GAME", "JUEGO");
        if (_lastLoginOnline == null || _lastGameOnline == null)
        {
            _telOnlineBadge.Text = LauncherI18n.T("0 ONLINE", "0 EN LÍNEA");
            _telLoginBadge.Text = "LOGIN: ...";
            _telGameBadge.Text = realmLabel + ": ...";
            _telMetricsLabel.Text = LauncherI18n.T(
                "Connecting to Arena PVP telemetry (Accounts  |  Players  |  1+1 Builds  |  PvP/PK  |  Grand Bosses  |  Clans)...", 
                "Conectando a telemetría de Arena PVP (Cuentas  |  Jugadores  |  Builds 1+1  |  PvP/PK  |  Jefes  |  Clanes)...");
            return;
        }

        bool loginOnline = _lastLoginOnline.Value;
        bool gameOnline = _lastGameOnline.Value;

        string onlineTxt = LauncherI18n.T("ONLINE", "EN LÍNEA");
        string offlineTxt = LauncherI18n.T("OFFLINE", "DESCONECTADO");

        _telLoginBadge.Text = "LOGIN: " + (loginOnline ? onlineTxt : offlineTxt);
        _telLoginBadge.ForeColor = loginOnline ? StatusGreen : MutantRed;

        _telGameBadge.Text = realmLabel + ": " + (gameOnline ? onlineTxt : offlineTxt);
        _telGameBadge.ForeColor = gameOnline ? StatusGreen : MutantRed;

        // Time of the last finished refresh, or the current time if none has finished yet, in
        // 24-hour HH:mm.
        string lastCheck = (_lastTelemetryCheckTime ?? DateTime.Now).ToString("HH:mm");

        if (_lastTelemetry is { Widgets.Count: > 0 } t)
        {
            // Widgets with an error are skipped. Ids match ignoring case, and a later widget with
            // the same id overwrites an earlier one.
            var valuesDict = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
            foreach (var w in t.Widgets)
            {
                if (string.IsNullOrEmpty(w.Error)) valuesDict[w.Id] = w.NumericValue;
            }

            // Missing ids default to 0, except grandbosses_alive, which defaults to 7. The cast to
            // long truncates, so 12.9 becomes 12. The online count is also cached here for the
            // Discord presence.
            long onlineCount = (long)valuesDict.GetValueOrDefault("online_players", 0);
            _lastOnlineCount = onlineCount;
            long totalAccts = (long)valuesDict.GetValueOrDefault("total_accounts", 0);
            long totalChars = (long)valuesDict.GetValueOrDefault("total_characters", 0);
            long stackedBuilds = (long)valuesDict.GetValueOrDefault("stacked_builds", 0);
            long totalPvp = (long)valuesDict.GetValueOrDefault("total_pvp", 0);
            long totalPk = (long)valuesDict.GetValueOrDefault("total_pk", 0);
            long totalClans = (long)valuesDict.GetValueOrDefault("total_clans", 0);
            long totalBosses = (long)valuesDict.GetValueOrDefault("grandbosses_alive", 7);
            double avgLevel = valuesDict.GetValueOrDefault("avg_level", 0);

            _telOnlineBadge.Text = $"{onlineCount:N0} {onlineTxt}";
            // Green only when both the login and game ports answered.
            _telOnlineBadge.ForeColor = loginOnline && gameOnline ? StatusGreen : MutantRed;

            // Server refresh interval in whole minutes, at least 1: 900 seconds gives 15, while 30
            // seconds gives 0, which is raised to 1.
            int refreshMins = Math.Max(1, t.RefreshIntervalSeconds / 60);
            _telUpdatedLabel.Text = LauncherI18n.T($"Updated {lastCheck}  •  Auto {refreshMins}m", $"Act. {lastCheck}  •  Auto {refreshMins}m");

            _telMetricsLabel.Text = LauncherI18n.T(
                $"Accounts: {totalAccts:N0}    |    Players: {totalChars:N0}    |    1+1 Builds: {stackedBuilds:N0}    |    PvP / PK: {totalPvp:N0} / {totalPk:N0}    |    Bosses: {totalBosses}/7 Alive    |    Clans: {totalClans:N0}    |    Avg Lv: {avgLevel:F1}",
                $"Cuentas: {totalAccts:N0}    |    Jugadores: {totalChars:N0}    |    Builds 1+1: {stackedBuilds:N0}    |    PvP / PK: {totalPvp:N0} / {totalPk:N0}    |    Jefes: {totalBosses}/7 Vivos    |    Clanes: {totalClans:N0}    |    Nv. Prom: {avgLevel:F1}");
        }
        else
        {
            // No usable widgets (no telemetry, or an empty list): the badge reports the realm live
            // only when both ports answered. The metrics line falls back to fixed server facts
            // with the configured host.
            _telOnlineBadge.Text = (loginOnline && gameOnline) 
                ? LauncherI18n.T("REALM LIVE", "REINO ACTIVO") 
                : offlineTxt;
            _telUpdatedLabel.Text = LauncherI18n.T($"Checked {lastCheck}  •  Auto 15m", $"Revisado {lastCheck}  •  Auto 15m");
            _telMetricsLabel.Text = LauncherI18n.T(
                $"Realm Host: {_config.ServerHost}    |    H5 1+1 Substack    |    x100 XP/SP    |    x50 Adena    |    +10 Max Enchant    |    7-Day Free Auto-Farm", 
                $"Servidor: {_config.ServerHost}    |    H5 Substack 1+1    |    x100 XP/SP    |    x50 Adena    |    Tope +10    |    Auto-Farm Gratis 7 Días");
        }
    }

    /// <summary>
    /// Records the pending remote launcher and shows the banner. It moves the news panel down by 54
    /// pixels and shortens the panel and its text box by the same amount, so their bottom edges
    /// stay put. The version badge switches to the remote version with '!' in gold.
    /// </summary>
    private void ShowUpdateBanner(LauncherArtifact remote)
    {
        _pendingLauncherUpdate = remote;
        _updateBannerLabel.Text = LauncherI18n.T(
            $"NEW LAUNCHER READY: v{remote.Version} (Installed: v{LauncherEngine.CurrentVersion}) - Update now!",
            $"NUEVO LAUNCHER LISTO: v{remote.Version} (Instalado: v{LauncherEngine.CurrentVersion}) - ¡Actualiza ahora!");
        _updateBannerPanel.Visible = true;
        _newsContainer.Location = new Point(22, 230);
        _newsContainer.Size = new Size(766, 358);
        _newsBox.Size = new Size(726, 274);
        _versionBadge.Text = "v" + remote.Version + "!";
        _versionBadge.ForeColor = AccentGoldBright;
    }

    /// <summary>
    /// Exact reverse of ShowUpdateBanner: clears the pending update and restores the news panel,
    /// news box and version badge to their constructor values.
    /// </summary>
    private void HideUpdateBanner()
    {
        _pendingLauncherUpdate = null;
        _updateBannerPanel.Visible = false;
        _newsContainer.Location = new Point(22, 176);
        _newsContainer.Size = new Size(766, 412);
        _newsBox.Size = new Size(726, 328);
        _versionBadge.Text = "v" + LauncherEngine.CurrentVersion;
        _versionBadge.ForeColor = StatusGreen;
    }

    // === KINETIC CORPORATE COMPONENT CONSTRUCTORS ===
    private Button CreateNavButton(string text, Point location, Size size, bool highlightAccent = false)
    {
        // Builds a header nav button. FlatAppearance only offers a hover back colour, so the hover
        // text and border colours are swapped in MouseEnter and restored in MouseLeave; the
        // restore values must match the initial ones set here.
        var btn = new Button
        {
            Text = text,
            Font = new Font("Segoe UI", 8.5f, FontStyle.Bold),
            ForeColor = highlightAccent ? MutantRedBright : TextPrimary,
            BackColor = highlightAccent ? Color.FromArgb(38, 12, 20) : Color.FromArgb(14, 19, 32),
            FlatStyle = FlatStyle.Flat,
            Size = size,
            Location = location,
            Cursor = Cursors.Hand
        };
        btn.FlatAppearance.BorderColor = highlightAccent ? Color.FromArgb(165, MutantRed) : Color.FromArgb(46, 255, 255, 255);
        btn.FlatAppearance.MouseOverBackColor = highlightAccent 
            ? Color.FromArgb(72, 18, 30) 
            : Color.FromArgb(16, 42, 62);
        btn.MouseEnter += (_, _) => {
            btn.ForeColor = highlightAccent ? Color.White : PureBlue;
            btn.FlatAppearance.BorderColor = highlightAccent ? MutantRed : PureBlue;
        };
        btn.MouseLeave += (_, _) => {
            btn.ForeColor = highlightAccent ? MutantRedBright : TextPrimary;
            btn.FlatAppearance.BorderColor = highlightAccent ? Color.FromArgb(165, MutantRed) : Color.FromArgb(46, 255, 255, 255);
        };
        return btn;
    }

    private Button CreateHeaderButton(string text, Point location, bool isClose = false)
    {
        // Borderless 34x34 header button. The close variant gets a red hover background and the
        // other a dark blue one; both brighten their text while hovered.
        var btn = new Button
        {
            Text = text,
            Font = new Font("Segoe UI", 10f, FontStyle.Bold),
            ForeColor = TextMuted,
            BackColor = Color.Transparent,
            FlatStyle = FlatStyle.Flat,
            Size = new Size(34, 34),
            Location = location,
            Cursor = Cursors.Hand
        };
        btn.FlatAppearance.BorderSize = 0;
        btn.FlatAppearance.MouseOverBackColor = isClose 
            ? Color.FromArgb(190, MutantRed) 
            : Color.FromArgb(30, 44, 66);
        btn.MouseEnter += (_, _) => btn.ForeColor = Color.White;
        btn.MouseLeave += (_, _) => btn.ForeColor = TextMuted;
        return btn;
    }

    private Button CreateSecondaryButton(string text, Point location, Size size, Color? accentColor = null)
    {
        // Without an accent, the button keeps a neutral border and text but still hovers with the
        // blue accent. With an accent, red gets bright red text and every other colour gets bright
        // blue text; only red changes the hover back colour.
        var accent = accentColor ?? PureBlue;
        bool isCustom = accentColor.HasValue;
        Color baseBorder = isCustom ? Color.FromArgb(135, accent) : Color.FromArgb(52, 255, 255, 255);
        Color baseFore = isCustom ? (accent == MutantRed ? MutantRedBright : PureBlueBright) : TextPrimary;

        var btn = new Button
        {
            Text = text,
            Font = new Font("Segoe UI", 8.3f, FontStyle.Bold),
            ForeColor = baseFore,
            BackColor = PanelSolid,
            FlatStyle = FlatStyle.Flat,
            Size = size,
            Location = location,
            Cursor = Cursors.Hand
        };
        btn.FlatAppearance.BorderColor = baseBorder;
        btn.FlatAppearance.MouseOverBackColor = accent == MutantRed 
            ? Color.FromArgb(58, 16, 26) 
            : Color.FromArgb(14, 38, 58);
        btn.MouseEnter += (_, _) => {
            btn.ForeColor = Color.White;
            btn.FlatAppearance.BorderColor = accent;
        };
        btn.MouseLeave += (_, _) => {
            btn.ForeColor = baseFore;
            btn.FlatAppearance.BorderColor = baseBorder;
        };
        return btn;
    }

    private static void PaintKineticCard(Graphics g, Rectangle rect, Color accent, bool leftStripe, bool topStripe, bool chamferTopRight)
    {
        // Paints a card frame over a panel: a faint 1-pixel border, optional 3-pixel accent
        // stripes along the top and left, and optionally a cut top-right corner. Order matters:
        // the corner triangle is filled last so it covers the border and stripe pixels beneath it.
        g.SmoothingMode = SmoothingMode.AntiAlias;
        int right = rect.Width - 1;
        int bottom = rect.Height - 1;

        using var borderPen = new Pen(Color.FromArgb(42, 255, 255, 255), 1f);
        g.DrawRectangle(borderPen, 0, 0, right, bottom);

        using var accentBrush = new SolidBrush(accent);
        if (topStripe)
        {
            // When the corner is cut, the top stripe stops 14 pixels short, ending where the cut
            // begins.
            g.FillRectangle(accentBrush, 0, 0, rect.Width - (chamferTopRight ? 14 : 0), 3);
        }
        if (leftStripe)
        {
            g.FillRectangle(accentBrush, 0, 0, 3, rect.Height);
        }

        if (chamferTopRight)
        {
            // The 14-pixel corner triangle is filled with BgDark so it looks cut away, then edged
            // with a diagonal accent line from (Width - 14, 0) to (Width, 14).
            using var bgOverlay = new SolidBrush(BgDark);
            var poly = new Point[] { new Point(rect.Width - 14, 0), new Point(rect.Width, 0), new Point(rect.Width, 14) };
            g.FillPolygon(bgOverlay, poly);
            using var chamferLine = new Pen(Color.FromArgb(180, accent), 1.5f);
            g.DrawLine(chamferLine, rect.Width - 14, 0, rect.Width, 14);
        }
    }

    private static void PaintClashCard(Graphics g, Rectangle rect)
    {
        // Draws a faint border and a 3-pixel top bar that blends blue to white to red.
        g.SmoothingMode = SmoothingMode.AntiAlias;
        using var borderPen = new Pen(Color.FromArgb(44, 255, 255, 255), 1f);
        g.DrawRectangle(borderPen, 0, 0, rect.Width - 1, rect.Height - 1);

        using var topGradient = new LinearGradientBrush(
            new Rectangle(0, 0, Math.Max(rect.Width, 1), 3),
            PureBlue, MutantRed, 0f);
        // The gradient rectangle's width is clamped to at least 1 because LinearGradientBrush
        // rejects a zero-width rectangle.
        var blend = new ColorBlend
        {
            Colors = [
                PureBlue,
                Color.FromArgb(200, 180, 240, 255),
                Color.White,
                Color.FromArgb(215, MutantRedBright),
                MutantRed
            ],
            Positions = [0f, 0.35f, 0.5f, 0.65f, 1f]
        };
        topGradient.InterpolationColors = blend;
        g.FillRectangle(topGradient, 0, 0, rect.Width, 3);
    }

    /// <summary>
    /// User32 calls that DragWindow uses to hand a drag over to the system's own window move.
    /// </summary>
    [DllImport("user32.dll")] private static extern bool ReleaseCapture();
    [DllImport("user32.dll")] private static extern IntPtr SendMessage(IntPtr hWnd, int msg, int wParam, int lParam);
    /// <summary>
    /// Standard Win32 values: WM_NCLBUTTONDOWN is the non-client left-button-down message, and
    /// HTCAPTION is the hit-test code for a title bar.
    /// </summary>
    private const int WM_NCLBUTTONDOWN = 0xA1;
    private const int HTCAPTION = 0x2;

    private void DragWindow(object? sender, MouseEventArgs e)
    {
        // Left-button drags only. ReleaseCapture frees the mouse capture the clicked control took
        // on MouseDown. Sending WM_NCLBUTTONDOWN with HTCAPTION then makes Windows treat the press
        // as one on a title bar and run its own move loop, which a frameless window otherwise
        // lacks.
        if (e.Button == MouseButtons.Left)
        {
            ReleaseCapture();
            SendMessage(Handle, WM_NCLBUTTONDOWN, HTCAPTION, 0);
        }
    }

    private static void OpenUrl(string url)
    {
        // Blank input is ignored. With UseShellExecute, the shell opens URLs in the default
        // browser and folders in the file explorer; any failure is silently dropped.
        if (string.IsNullOrWhiteSpace(url)) return;
        try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); } catch { }
    }

    private static void OpenWebsiteUrl(string url)
    {
        // Every website link goes through here, so pages open in the launcher's language.
        OpenUrl(LauncherI18n.AppendLangParam(url));
    }

    private void OpenGameFolder()
    {
        // A blank game folder falls back to the launcher's own directory; nothing opens if the
        // directory does not exist.
        string dir = string.IsNullOrWhiteSpace(_config.GameDirectory) ? LauncherEngine.ExecutableDirectory : _config.GameDirectory;
        if (Directory.Exists(dir)) OpenUrl(dir);
    }

    private void UpdateProgressUI(UpdateProgressInfo info)
    {
        // Callback for every Progress<UpdateProgressInfo> created below. Those are created on the
        // UI thread, so their reports are posted back to it and the controls can be set directly;
        // engine texts are translated on the way.
        _statusLabel.Text = LauncherI18n.TranslateEngineText(info.Status);
        _detailLabel.Text = LauncherI18n.TranslateEngineText(info.Detail);
        _progressBar.Value = info.Percent;
    }

    // === ASYNC BACKGROUND SYNCHRONIZERS ===
    private async Task RefreshTelemetryAndStatusAsync()
    {
        // Badges switch to a pending state before anything is awaited.
        _telLoginBadge.Text = "LOGIN: ...";
        _telLoginBadge.ForeColor = TextMuted;
        _telGameBadge.Text = LauncherI18n.T("GAME", "JUEGO") + ": ...";
        _telGameBadge.ForeColor = TextMuted;

        // Both port probes (with a 1500 ms timeout argument) and the telemetry fetch run in
        // parallel. If any of them throws, the await rethrows and none of the cached values below
        // change. After WhenAll completes, reading Result does not block.
        var loginTask = LauncherEngine.CheckTcpPortAsync(_config.ServerHost, _config.LoginPort, 1500);
        var gameTask = LauncherEngine.CheckTcpPortAsync(_config.ServerHost, _config.GamePort, 1500);
        var telemetryTask = _engine.FetchTelemetryAsync(_config.WebsiteUrl, CancellationToken.None);

        await Task.WhenAll(loginTask, gameTask, telemetryTask);

        _lastLoginOnline = loginTask.Result;
        _lastGameOnline = gameTask.Result;
        _lastTelemetry = telemetryTask.Result;
        _lastTelemetryCheckTime = DateTime.Now;

        // Redraws from the new cache, then refreshes the presence, which reads the online count
        // just stored.
        RenderTelemetryDisplay();
        TriggerDiscordPresenceUpdate();
    }

    private async Task RunUpdateCheckAsync()
    {
        // Takes over _syncCts, cancelling whatever operation held it. Busy state disables check,
        // settings and play until a branch below releases it.
        _syncCts?.Cancel();
        _syncCts = new CancellationTokenSource();
        var token = _syncCts.Token;

        SetBusyState(true);
        var progress = new Progress<UpdateProgressInfo>(UpdateProgressUI);

        try
        {
            // The manifest is cached even when null, so later launches and installs use only what
            // the latest check returned.
            var result = await _engine.CheckAndSyncAsync(_config, progress, token);
            _lastManifest = result.Manifest;

            // Title, news and presence change only when a manifest came back.
            if (result.Manifest != null)
            {
                _titleLabel.Text = result.Manifest.ServerName.ToUpperInvariant();
                RenderNews(result.Manifest.News);
                TriggerDiscordPresenceUpdate();
            }

            // The banner is shown only when the engine reports an update and supplies the remote
            // artifact; any other outcome hides it.
            if (result.LauncherUpdateAvailable && result.RemoteLauncher != null)
                ShowUpdateBanner(result.RemoteLauncher);
            else
                HideUpdateBanner();

            // Missing client: the play button is relabelled INSTALL CLIENT but stays enabled
            // (canPlay true), so clicking it opens the install dialog.
            if (result.ClientMissing)
            {
                _clientInstalled = false;
                _playButton.Text = LauncherI18n.T("INSTALL CLIENT", "INSTALAR CLIENTE");
                _statusLabel.Text = result.LauncherUpdateAvailable
                    ? LauncherI18n.T($"Launcher v{result.RemoteLauncher!.Version} Ready - Full Client Not Installed", $"Launcher v{result.RemoteLauncher!.Version} Listo - Cliente Completo No Instalado")
                    : LauncherI18n.T("Full H5 Client Not Detected", "Cliente Completo H5 No Detectado");
                _detailLabel.Text = LauncherI18n.T(
                    "Click INSTALL CLIENT to download (~5.5 GB, resumable), or select an existing folder.", 
                    "Haz clic en INSTALAR CLIENTE para descargar (~5.5 GB, reanudable), o elige una carpeta existente.");
                _progressBar.Value = 0;
                SetBusyState(false, true);
                return;
            }

            // Client present: the progress bar shows 100. The detail line points to the banner
            // when a launcher update is waiting, and otherwise shows the engine's message.
            _clientInstalled = true;
            _playButton.Text = LauncherI18n.T("PLAY NOW", "JUGAR AHORA");
            _statusLabel.Text = result.LauncherUpdateAvailable
                ? LauncherI18n.T($"Launcher v{result.RemoteLauncher!.Version} Ready to Download", $"Launcher v{result.RemoteLauncher!.Version} Listo para Descargar")
                : LauncherI18n.T("Client Up to Date - Ready to Play", "Cliente Actualizado - Listo para Jugar");
            _detailLabel.Text = result.LauncherUpdateAvailable
                ? LauncherI18n.T("Click 'Download & Update' above to upgrade your launcher, or click PLAY NOW.", "Haz clic en 'Actualizar Ahora' arriba para actualizar el launcher, o pulsa JUGAR AHORA.")
                : LauncherI18n.TranslateEngineText(result.Message);
            _progressBar.Value = 100;
            SetBusyState(false, true);
        }
        catch (OperationCanceledException)
        {
            // Cancellation leaves the client flag and play label unchanged and re-enables the
            // controls with play allowed.
            _statusLabel.Text = LauncherI18n.T("Update check cancelled.", "Comprobación cancelada.");
            SetBusyState(false, true);
        }
        catch (Exception ex)
        {
            // Any other failure checks the disk directly, so an installed client stays playable
            // when the update server cannot be reached.
            _clientInstalled = LauncherEngine.IsFullClientInstalled(_config.GameDirectory);
            _playButton.Text = _clientInstalled ? LauncherI18n.T("PLAY NOW", "JUGAR AHORA") : LauncherI18n.T("INSTALL CLIENT", "INSTALAR CLIENTE");
            _statusLabel.Text = _clientInstalled ? LauncherI18n.T("Update server unreachable", "Servidor de actualizaciones no disponible") : LauncherI18n.T("Update server unreachable - You can still Install Client from CDN", "Servidor de parches inaccesible - Aún puedes Instalar el Cliente desde CDN");
            _detailLabel.Text = ex.Message;
            _progressBar.Value = 0;
            SetBusyState(false, true);
        }
    }

    private async Task DownloadAndApplyLauncherUpdateAsync()
    {
        // Nothing to do without a pending update from the last check.
        if (_pendingLauncherUpdate == null) return;

        // Cancels any running check or install before downloading.
        _syncCts?.Cancel();
        _syncCts = new CancellationTokenSource();
        var token = _syncCts.Token;

        SetBusyState(true);
        // The button is locked and relabelled, so ApplyLanguage leaves it alone; only the failure
        // path below re-enables it.
        _updateNowButton.Enabled = false;
        _updateNowButton.Text = LauncherI18n.T("Downloading...", "Descargando...");
        var progress = new Progress<UpdateProgressInfo>(UpdateProgressUI);

        try
        {
            var applyRes = await _engine.ApplyLauncherUpdateAsync(_config, _pendingLauncherUpdate, progress, token);
            // When the engine reports that a self-update has begun, the launcher exits.
            if (applyRes.LauncherSelfUpdating)
            {
                Application.Exit();
            }
        }
        catch (Exception ex)
        {
            // Failure restores the button and releases busy state with play allowed. The error is
            // shown both in the footer and in a dialog.
            _updateNowButton.Enabled = true;
            _updateNowButton.Text = LauncherI18n.T("DOWNLOAD & UPDATE", "ACTUALIZAR AHORA");
            _statusLabel.Text = LauncherI18n.T("Launcher update failed", "Error al actualizar el launcher");
            _detailLabel.Text = ex.Message;
            SetBusyState(false, true);
            MessageBox.Show(LauncherI18n.T($"Could not update launcher:\n{ex.Message}", $"No se pudo actualizar el launcher:\n{ex.Message}"), LauncherI18n.T("Update Error", "Error de Actualización"), MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    private void SetBusyState(bool busy, bool canPlay = false)
    {
        // Central enable/disable switch. The install button stays enabled during an install even
        // while busy, so it can act as cancel. Play needs both not busy and canPlay, which
        // defaults to false.
        _checkButton.Enabled = !busy;
        _settingsButton.Enabled = !busy;
        _installClientButton.Enabled = _isInstallingClient || !busy;
        _playButton.Enabled = !busy && canPlay;
        // Forces the custom play button to repaint with its new enabled state.
        _playButton.Invalidate();
    }

    private void ResetInstallButtonStyle()
    {
        // Ends install mode; clearing the flag makes the next click on the install button open the
        // dialog again.
        _isInstallingClient = false;
        _installClientButton.Text = LauncherI18n.T("INSTALL FULL CLIENT", "INSTALAR CLIENTE");
        _installClientButton.ForeColor = PureBlueBright;
        _installClientButton.FlatAppearance.BorderColor = Color.FromArgb(155, PureBlue);
    }

    private void OpenInstallClientDialog()
    {
        // Builds and shows a modal install dialog in code, and returns at once while an install is
        // running. After the dialog closes, it either rechecks an existing folder the user picked
        // or starts an install with the chosen folder and options; cancel does neither.
        if (_isInstallingClient) return;

        using var dlg = new Form
        {
            Text = LauncherI18n.T("Install H5 Full Client", "Instalar Cliente Completo H5"),
            Size = new Size(600, 392),
            FormBorderStyle = FormBorderStyle.FixedDialog,
            MaximizeBox = false,
            MinimizeBox = false,
            StartPosition = FormStartPosition.CenterParent,
            BackColor = BgDark,
            ForeColor = TextPrimary,
            Icon = _l2Icon
        };

        var titleLbl = new Label
        {
            Text = LauncherI18n.T("1-CLICK FULL CLIENT INSTALLER (HIGH-SPEED CDN)", "INSTALADOR DE CLIENTE COMPLETO EN 1 CLIC (CDN RÁPIDO)"),
            Font = new Font("Segoe UI", 11.2f, FontStyle.Bold | FontStyle.Italic),
            ForeColor = PureBlue,
            Location = new Point(22, 16),
            AutoSize = true
        };

        var descLbl = new Label
        {
            Text = LauncherI18n.T("Downloads the complete H5 client in verified packs, extracts automatically,\nand applies the latest Arena PVP patch. Pause and resume anytime.", "Descarga el cliente H5 completo en paquetes verificados, extrae automáticamente\ny aplica el último parche de Arena PVP. Pausa y reanuda cuando quieras."),
            Font = new Font("Segoe UI", 8.9f),
            ForeColor = TextMuted,
            Location = new Point(22, 42),
            Size = new Size(540, 38)
        };

        var dirLbl = new Label
        {
            Text = LauncherI18n.T("INSTALL DESTINATION FOLDER:", "CARPETA DE INSTALACIÓN:"),
            Font = new Font("Segoe UI", 8.4f, FontStyle.Bold),
            ForeColor = PureBlue,
            Location = new Point(22, 92),
            AutoSize = true
        };

        // The engine suggests the default destination, seeded with the configured game folder.
        string defaultDir = LauncherEngine.SuggestDefaultInstallDirectory(_config.GameDirectory);
        var dirBox = new TextBox
        {
            Text = defaultDir,
            Location = new Point(22, 114),
            Width = 444,
            BackColor = PanelSolid,
            ForeColor = TextPrimary
        };

        var browseBtn = new Button
        {
            Text = LauncherI18n.T("Browse...", "Examinar..."),
            Location = new Point(474, 113),
            Size = new Size(88, 25),
            BackColor = PanelSolid,
            ForeColor = TextPrimary,
            FlatStyle = FlatStyle.Flat,
            Cursor = Cursors.Hand
        };
        browseBtn.FlatAppearance.BorderColor = Color.FromArgb(115, PureBlue);

        var driveInfoLbl = new Label
        {
            Text = "",
            Font = new Font("Segoe UI", 8.5f),
            ForeColor = StatusGreen,
            Location = new Point(22, 144),
            Size = new Size(540, 22)
        };

        void UpdateDriveInfo()
        {
            // Checks run in order. A blank path prompts for a folder, and a path containing
            // 'Program Files' warns about permissions. Otherwise the drive root of the full path
            // is found and its free space compared against a fixed byte threshold. An invalid
            // path, an unready drive or any exception ends with the generic space note. Example:
            // 'D:\Games\ArenaPVP' resolves to root 'D:\'.
            string text = dirBox.Text.Trim();
            if (string.IsNullOrWhiteSpace(text))
            {
                driveInfoLbl.Text = LauncherI18n.T("Choose a destination folder (example: C:\\Games\\ArenaPVP).", "Elige una carpeta de destino (ejemplo: C:\\Games\\ArenaPVP).");
                driveInfoLbl.ForeColor = AccentGoldBright;
                return;
            }

            if (text.Contains("Program Files", StringComparison.OrdinalIgnoreCase))
            {
                driveInfoLbl.Text = LauncherI18n.T("Warning: Avoid Program Files (Windows permissions can block patching). Use C:\\Games\\ArenaPVP.", "Aviso: Evita Program Files (los permisos de Windows bloquean parches). Usa C:\\Games\\ArenaPVP.");
                driveInfoLbl.ForeColor = MutantRed;
                return;
            }

            try
            {
                string root = Path.GetPathRoot(Path.GetFullPath(text))!;
                if (!string.IsNullOrEmpty(root))
                {
                    var drive = new DriveInfo(root);
                    if (drive.IsReady)
                    {
                        string free = LauncherEngine.FormatBytes(drive.AvailableFreeSpace);
                        // Free bytes are compared with a fixed threshold; the label turns green at
                        // or above it and red below it.
                        bool ok = drive.AvailableFreeSpace >= 13958643712L;
                        driveInfoLbl.Text = ok
                            ? LauncherI18n.T($"Drive {drive.Name} has {free} free (need ~12.5 GB during install, ~11.5 GB final).", $"La unidad {drive.Name} tiene {free} libres (necesita ~12.5 GB al instalar, ~11.5 GB final).")
                            : LauncherI18n.T($"Low disk space on {drive.Name}: {free} free (need at least ~12.5 GB free).", $"Poco espacio en {drive.Name}: {free} libres (necesita al menos ~12.5 GB libres).");
                        driveInfoLbl.ForeColor = ok ? StatusGreen : MutantRed;
                        return;
                    }
                }
            }
            catch { }

            driveInfoLbl.Text = LauncherI18n.T("Needs ~12.5 GB free space during install (~11.5 GB final).", "Necesita ~12.5 GB libres durante la instalación (~11.5 GB final).");
            driveInfoLbl.ForeColor = TextMuted;
        }

        // Drive information is recalculated on every edit of the path, including the edit made by
        // the browse button.
        dirBox.TextChanged += (_, _) => UpdateDriveInfo();
        // Browsing starts at the current folder when it exists, and otherwise at C:\.
        browseBtn.Click += (_, _) =>
        {
            using var fbd = new FolderBrowserDialog
            {
                Description = LauncherI18n.T("Select folder to install H5 Client (Arena PVP)", "Selecciona la carpeta para instalar el Cliente H5 (Arena PVP)"),
                SelectedPath = Directory.Exists(dirBox.Text) ? dirBox.Text : "C:\\"
            };
            if (fbd.ShowDialog(dlg) == DialogResult.OK)
            {
                var chosen = fbd.SelectedPath;
                // A chosen folder gets an ArenaPVP subfolder appended when it is not a client, is
                // not already named ArenaPVP and is not empty. This keeps the install apart from
                // existing files: choosing 'D:\Games' with other content yields
                // 'D:\Games\ArenaPVP', while an empty folder is used as is.
                if (!LauncherEngine.IsFullClientInstalled(chosen) &&
                    !chosen.EndsWith("ArenaPVP", StringComparison.OrdinalIgnoreCase) &&
                    Directory.EnumerateFileSystemEntries(chosen).Any())
                {
                    chosen = Path.Combine(chosen, "ArenaPVP");
                }
                dirBox.Text = chosen;
            }
        };
        UpdateDriveInfo();

        var fastCheck = new CheckBox
        {
            Text = LauncherI18n.T("Fast Install: Skip Background Music & NPC Voice (saves ~528 MB -> ~5.37 GB download)", "Instalación Rápida: Omitir Música y Voces NPC (ahorra ~528 MB -> ~5.37 GB descarga)"),
            Location = new Point(22, 180),
            Size = new Size(540, 24),
            ForeColor = TextPrimary,
            BackColor = Color.Transparent,
            Checked = false
        };

        // Checked by default; passed to the engine as CreateDesktopShortcut.
        var shortcutCheck = new CheckBox
        {
            Text = LauncherI18n.T("Create Desktop Shortcut (Arena PVP) and copy launcher into game folder", "Crear acceso directo en el Escritorio (Arena PVP) y copiar el launcher a la carpeta"),
            Location = new Point(22, 210),
            Size = new Size(540, 24),
            ForeColor = TextPrimary,
            BackColor = Color.Transparent,
            Checked = true
        };

        var tipBox = new Panel
        {
            Location = new Point(22, 246),
            Size = new Size(540, 44),
            BackColor = PanelSolid
        };
        tipBox.Paint += (_, ev) => {
            using var tipPen = new Pen(Color.FromArgb(70, BorderBlue), 1f);
            ev.Graphics.DrawRectangle(tipPen, 0, 0, tipBox.Width - 1, tipBox.Height - 1);
        };
        var tipLbl = new Label
        {
            Text = LauncherI18n.T("Already have an H5 client on this PC? Click 'I Already Have Client...' below\nto point the launcher to your existing folder instead of downloading again.", "¿Ya tienes un cliente H5 en esta PC? Haz clic en 'Ya Tengo el Cliente...' abajo\npara elegir tu carpeta existente sin descargar de nuevo."),
            Font = new Font("Segoe UI", 8.3f),
            ForeColor = TextMuted,
            Location = new Point(10, 7),
            Size = new Size(520, 32)
        };
        tipBox.Controls.Add(tipLbl);

        var existingClientBtn = new Button
        {
            Text = LauncherI18n.T("I Already Have Client...", "Ya Tengo el Cliente..."),
            Location = new Point(22, 306),
            Size = new Size(182, 36),
            BackColor = PanelSolid,
            ForeColor = PureBlue,
            FlatStyle = FlatStyle.Flat,
            Font = new Font("Segoe UI", 8.8f, FontStyle.Bold),
            Cursor = Cursors.Hand
        };
        existingClientBtn.FlatAppearance.BorderColor = Color.FromArgb(110, PureBlue);

        var startBtn = new Button
        {
            Text = LauncherI18n.T("START INSTALL (~5.9 GB)", "INICIAR (~5.9 GB)"),
            DialogResult = DialogResult.OK,
            Location = new Point(296, 306),
            Size = new Size(172, 36),
            BackColor = PureBlue,
            ForeColor = Color.FromArgb(4, 19, 34),
            FlatStyle = FlatStyle.Flat,
            Font = new Font("Segoe UI", 8.9f, FontStyle.Bold),
            Cursor = Cursors.Hand
        };
        startBtn.FlatAppearance.BorderSize = 0;

        // The download size on the start button follows the fast-install choice.
        fastCheck.CheckedChanged += (_, _) =>
        {
            startBtn.Text = fastCheck.Checked ? LauncherI18n.T("START INSTALL (~5.4 GB)", "INICIAR (~5.4 GB)") : LauncherI18n.T("START INSTALL (~5.9 GB)", "INICIAR (~5.9 GB)");
        };

        var cancelBtn = new Button
        {
            Text = LauncherI18n.T("CANCEL", "CANCELAR"),
            DialogResult = DialogResult.Cancel,
            Location = new Point(476, 306),
            Size = new Size(86, 36),
            BackColor = PanelSolid,
            ForeColor = TextPrimary,
            FlatStyle = FlatStyle.Flat,
            Font = new Font("Segoe UI", 8.6f, FontStyle.Bold),
            Cursor = Cursors.Hand
        };
        cancelBtn.FlatAppearance.BorderColor = Color.FromArgb(80, 255, 255, 255);

        // Set only when the user picked a valid existing client. It tells the code after
        // ShowDialog apart from a plain cancel, since both close with DialogResult.Cancel.
        bool pickedExisting = false;
        existingClientBtn.Click += (_, _) =>
        {
            using var fbd = new FolderBrowserDialog
            {
                Description = LauncherI18n.T("Select your existing H5 client folder (containing Maps, SysTextures, Textures, Animations)", "Selecciona tu carpeta existente del cliente H5 (con Maps, SysTextures, Textures, Animations)")
            };
            if (fbd.ShowDialog(dlg) == DialogResult.OK)
            {
                // A folder that fails IsFullClientInstalled is refused with a warning, and the
                // dialog stays open.
                if (!LauncherEngine.IsFullClientInstalled(fbd.SelectedPath))
                {
                    MessageBox.Show(LauncherI18n.T("That folder does not look like a full H5 client.\nMake sure it contains the Maps, SysTextures, Textures, and Animations folders.", "Esa carpeta no parece un cliente H5 completo.\nAsegúrate de que contenga las carpetas Maps, SysTextures, Textures y Animations."), LauncherI18n.T("Client Folder Not Recognized", "Carpeta de Cliente No Reconocida"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
                // Saves the folder, then closes as Cancel so the install branch after ShowDialog
                // is skipped.
                _config.GameDirectory = fbd.SelectedPath;
                _engine.SaveConfig(_config);
                pickedExisting = true;
                dlg.DialogResult = DialogResult.Cancel;
                dlg.Close();
            }
        };

        dlg.Controls.AddRange(new Control[]
        {
            titleLbl, descLbl, dirLbl, dirBox, browseBtn, driveInfoLbl,
            fastCheck, shortcutCheck, tipBox, existingClientBtn,
            startBtn, cancelBtn
        });

        // Enter starts the install; Escape cancels.
        dlg.AcceptButton = startBtn;
        dlg.CancelButton = cancelBtn;

        // The using declaration disposes the dialog only when this method returns, so its text box
        // and check boxes can still be read below.
        var result = dlg.ShowDialog(this);
        if (pickedExisting)
        {
            // Existing client: rerun the update check against the newly saved folder, without
            // awaiting it, instead of installing.
            _ = RunUpdateCheckAsync();
            return;
        }
        if (result != DialogResult.OK) return;

        string target = dirBox.Text.Trim();
        // A blank destination is caught only after the dialog has closed; the user must open it
        // again.
        if (string.IsNullOrWhiteSpace(target))
        {
            MessageBox.Show(LauncherI18n.T("Please enter a valid destination folder.", "Por favor ingresa una carpeta de destino válida."), LauncherI18n.T("Invalid Folder", "Carpeta Inválida"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        var installOpts = new ClientInstallOptions
        {
            TargetDirectory = target,
            SkipOptionalAudio = fastCheck.Checked,
            CreateDesktopShortcut = shortcutCheck.Checked
        };

        // Not awaited; RunFullClientInstallAsync catches its own failures.
        _ = RunFullClientInstallAsync(installOpts);
    }

    private async Task RunFullClientInstallAsync(ClientInstallOptions options)
    {
        // Takes over _syncCts. Install mode is set before SetBusyState(true), so the install
        // button stays enabled as a cancel button while everything else is locked.
        _syncCts?.Cancel();
        _syncCts = new CancellationTokenSource();
        var ct = _syncCts.Token;
        _isInstallingClient = true;
        _installClientButton.Text = LauncherI18n.T("Pause / Cancel", "Pausar / Cancelar");
        _installClientButton.ForeColor = MutantRed;
        _installClientButton.FlatAppearance.BorderColor = Color.FromArgb(165, MutantRed);
        SetBusyState(true);
        var progress = new Progress<UpdateProgressInfo>(UpdateProgressUI);

        try
        {
            // The install manifest URL from the last update manifest wins; otherwise the built-in
            // default is used.
            string manifestUrl = !string.IsNullOrWhiteSpace(_lastManifest?.ClientInstallUrl)
                ? _lastManifest!.ClientInstallUrl!
                : DefaultClientInstallUrl;

            _statusLabel.Text = LauncherI18n.T("Connecting to Cloudflare CDN...", "Conectando a Cloudflare CDN...");
            _detailLabel.Text = LauncherI18n.T("Loading full client package manifest", "Cargando manifiesto del cliente completo");
            _progressBar.Value = 0;

            // The install manifest is fetched first; the engine then installs from it, reporting
            // progress to the footer.
            var clientManifest = await _engine.FetchClientInstallManifestAsync(manifestUrl, ct);
            var result = await _engine.InstallFullClientAsync(clientManifest, options, progress, ct);

            // On success, the reported folder becomes the game folder. It is saved to the normal
            // config and also written into that folder through SaveConfigToDirectory.
            _config.GameDirectory = result.TargetDirectory;
            _engine.SaveConfig(_config);
            _engine.SaveConfigToDirectory(result.TargetDirectory, _config);
            _clientInstalled = true;
            _playButton.Text = LauncherI18n.T("PLAY NOW", "JUGAR AHORA");

            // Install mode ends before the follow-up update check, which takes over _syncCts
            // itself and releases busy state when it finishes.
            ResetInstallButtonStyle();

            await RunUpdateCheckAsync();
        }
        catch (OperationCanceledException)
        {
            // Cancellation comes from the install button or from anything else that cancels
            // _syncCts. It is shown as a pause, and the disk is checked again for a usable client.
            ResetInstallButtonStyle();

            _clientInstalled = LauncherEngine.IsFullClientInstalled(_config.GameDirectory);
            _playButton.Text = _clientInstalled ? LauncherI18n.T("PLAY NOW", "JUGAR AHORA") : LauncherI18n.T("INSTALL CLIENT", "INSTALAR CLIENTE");
            _statusLabel.Text = LauncherI18n.T("Client Installation Paused", "Instalación del Cliente Pausada");
            _detailLabel.Text = LauncherI18n.T("Download progress saved. Click Install Full Client anytime to resume.", "Progreso guardado. Haz clic en Instalar Cliente cuando quieras reanudar.");
            SetBusyState(false, true);
        }
        catch (Exception ex)
        {
            // Other failures also recheck the disk and report the error in the footer and in a
            // warning dialog.
            ResetInstallButtonStyle();

            _clientInstalled = LauncherEngine.IsFullClientInstalled(_config.GameDirectory);
            _playButton.Text = _clientInstalled ? LauncherI18n.T("PLAY NOW", "JUGAR AHORA") : LauncherI18n.T("INSTALL CLIENT", "INSTALAR CLIENTE");
            _statusLabel.Text = LauncherI18n.T("Client installation interrupted", "Instalación del cliente interrumpida");
            _detailLabel.Text = ex.Message;
            SetBusyState(false, true);
            MessageBox.Show(LauncherI18n.T($"Full client installation stopped:\n{ex.Message}\n\nYour progress is saved. Click 'Install Full Client' again to resume from where it stopped.", $"La instalación del cliente se detuvo:\n{ex.Message}\n\nTu progreso está guardado. Haz clic en 'Instalar Cliente' de nuevo para reanudar."), LauncherI18n.T("Installation Interrupted", "Instalación Interrumpida"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    private void RenderNews(List<NewsItem> items)
    {
        // Rebuilds the news box from scratch; an empty list shows a welcome line. Each item
        // becomes a blue monospace date, a bold white title and a grey body, followed by a blank
        // line.
        _newsBox.Clear();
        if (items.Count == 0)
        {
            _newsBox.AppendText(LauncherI18n.T("Welcome to Arena PVP! Click PLAY NOW to enter the realm.", "¡Bienvenido a Arena PVP! Haz clic en JUGAR AHORA para entrar al reino."));
            return;
        }

        foreach (var item in items)
        {
            // Font and colour are set on the empty selection at the end before each AppendText, so
            // the appended text takes that formatting.
            _newsBox.SelectionFont = new Font("Consolas", 8.8f, FontStyle.Bold);
            _newsBox.SelectionColor = PureBlue;
            _newsBox.AppendText($"[{item.Date}]  ");

            _newsBox.SelectionFont = new Font("Segoe UI", 10.2f, FontStyle.Bold);
            _newsBox.SelectionColor = Color.White;
            _newsBox.AppendText($"{LauncherI18n.TranslateNewsText(item.Title)}\n");

            _newsBox.SelectionFont = new Font("Segoe UI", 9.2f, FontStyle.Regular);
            _newsBox.SelectionColor = Color.FromArgb(196, 208, 224);
            _newsBox.AppendText($"{LauncherI18n.TranslateNewsText(item.Body)}\n\n");
        }
        // Moves the caret back to the start so the box shows the first entry, not the end reached
        // by appending.
        _newsBox.SelectionStart = 0;
        _newsBox.ScrollToCaret();
    }

    // === CABINET AUTHENTICATION & GAME LAUNCH FLOW ===
    private async Task InitializeCabinetAuthAsync()
    {
        // A saved token is used only when 'remember' is on; UnprotectToken turns the stored value
        // back into the token.
        string savedToken = _config.RememberCabinet ? LauncherEngine.UnprotectToken(_config.CabinetTokenProtected) : "";
        if (!string.IsNullOrWhiteSpace(savedToken))
        {
            _isAuthenticating = true;
            _authSignInBtn.Enabled = false;
            _authSignInBtn.Text = LauncherI18n.T("VERIFYING...", "VERIFICANDO...");
            _authStatusLabel.ForeColor = AccentGoldBright;
            _authStatusLabel.Text = LauncherI18n.T("Verifying saved Cabinet session...", "Verificando sesión guardada del Gabinete...");

            try
            {
                // Valid session: unlock with the saved token. The return still runs finally, which
                // re-enables the sign-in button behind the now hidden overlay.
                var session = await _engine.ValidateCabinetSessionAsync(_config.WebsiteUrl, savedToken, CancellationToken.None);
                if (session.Authenticated && session.Cabinet != null)
                {
                    _isAuthenticating = false;
                    await UnlockForCabinetAsync(session, savedToken);
                    return;
                }
                else
                {
                    // Rejected session: the stored token is wiped and saved, then the server's
                    // error or a generic expiry message is shown.
                    _config.CabinetTokenProtected = "";
                    _engine.SaveConfig(_config);
                    LockToCabinetLogin(session.Error ?? LauncherI18n.T("Session expired. Please sign in again.", "Sesión expirada. Inicia sesión de nuevo."));
                }
            }
            catch
            {
                // A network failure keeps the stored token, so the next start tries it again.
                LockToCabinetLogin(LauncherI18n.T("Could not reach website server. Check connection and sign in.", "No se pudo conectar al servidor web. Verifica tu conexión e inicia sesión."));
            }
            finally
            {
                _isAuthenticating = false;
                _authSignInBtn.Enabled = true;
                _authSignInBtn.Text = LauncherI18n.T("SIGN IN", "INICIAR SESIÓN");
            }
        }
        else
        {
            // No saved session: show the overlay without a message and focus the first empty
            // field.
            LockToCabinetLogin("");
            if (string.IsNullOrWhiteSpace(_authUserBox.Text)) _authUserBox.Focus();
            else _authPassBox.Focus();
        }
    }

    private async Task SubmitCabinetLoginAsync()
    {
        // Guards against a second submit when Enter and the button fire together.
        if (_isAuthenticating) return;
        // Only the user name is trimmed; the password is sent exactly as typed.
        string user = _authUserBox.Text.Trim();
        string pass = _authPassBox.Text;

        if (string.IsNullOrWhiteSpace(user) || string.IsNullOrWhiteSpace(pass))
        {
            _authStatusLabel.ForeColor = MutantRed;
            _authStatusLabel.Text = LauncherI18n.T("Enter your Website Cabinet username (or email) and password.", "Ingresa tu usuario (o correo) y contraseña del Gabinete.");
            return;
        }

        _isAuthenticating = true;
        _authSignInBtn.Enabled = false;
        _authSignInBtn.Text = LauncherI18n.T("SIGNING IN...", "INICIANDO...");
        _authStatusLabel.ForeColor = AccentGoldBright;
        _authStatusLabel.Text = LauncherI18n.T("Authenticating with Arena PVP Cabinet...", "Autenticando con el Gabinete de Arena PVP...");

        try
        {
            var response = await _engine.LoginCabinetAsync(_config.WebsiteUrl, user, pass, CancellationToken.None);
            // Success needs Ok, a cabinet and a non-blank token. Otherwise the server's error, or
            // a generic one, is shown and the password is selected for retyping.
            if (!response.Ok || response.Cabinet == null || string.IsNullOrWhiteSpace(response.Token))
            {
                _authStatusLabel.ForeColor = MutantRed;
                _authStatusLabel.Text = response.Error ?? LauncherI18n.T("Invalid Cabinet username/email or password.", "Usuario/correo o contraseña del Gabinete incorrectos.");
                _authPassBox.SelectAll();
                _authPassBox.Focus();
                return;
            }

            // The username is always saved. The token is stored, in protected form, only when the
            // box is checked; unchecking it replaces any earlier saved token with an empty value.
            _config.CabinetUsername = response.Cabinet.Username;
            _config.RememberCabinet = _authRememberCheck.Checked;
            _config.CabinetTokenProtected = _authRememberCheck.Checked ? LauncherEngine.ProtectToken(response.Token) : "";
            _engine.SaveConfig(_config);

            // The password box is cleared before unlocking. finally runs only after
            // UnlockForCabinetAsync, which awaits the first update check, so the sign-in flag
            // stays set until that check ends.
            _authPassBox.Clear();
            await UnlockForCabinetAsync(response, response.Token);
        }
        catch (Exception ex)
        {
            _authStatusLabel.ForeColor = MutantRed;
            _authStatusLabel.Text = LauncherI18n.T($"Unable to connect to website: {ex.Message}", $"No se pudo conectar al sitio web: {ex.Message}");
        }
        finally
        {
            _isAuthenticating = false;
            _authSignInBtn.Enabled = true;
            _authSignInBtn.Text = LauncherI18n.T("SIGN IN", "INICIAR SESIÓN");
        }
    }

    private async Task UnlockForCabinetAsync(CabinetAuthResponse session, string token)
    {
        // Stores the session and token and shows the badge, gold when game accounts exist and blue
        // otherwise. It then hides the overlay and starts the telemetry timer.
        _cabinetSession = session;
        _activeCabinetToken = token;
        int accountCount = session.GameAccounts?.Count ?? 0;

        UpdateCabinetBadgeText();
        _cabinetBadgeLabel.ForeColor = accountCount > 0 ? AccentGoldBright : PureBlue;
        _cabinetBadgeLabel.Visible = true;
        _cabinetSignOutBtn.Visible = true;

        _authStatusLabel.Text = "";
        _authOverlayPanel.Visible = false;
        _telemetryTimer.Start();

        // The telemetry refresh runs without being awaited, alongside the update check that is
        // awaited.
        _ = RefreshTelemetryAndStatusAsync();
        await RunUpdateCheckAsync();
    }

    private void LockToCabinetLogin(string message)
    {
        // Returns the window to the signed-out state: cancels any running operation, stops
        // telemetry polling, forgets the session and token, and disables play. Check and settings
        // are re-enabled but lie under the overlay. An empty message is shown muted, any other in
        // red.
        _syncCts?.Cancel();
        _telemetryTimer.Stop();
        _cabinetSession = null;
        _activeCabinetToken = "";

        _cabinetBadgeLabel.Visible = false;
        _cabinetSignOutBtn.Visible = false;

        SetBusyState(false, false);
        _authStatusLabel.ForeColor = string.IsNullOrWhiteSpace(message) ? TextMuted : MutantRed;
        _authStatusLabel.Text = message;
        _authOverlayPanel.Visible = true;
        // Raised again so the overlay sits above every panel each time it returns.
        _authOverlayPanel.BringToFront();
    }

    private async Task SignOutCabinetAsync()
    {
        // The token is copied first because LockToCabinetLogin clears the field. The stored token
        // is wiped and the UI locked before the server logout is awaited, so the window locks at
        // once however long that call takes. The saved username is kept.
        string token = _activeCabinetToken;
        _config.CabinetTokenProtected = "";
        _engine.SaveConfig(_config);
        _authPassBox.Clear();
        
        LockToCabinetLogin(LauncherI18n.T("Signed out. Sign in with your Cabinet account to continue.", "Sesión cerrada. Inicia sesión con tu Gabinete para continuar."));

        if (!string.IsNullOrWhiteSpace(token))
            await _engine.LogoutCabinetAsync(_config.WebsiteUrl, token);
    }

    private async Task LaunchGameAsync()
    {
        // Without a session, launching is refused and the sign-in overlay returns.
        if (_cabinetSession?.Cabinet == null)
        {
            LockToCabinetLogin(LauncherI18n.T("Please sign in with your Website Cabinet account first.", "Inicia sesión primero con tu cuenta de Gabinete."));
            return;
        }

        // With no game accounts known, the session is revalidated once with the in-memory token,
        // so accounts created on the website since sign-in are picked up. Any error leaves the old
        // session in place.
        if (_cabinetSession.GameAccounts == null || _cabinetSession.GameAccounts.Count == 0)
        {
            if (!string.IsNullOrWhiteSpace(_activeCabinetToken))
            {
                try
                {
                    var refreshedSession = await _engine.ValidateCabinetSessionAsync(_config.WebsiteUrl, _activeCabinetToken, CancellationToken.None);
                    if (refreshedSession.Authenticated && refreshedSession.Cabinet != null)
                    {
                        _cabinetSession = refreshedSession;
                        int accountCount = refreshedSession.GameAccounts?.Count ?? 0;
                        UpdateCabinetBadgeText();
                        _cabinetBadgeLabel.ForeColor = accountCount > 0 ? AccentGoldBright : PureBlue;
                    }
                }
                catch { }
            }
        }

        // Still no accounts: Yes opens the account page and stops; No falls through and launches
        // anyway.
        if (_cabinetSession.GameAccounts == null || _cabinetSession.GameAccounts.Count == 0)
        {
            var res = MessageBox.Show(
                LauncherI18n.T("You have not created an in-game account inside your Website Cabinet yet.\n\nWould you like to open your Website Cabinet now to create your in-game login?", "Aún no has creado una cuenta de juego dentro de tu Gabinete Web.\n\n¿Deseas abrir tu Gabinete ahora para crear tu cuenta de juego?"),
                LauncherI18n.T("Create In-Game Account First", "Crea una Cuenta de Juego Primero"),
                MessageBoxButtons.YesNo,
                MessageBoxIcon.Information);
            
            if (res == DialogResult.Yes)
            {
                OpenWebsiteUrl(_config.WebsiteUrl.TrimEnd('/') + "/?tab=account");
                return;
            }
        }

        // The executable path is relative to the game folder, or to the launcher's folder when
        // that is blank. It comes from the manifest, or is 'system/l2.exe' by default.
        string dir = string.IsNullOrWhiteSpace(_config.GameDirectory) ? LauncherEngine.ExecutableDirectory : _config.GameDirectory;
        string exe = _lastManifest?.LaunchExe;
        if (string.IsNullOrWhiteSpace(exe)) exe = "system/l2.exe";

        // TryResolveSafePath must accept the combination and the file must exist; otherwise a
        // dialog names the attempted path and nothing starts.
        if (!LauncherEngine.TryResolveSafePath(dir, exe, out string safePath) || !File.Exists(safePath))
        {
            MessageBox.Show(LauncherI18n.T($"Could not find the game executable:\n{Path.Combine(dir, exe)}\n\nPlace ArenaPvPLauncher.exe in your H5 client folder, or set the Game Folder in Settings.", $"No se encontró el ejecutable del juego:\n{Path.Combine(dir, exe)}\n\nColoca ArenaPvPLauncher.exe en tu carpeta del cliente H5, o selecciona la carpeta en Ajustes."), LauncherI18n.T("Game Client Not Found", "Cliente del Juego No Encontrado"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        try
        {
            // The game runs with the manifest's arguments (empty if none) and its own folder as
            // working directory; the launcher then minimizes and refreshes the presence.
            Process.Start(new ProcessStartInfo
            {
                FileName = safePath,
                Arguments = _lastManifest?.LaunchArgs ?? "",
                WorkingDirectory = Path.GetDirectoryName(safePath) ?? dir,
                UseShellExecute = true
            });
            WindowState = FormWindowState.Minimized;
            TriggerDiscordPresenceUpdate();
        }
        catch (Exception ex)
        {
            MessageBox.Show(LauncherI18n.T($"Failed to start the game client:\n{ex.Message}", $"Error al iniciar el cliente del juego:\n{ex.Message}"), LauncherI18n.T("Launch Error", "Error al Iniciar"), MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    private void OpenSettingsDialog()
    {
        // Modal settings dialog built in code and prefilled from _config. Nothing is written until
        // SAVE; Cancel or closing the dialog discards all edits.
        using var dlg = new Form
        {
            Text = LauncherI18n.T("Arena PVP Launcher Settings", "Ajustes del Launcher de Arena PVP"),
            Size = new Size(560, 444),
            FormBorderStyle = FormBorderStyle.FixedDialog,
            MaximizeBox = false,
            MinimizeBox = false,
            StartPosition = FormStartPosition.CenterParent,
            BackColor = BgDark,
            ForeColor = TextPrimary,
            Icon = _l2Icon
        };

        var manifestLbl = new Label { Text = LauncherI18n.T("UPDATE MANIFEST URL:", "URL DEL MANIFIESTO DE ACTUALIZACIÓN:"), Font = new Font("Segoe UI", 8.2f, FontStyle.Bold), Location = new Point(22, 18), AutoSize = true, ForeColor = PureBlue };
        var urlBox = new TextBox { Text = _config.ManifestUrl, Location = new Point(22, 40), Width = 498, BackColor = PanelSolid, ForeColor = TextPrimary };

        var webLbl = new Label { Text = LauncherI18n.T("WEBSITE / TELEMETRY URL:", "URL DEL SITIO WEB / TELEMETRÍA:"), Font = new Font("Segoe UI", 8.2f, FontStyle.Bold), Location = new Point(22, 76), AutoSize = true, ForeColor = PureBlue };
        var webBox = new TextBox { Text = _config.WebsiteUrl, Location = new Point(22, 98), Width = 498, BackColor = PanelSolid, ForeColor = TextPrimary };

        var hostLbl = new Label { Text = LauncherI18n.T("SERVER HOST:", "HOST DEL SERVIDOR:"), Font = new Font("Segoe UI", 8.2f, FontStyle.Bold), Location = new Point(22, 134), AutoSize = true, ForeColor = PureBlue };
        var hostBox = new TextBox { Text = _config.ServerHost, Location = new Point(22, 156), Width = 270, BackColor = PanelSolid, ForeColor = TextPrimary };

        var loginPortLbl = new Label { Text = LauncherI18n.T("LOGIN PORT:", "PUERTO LOGIN:"), Font = new Font("Segoe UI", 8.2f, FontStyle.Bold), Location = new Point(304, 134), AutoSize = true, ForeColor = PureBlue };
        var loginPortBox = new TextBox { Text = _config.LoginPort.ToString(), Location = new Point(304, 156), Width = 100, BackColor = PanelSolid, ForeColor = TextPrimary };

        var gamePortLbl = new Label { Text = LauncherI18n.T("GAME PORT:", "PUERTO JUEGO:"), Font = new Font("Segoe UI", 8.2f, FontStyle.Bold), Location = new Point(416, 134), AutoSize = true, ForeColor = PureBlue };
        var gamePortBox = new TextBox { Text = _config.GamePort.ToString(), Location = new Point(416, 156), Width = 104, BackColor = PanelSolid, ForeColor = TextPrimary };

        var dirLbl = new Label { Text = LauncherI18n.T("H5 CLIENT FOLDER:", "CARPETA DEL CLIENTE H5:"), Font = new Font("Segoe UI", 8.2f, FontStyle.Bold), Location = new Point(22, 198), AutoSize = true, ForeColor = PureBlue };
        var dirBox = new TextBox { Text = _config.GameDirectory, Location = new Point(22, 220), Width = 404, BackColor = PanelSolid, ForeColor = TextPrimary };
        var browseBtn = new Button { Text = LauncherI18n.T("Browse...", "Examinar..."), Location = new Point(434, 219), Size = new Size(86, 25), BackColor = PanelSolid, ForeColor = TextPrimary, FlatStyle = FlatStyle.Flat };
        browseBtn.FlatAppearance.BorderColor = Color.FromArgb(115, PureBlue);
        browseBtn.Click += (_, _) =>
        {
            using var fbd = new FolderBrowserDialog { SelectedPath = dirBox.Text };
            if (fbd.ShowDialog(dlg) == DialogResult.OK) dirBox.Text = fbd.SelectedPath;
        };

        var langLbl = new Label { Text = LauncherI18n.T("LAUNCHER LANGUAGE:", "IDIOMA DEL LAUNCHER:"), Font = new Font("Segoe UI", 8.2f, FontStyle.Bold), Location = new Point(22, 260), AutoSize = true, ForeColor = PureBlue };
        var langCombo = new ComboBox
        {
            DropDownStyle = ComboBoxStyle.DropDownList,
            Location = new Point(22, 282),
            Width = 220,
            BackColor = PanelSolid,
            ForeColor = TextPrimary,
            FlatStyle = FlatStyle.Flat
        };
        langCombo.Items.Add("English (US)");
        langCombo.Items.Add("Español");
        langCombo.SelectedIndex = LauncherI18n.IsSpanish ? 1 : 0;

        var rpcCheck = new CheckBox
        {
            Text = LauncherI18n.T("Show Discord Rich Presence", "Mostrar actividad en Discord"),
            Location = new Point(260, 282),
            Size = new Size(260, 24),
            ForeColor = TextPrimary,
            BackColor = Color.Transparent,
            Checked = _config.EnableDiscordRpc
        };

        var resetBtn = new Button { Text = LauncherI18n.T("RESET DEFAULTS", "RESTAURAR"), Location = new Point(22, 348), Size = new Size(164, 34), BackColor = PanelSolid, ForeColor = TextMuted, FlatStyle = FlatStyle.Flat, Font = new Font("Segoe UI", 8.4f, FontStyle.Bold) };
        resetBtn.FlatAppearance.BorderColor = Color.FromArgb(65, 255, 255, 255);
        // Reset only refills the five connection fields from a fresh LauncherConfig. Folder,
        // language and the Discord choice keep their current values, and nothing is saved until
        // SAVE.
        resetBtn.Click += (_, _) =>
        {
            var fresh = new LauncherConfig();
            urlBox.Text = fresh.ManifestUrl;
            webBox.Text = fresh.WebsiteUrl;
            hostBox.Text = fresh.ServerHost;
            loginPortBox.Text = fresh.LoginPort.ToString();
            gamePortBox.Text = fresh.GamePort.ToString();
        };

        var saveBtn = new Button { Text = LauncherI18n.T("SAVE", "GUARDAR"), DialogResult = DialogResult.OK, Location = new Point(332, 348), Size = new Size(90, 34), BackColor = PureBlue, ForeColor = Color.FromArgb(4, 19, 34), FlatStyle = FlatStyle.Flat, Font = new Font("Segoe UI", 9f, FontStyle.Bold) };
        saveBtn.FlatAppearance.BorderSize = 0;

        var cancelBtn = new Button { Text = LauncherI18n.T("CANCEL", "CANCELAR"), DialogResult = DialogResult.Cancel, Location = new Point(430, 348), Size = new Size(90, 34), BackColor = PanelSolid, ForeColor = TextPrimary, FlatStyle = FlatStyle.Flat, Font = new Font("Segoe UI", 8.6f, FontStyle.Bold) };
        cancelBtn.FlatAppearance.BorderColor = Color.FromArgb(75, 255, 255, 255);

        dlg.Controls.AddRange(new Control[] { manifestLbl, urlBox, webLbl, webBox, hostLbl, hostBox, loginPortLbl, loginPortBox, gamePortLbl, gamePortBox, dirLbl, dirBox, browseBtn, langLbl, langCombo, rpcCheck, resetBtn, saveBtn, cancelBtn });
        dlg.AcceptButton = saveBtn; dlg.CancelButton = cancelBtn;

        if (dlg.ShowDialog(this) == DialogResult.OK)
        {
            _config.ManifestUrl = urlBox.Text.Trim();
            _config.WebsiteUrl = webBox.Text.Trim();
            _config.ServerHost = hostBox.Text.Trim();
            // A port is replaced only when it parses and lies in 1..65535; '70000' or 'abc'
            // silently keeps the previous port.
            if (int.TryParse(loginPortBox.Text.Trim(), out int lp) && lp > 0 && lp <= 65535) _config.LoginPort = lp;
            if (int.TryParse(gamePortBox.Text.Trim(), out int gp) && gp > 0 && gp <= 65535) _config.GamePort = gp;
            // A blank folder is stored as empty; OpenGameFolder and LaunchGameAsync then fall back
            // to the launcher's own directory.
            _config.GameDirectory = dirBox.Text.Trim();
            _config.EnableDiscordRpc = rpcCheck.Checked;
            // Index 1 is Español; any other selection means English.
            string newLang = langCombo.SelectedIndex == 1 ? "es" : "en";
            _config.Language = newLang;
            LauncherI18n.SetLanguage(newLang);
            _engine.SaveConfig(_config);
            ApplyLanguage();
            TriggerDiscordPresenceUpdate();
            // When signed in, the new host, ports and URLs take effect at once through a telemetry
            // refresh and a new update check, neither of them awaited. While locked, they apply at
            // the next sign-in.
            if (_cabinetSession != null)
            {
                _ = RefreshTelemetryAndStatusAsync();
                _ = RunUpdateCheckAsync();
            }
        }
    }
}
