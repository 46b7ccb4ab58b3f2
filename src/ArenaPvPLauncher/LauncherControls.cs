/*
 * Owner-drawn controls that MainForm builds its screens from: the header title, the language flag
 * buttons, the gold action buttons, the gold progress bar and the round logo. They paint in the
 * window's palette (gold accents, alert red, electric blue) with the same gradients.
 */
using System.Drawing.Drawing2D;

namespace ArenaPvPLauncher;

/// <summary>
/// Colours shared by the controls in this file; AccentGold also tints the progress bar border at
/// alpha 90 and the logo ring, and PanelSolid is the ground for flags, the bar and an empty logo.
/// </summary>
internal static class LauncherPalette
{
    public static readonly Color AccentGold = Color.FromArgb(240, 190, 79);
    public static readonly Color AccentGoldBright = Color.FromArgb(255, 217, 120);
    public static readonly Color MutantRed = Color.FromArgb(255, 42, 75);
    public static readonly Color PureBlue = Color.FromArgb(0, 212, 255);
    public static readonly Color PanelSolid = Color.FromArgb(15, 21, 35);
    public static readonly Color TextMuted = Color.FromArgb(148, 163, 184);
}

/// <summary>Italic bold header title filled with a blue-to-red gradient.</summary>
public sealed class KineticBrandTitle : Control
{
    /// <summary>
    /// SupportsTransparentBackColor must be on before BackColor becomes Transparent, because a
    /// Control otherwise throws on a transparent back colour; UserPaint hands all drawing to
    /// OnPaint.
    /// </summary>
    public KineticBrandTitle(string text)
    {
        SetStyle(ControlStyles.SupportsTransparentBackColor | ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint, true);
        BackColor = Color.Transparent;
        Font = new Font("Segoe UI", 18f, FontStyle.Bold | FontStyle.Italic);
        Text = text;
    }

    protected override void OnTextChanged(EventArgs e)
    {
        base.OnTextChanged(e);
        Invalidate();
    }

    /// <summary>
    /// The gradient spans the whole control, not the text, so a letter's colour depends on where it
    /// sits: in a control 200 px wide, a letter at x = 100 is halfway from blue to red. Math.Max
    /// keeps the brush rectangle at least 1×1, since LinearGradientBrush throws on a zero width or
    /// height. The text is drawn unmeasured from the corner and is cut off past the edge.
    /// </summary>
    protected override void OnPaint(PaintEventArgs e)
    {
        e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
        e.Graphics.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAlias;
        using var brush = new LinearGradientBrush(new Rectangle(0, 0, Math.Max(Width, 1), Math.Max(Height, 1)), LauncherPalette.PureBlue, LauncherPalette.MutantRed, 0f);
        e.Graphics.DrawString(Text, Font, brush, 0, 0);
    }
}

/// <summary>A small flag for "en" or "es"; the selected one gets a gold frame.</summary>
public sealed class LanguageFlagButton : Button
{
    private readonly string _language;
    private bool _isSelected;

    /// <summary>
    /// Only the exact string "es" draws the Spanish flag; "en" and any other value, "ES" included,
    /// draw the striped one.
    /// </summary>
    public LanguageFlagButton(string language)
    {
        _language = language;
        FlatStyle = FlatStyle.Flat;
        FlatAppearance.BorderSize = 0;
        Cursor = Cursors.Hand;
    }

    public bool IsSelected
    {
        get => _isSelected;
        set
        {
            _isSelected = value;
            Invalidate();
        }
    }

    /// <summary>
    /// The whole face is drawn here without base.OnPaint, so Clear hides the default button look.
    /// For a 40×30 button the flag is 33×21 at (3,4) and the frame is 37×25 at (1,2), leaving a gap
    /// of 2 to 3 px between them.
    /// </summary>
    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        var r = new Rectangle(3, 4, Width - 7, Height - 9);
        g.Clear(LauncherPalette.PanelSolid);
        if (_language == "es")
        {
            // Red, yellow (double height), red.
            var band = r.Height / 4;
            g.FillRectangle(Brushes.Firebrick, r.X, r.Y, r.Width, band);
            g.FillRectangle(Brushes.Gold, r.X, r.Y + band, r.Width, r.Height - 2 * band);
            g.FillRectangle(Brushes.Firebrick, r.X, r.Bottom - band, r.Width, band);
        }
        else
        {
            // Red and white stripes with a blue canton.
            for (var i = 0; i < 7; i++)
            {
                // Each stripe runs from its own boundary i·h/7 to the next one, so the seven
                // stripes tile without gaps when the height is not a multiple of 7: a height of 20
                // gives boundaries 0, 2, 5, 8, 11, 14, 17 and 20. Even indexes are red, so red is
                // at both the top and the bottom.
                var y = r.Y + i * r.Height / 7;
                g.FillRectangle(i % 2 == 0 ? Brushes.Firebrick : Brushes.White, r.X, y, r.Width, r.Y + (i + 1) * r.Height / 7 - y);
            }
            // The canton takes two fifths of the width and covers the top four stripes; a height
            // of 21 makes it 12 px tall, exactly the fourth boundary.
            g.FillRectangle(Brushes.Navy, r.X, r.Y, r.Width * 2 / 5, r.Height * 4 / 7);
        }

        using var pen = new Pen(_isSelected ? LauncherPalette.AccentGoldBright : Color.FromArgb(60, 255, 255, 255), _isSelected ? 2f : 1f);
        g.DrawRectangle(pen, 1, 2, Width - 3, Height - 5);
    }
}

/// <summary>Main action button: gold gradient, dark text; grey and muted when disabled.</summary>
public sealed class GoldActionButton : Button
{
    public GoldActionButton()
    {
        FlatStyle = FlatStyle.Flat;
        FlatAppearance.BorderSize = 0;
        Font = new Font("Segoe UI", 16f, FontStyle.Bold | FontStyle.Italic);
        Cursor = Cursors.Hand;
    }

    /// <summary>
    /// The colours depend on Enabled, so a change of state needs a repaint.
    /// </summary>
    protected override void OnEnabledChanged(EventArgs e)
    {
        base.OnEnabledChanged(e);
        Invalidate();
    }

    /// <summary>
    /// The face is painted entirely here without base.OnPaint, so the standard pressed and focus
    /// visuals never show. At 90 degrees the gradient runs from bright gold at the top to darker
    /// gold at the bottom, and WordBreak wraps a long label inside the button.
    /// </summary>
    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        var rect = new Rectangle(0, 0, Math.Max(Width, 1), Math.Max(Height, 1));
        var top = Enabled ? LauncherPalette.AccentGoldBright : Color.FromArgb(70, 76, 88);
        var bottom = Enabled ? LauncherPalette.AccentGold : Color.FromArgb(42, 47, 58);
        using var fill = new LinearGradientBrush(rect, top, bottom, 90f);
        g.FillRectangle(fill, rect);
        using var border = new Pen(Enabled ? LauncherPalette.MutantRed : Color.FromArgb(90, 255, 255, 255), 2f);
        g.DrawRectangle(border, 1, 1, Width - 3, Height - 3);
        TextRenderer.DrawText(g, Text, Font, rect, Enabled ? Color.FromArgb(20, 14, 6) : LauncherPalette.TextMuted, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.WordBreak);
    }
}

/// <summary>Thin progress bar from 0 to 100 with a gold fill.</summary>
public sealed class GoldProgressBar : Control
{
    private int _value;

    public GoldProgressBar()
    {
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint, true);
    }

    public int Value
    {
        get => _value;
        set
        {
            // Out-of-range values are pinned, not rejected: 130 stores 100 and -5 stores 0.
            _value = Math.Clamp(value, 0, 100);
            Invalidate();
        }
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.Clear(LauncherPalette.PanelSolid);
        // Multiplying before dividing keeps small values visible: a 250 px bar at 37 fills 9250 /
        // 100 = 92 px. A zero fill skips the brush, which would throw on a zero-width rectangle.
        // The gradient spans only the filled part, so its bright end always sits at the leading
        // edge.
        var fillWidth = Width * _value / 100;
        if (fillWidth > 0)
        {
            using var fill = new LinearGradientBrush(new Rectangle(0, 0, fillWidth, Math.Max(Height, 1)), LauncherPalette.AccentGold, LauncherPalette.AccentGoldBright, 0f);
            g.FillRectangle(fill, 0, 0, fillWidth, Height);
        }
        using var border = new Pen(Color.FromArgb(90, LauncherPalette.AccentGold));
        g.DrawRectangle(border, 0, 0, Width - 1, Height - 1);
    }
}

/// <summary>The logo clipped to a circle with a gold ring; without an image only the ring shows.</summary>
public sealed class CircularLogoBox : Control
{
    private readonly Image? _image;

    public CircularLogoBox(Image? image)
    {
        _image = image;
        SetStyle(ControlStyles.SupportsTransparentBackColor | ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint, true);
        BackColor = Color.Transparent;
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        // The 2 px ring pen is centred on the ellipse edge, so the inset keeps the ring inside the
        // control: in a 64 px control the ellipse runs from 2 to 61.
        var rect = new Rectangle(2, 2, Width - 5, Height - 5);
        using var path = new GraphicsPath();
        path.AddEllipse(rect);
        if (_image is not null)
        {
            // The clip cuts the square image to the circle; it is reset before the ring is drawn
            // so that the ring's outer half is not clipped away.
            g.SetClip(path);
            g.DrawImage(_image, rect);
            g.ResetClip();
        }
        else
        {
            using var fill = new SolidBrush(LauncherPalette.PanelSolid);
            g.FillPath(fill, path);
        }
        using var ring = new Pen(LauncherPalette.AccentGold, 2f);
        g.DrawEllipse(ring, rect);
    }
}
