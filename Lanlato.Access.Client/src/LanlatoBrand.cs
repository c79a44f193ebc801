/*
 * Supplies the client's shared colors, version string, embedded images and control styling, and
 * draws rounded cards and buttons. Every color is read through a property that checks
 * SystemInformation.HighContrast on each access, so styling code picks between fixed brand colors
 * and system colors at the moment it runs. StyleButton, LanlatoBrandCard and LanlatoRoundedButton
 * all build on these colors, and the two controls share RoundedRectangle for their outlines.
 * Images and icons come from manifest resources, and each is copied so the caller owns an object
 * that no longer depends on the resource stream.
 */
using System.Drawing.Drawing2D;
using System.Reflection;

namespace Lanlato.Access.Client;

/// <summary>
/// Applies the Lanlato Access visual identity consistently across the native
/// Windows administration surfaces. High-contrast mode deliberately retains
/// the user's system colors and stricter borders.
/// </summary>
internal static class LanlatoBrand
{
    /// <summary>
    /// Because the high-contrast check runs on every read, colors already assigned to a control do
    /// not change on their own when the setting is toggled; only later reads see the new palette.
    /// </summary>
    internal static Color Background => SystemInformation.HighContrast
        ? SystemColors.Window
        : Color.FromArgb(245, 247, 250);

    internal static Color Card => SystemInformation.HighContrast
        ? SystemColors.Window
        : Color.White;

    internal static Color Ink => SystemInformation.HighContrast
        ? SystemColors.WindowText
        : Color.FromArgb(31, 41, 55);

    internal static Color Muted => SystemInformation.HighContrast
        ? SystemColors.WindowText
        : Color.FromArgb(96, 108, 125);

    /// <summary>Darker gold used for labels, focus rings and text on pale fields.</summary>
    internal static Color Gold => SystemInformation.HighContrast
        ? SystemColors.Highlight
        : Color.FromArgb(143, 107, 36);

    internal static Color GoldDeep => SystemInformation.HighContrast
        ? SystemColors.WindowText
        : Color.FromArgb(115, 83, 27);

    internal static Color GoldSoft => SystemInformation.HighContrast
        ? SystemColors.Highlight
        : Color.FromArgb(243, 234, 209);

    internal static Color Border => SystemInformation.HighContrast
        ? SystemColors.WindowText
        : Color.FromArgb(214, 222, 232);

    internal static Color Success => SystemInformation.HighContrast
        ? SystemColors.WindowText
        : Color.FromArgb(31, 111, 75);

    internal static Color Attention => SystemInformation.HighContrast
        ? SystemColors.WindowText
        : Color.FromArgb(142, 99, 14);

    internal static Color Neutral => SystemInformation.HighContrast
        ? SystemColors.WindowText
        : Color.FromArgb(99, 111, 126);

    /// <summary>
    /// Drops everything from the first '+' onward, so "3.1.0+abc" becomes "3.1.0", and a string
    /// without '+' passes through whole; the literal is used only when the attribute is absent.
    /// </summary>
    internal static string Version =>
        typeof(LanlatoBrand).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()
            ?.InformationalVersion.Split('+')[0] ?? "3.0.24";

    internal static Image LoadMark()
    {
        using var stream = Resource("Lanlato.Access.Client.Brand.Mark.png");
        // Image.FromStream needs its stream to stay open for as long as the image lives, so the
        // image is copied into a new Bitmap that outlives both disposed objects.
        using var image = Image.FromStream(stream);
        return new Bitmap(image);
    }

    internal static Icon LoadIcon()
    {
        using var stream = Resource("Lanlato.Access.Client.Brand.Icon.ico");
        using var icon = new Icon(stream);
        // The clone is independent of the icon disposed at the end of this method; the caller owns
        // it.
        return (Icon)icon.Clone();
    }

    /// <summary>
    /// Names must match the manifest resource names exactly; a missing resource throws here rather
    /// than passing null to the image or icon loaders.
    /// </summary>
    private static Stream Resource(string name) =>
        Assembly.GetExecutingAssembly().GetManifestResourceStream(name)
        ?? throw new InvalidOperationException("Lanlato brand resource is missing.");

    /// <summary>
    /// Applies a flat button recipe with a 34 pixel baseline height and
    /// symmetric padding. Primary controls use the semantic disabled treatment
    /// instead of Windows' partially transparent disabled bitmap, so action
    /// state remains legible in standard and high-contrast rendering.
    /// </summary>
    internal static void StyleButton(Button button, bool primary = false, bool destructive = false)
    {
        button.FlatStyle = FlatStyle.Flat;
        button.UseVisualStyleBackColor = false;
        button.AutoSize = true;
        button.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        button.Padding = new Padding(12, 5, 12, 5);
        button.Margin = new Padding(0, 0, 8, 0);
        button.MinimumSize = new Size(0, 34);
        button.Font = new Font("Segoe UI", 9f, primary ? FontStyle.Bold : FontStyle.Regular);
        button.Cursor = Cursors.Hand;

        // The red accents apply only outside high contrast; in high contrast a destructive button
        // falls back to the Gold and GoldDeep values, which there are system colors.
        var accent = destructive && !SystemInformation.HighContrast
            ? Color.FromArgb(153, 52, 49)
            : Gold;
        var accentHover = destructive && !SystemInformation.HighContrast
            ? Color.FromArgb(126, 39, 38)
            : GoldDeep;
        // Secondary buttons get a card fill with a one-pixel border, while primary buttons get a
        // solid accent fill and no border.
        button.BackColor = primary ? accent : Card;
        button.ForeColor = primary
            ? SystemColors.HighlightText
            : destructive && !SystemInformation.HighContrast
                ? Color.FromArgb(138, 56, 45)
                : Ink;
        button.FlatAppearance.BorderSize = primary ? 0 : 1;
        button.FlatAppearance.BorderColor = Border;
        button.FlatAppearance.MouseOverBackColor = primary
            ? SystemInformation.HighContrast ? SystemColors.Highlight : accentHover
            : Background;
        button.FlatAppearance.MouseDownBackColor = SystemInformation.HighContrast
            ? primary ? SystemColors.Highlight : SystemColors.Window
            : primary ? accentHover : GoldSoft;

        if (primary)
        {
            // The handler captures accent, so re-enabling restores the color chosen at styling
            // time; disabled primary buttons switch to muted text on a pale fill with a border
            // instead of the default disabled rendering.
            button.EnabledChanged += (_, _) =>
            {
                button.BackColor = button.Enabled
                    ? accent
                    : SystemInformation.HighContrast
                        ? SystemColors.Window
                        : Color.FromArgb(237, 239, 242);
                button.ForeColor = button.Enabled ? SystemColors.HighlightText : Muted;
                button.FlatAppearance.BorderSize = button.Enabled ? 0 : 1;
            };
        }
    }

    internal static GraphicsPath RoundedRectangle(Rectangle bounds, int radius)
    {
        var path = new GraphicsPath();
        // The corner diameter is clamped to the shorter side, so bounds of 100×20 with radius 15
        // give min(20, 30) = 20, which makes the short ends fully round.
        var diameter = Math.Min(Math.Min(bounds.Height, bounds.Width), radius * 2);
        // A diameter below 2 cannot form a visible arc, so a plain rectangle is returned; the
        // caller owns and disposes the path in both cases.
        if (diameter < 2)
        {
            path.AddRectangle(bounds);
            return path;
        }
        // The arcs run clockwise from the top-left corner, and CloseFigure joins them with
        // straight edges.
        path.AddArc(bounds.Left, bounds.Top, diameter, diameter, 180, 90);
        path.AddArc(bounds.Right - diameter, bounds.Top, diameter, diameter, 270, 90);
        path.AddArc(bounds.Right - diameter, bounds.Bottom - diameter, diameter, diameter, 0, 90);
        path.AddArc(bounds.Left, bounds.Bottom - diameter, diameter, diameter, 90, 90);
        path.CloseFigure();
        return path;
    }
}

internal sealed class LanlatoBrandCard : Panel
{
    internal LanlatoBrandCard()
    {
        DoubleBuffered = true;
        BackColor = Color.Transparent;
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        // Below 4×5 the inset bounds would be smaller than 2×2, so nothing is drawn.
        if (ClientSize.Width < 4 || ClientSize.Height < 5) return;
        e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
        // The card is inset by 2 horizontally and 3 vertically to leave room for the shadow, which
        // is drawn offset by (1, 2).
        var bounds = new Rectangle(0, 0, ClientSize.Width - 2, ClientSize.Height - 3);
        // The corner radius scales with DPI: at 144 DPI it is 10 × 144 / 96 = 15 pixels.
        var radius = (int)Math.Round(10 * DeviceDpi / 96.0);
        // An alpha of 16 makes the Neutral shadow almost transparent.
        using var shadow = new SolidBrush(Color.FromArgb(16, LanlatoBrand.Neutral));
        using var border = new Pen(LanlatoBrand.Border);
        using var fill = new SolidBrush(LanlatoBrand.Card);
    using var shadowPath = LanlatoBrand.RoundedRectangle(
        new Rectangle(1, 2, bounds.Width, bounds.Height), radius);
        using var path = LanlatoBrand.RoundedRectangle(bounds, radius);
        // Default setting supplies one subtle shadow. High contrast suppresses
        // it and always retains an opaque system-colored border.
        if (!SystemInformation.HighContrast) e.Graphics.FillPath(shadow, shadowPath);
        // The fill is painted over the shadow and the border last, so the border stays on top.
        e.Graphics.FillPath(fill, path);
        e.Graphics.DrawPath(border, path);
    }
}

internal sealed class LanlatoRoundedButton : Button
{
    protected override void OnSizeChanged(EventArgs e)
    {
        base.OnSizeChanged(e);
        // The previous region is kept and disposed only after the new one is assigned, so the
        // control never holds a region that has already been disposed.
        var oldRegion = Region;
        // In high contrast or below 12 pixels on either side, the clipping region is removed and
        // the button keeps its rectangular shape.
        if (SystemInformation.HighContrast || Width < 12 || Height < 12)
        {
            Region = null;
        }
        else
        {
            // The radius is 7 at 96 DPI and 14 at 192 DPI, and never less than 4.
            var radius = Math.Max(4, (int)Math.Round(7 * DeviceDpi / 96.0));
            using var path = LanlatoBrand.RoundedRectangle(ClientRectangle, radius);
            Region = new Region(path);
        }

        oldRegion?.Dispose();
    }
}
