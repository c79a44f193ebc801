/*
 * Draws two Windows Forms controls as vector icons. The refresh button shows a circular arrow that
 * spins while a timer steps its angle and repaints it. SetSpinning starts or stops that timer. The
 * status icon draws a shield outline with a tick, stretched to fill its client area. Both save the
 * graphics state before setting transforms and restore it afterwards.
 */
using System.Drawing.Drawing2D;

namespace Lanlato.Access.Client;

internal sealed class ServerRefreshButton : Button
{
    private int angle;
    private readonly System.Windows.Forms.Timer animation = new()
    {
        Interval = 75
    };

    internal ServerRefreshButton()
    {
        animation.Tick += (_, _) =>
        {
            // Each tick turns the arrow 36 degrees, so ten 75 ms ticks make one full turn every
            // 750 ms; the modulo keeps the angle within 0 to 359.
            angle = (angle + 36) % 360;
            Invalidate();
        };
    }

    internal void SetSpinning(bool spinning)
    {
        animation.Enabled = spinning;
        if (!spinning)
        {
            // Resetting the angle makes a stopped button draw its arrow upright again rather than
            // frozen mid-turn.
            angle = 0;
        }

        Invalidate();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        // The drawing is in 96-DPI units, so at 144 DPI the scale is 1.5 and the 10-unit arc
        // becomes 15 pixels across.
        var scale = DeviceDpi / 96f;
        var state = e.Graphics.Save();
        try
        {
            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            // The transforms run translate, then scale, then rotate, so the arrow turns about its
            // own centre.
            e.Graphics.TranslateTransform(15 * scale, ClientSize.Height / 2f);
            e.Graphics.ScaleTransform(scale, scale);
            e.Graphics.RotateTransform(angle);
            using var pen = new Pen(Enabled ? ForeColor : LanlatoBrand.Neutral, 1.4f);
            // Starting at 40 degrees and sweeping 290 leaves a 70-degree gap, where the arrowhead
            // lines sit.
            e.Graphics.DrawArc(pen, -5, -5, 10, 10, 40, 290);
            e.Graphics.DrawLines(pen, new PointF[]
            {
                new(5, -6),
                new(5, -1),
                new(.5f, -1)
            });
        }
        finally
        {
            e.Graphics.Restore(state);
        }
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            animation.Dispose();
        }

        base.Dispose(disposing);
    }
}

internal sealed class VpnStatusIcon : Control
{
    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
        var state = e.Graphics.Save();
        try
        {
            // The shape is laid out in a 16 by 18 unit box and stretched to the client size,
            // unevenly if the aspect ratio differs.
            e.Graphics.ScaleTransform(ClientSize.Width / 16f, ClientSize.Height / 18f);
            using var pen = new Pen(ForeColor, 1.4f)
            {
                LineJoin = LineJoin.Round
            };
            using var shield = new GraphicsPath();
            shield.AddLines([new PointF(8, 2), new(13, 4), new(13, 8)]);
            shield.AddBezier(13, 8, 13, 12, 11, 14, 8, 16);
            shield.AddBezier(8, 16, 5, 14, 3, 12, 3, 8);
            shield.AddLines([new PointF(3, 8), new(3, 4), new(8, 2)]);
            shield.CloseFigure();
            e.Graphics.DrawPath(pen, shield);
            e.Graphics.DrawLines(pen,
            [
                new PointF(5.5f, 9),
                new(7.2f, 10.7f),
                new(10.5f, 7.3f)
            ]);
        }
        finally
        {
            e.Graphics.Restore(state);
        }
    }
}
