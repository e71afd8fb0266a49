using System.Drawing.Drawing2D;

namespace RenviRex;

/// <summary>
/// A panel painted as a rounded card; Floating raises it with an accent edge.
/// </summary>
internal sealed class CardPanel : Panel
{
    internal bool Floating { get; set; }

    public CardPanel()
    {
        DoubleBuffered = true; ResizeRedraw = true; BackColor = AppTheme.Background;
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
        var bounds = new Rectangle(0, 0, Width - 1, Height - 1);
        using var card = AppTheme.Rounded(bounds, 26);
        using var fill = new SolidBrush(AppTheme.Background);
        e.Graphics.FillPath(fill, card);
        using var edge = new Pen(Floating ? AppTheme.Accent : AppTheme.Border, Floating ? 2 : 1);
        e.Graphics.DrawPath(edge, card);
    }
}
