/*
 * Paints a custom control as a teal filled circle with a bold white "S" centred in it, sized to
 * the control's current bounds.
 */
namespace ShareScope;

/// <summary>The ShareScope mark: a teal disc with a white "S", used wherever the brand is shown.</summary>
internal sealed class MarkBadge : Control
{
    public MarkBadge()
    {
        // ResizeRedraw makes any size change repaint the whole disc rather than only the newly
        // exposed area.
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint | ControlStyles.ResizeRedraw, true);
        Size = new Size(36, 36);
        MinimumSize = new Size(32, 32);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        // Inset by 1 and shrunk by 3 so the antialiased edge stays inside the control; at the
        // default 36x36 this gives a 33x33 disc at (1,1).
        var disc = new Rectangle(1, 1, Math.Max(1, Width - 3), Math.Max(1, Height - 3));
        using var tealBrush = new SolidBrush(Theme.Teal);
        e.Graphics.FillEllipse(tealBrush, disc);
        using Font letter = Theme.FontAt(12f, FontStyle.Bold);
        using var inkBrush = new SolidBrush(Color.White);
        using var format = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };
        // The letter stays at 12 pt whatever the control size, centred on the disc both ways.
        e.Graphics.DrawString("S", letter, inkBrush, disc, format);
    }
}
