using System.Drawing.Drawing2D;

namespace RenviRex;

/// <summary>
/// A flat themed button; Primary fills it with the accent colour.
/// </summary>
internal sealed class ModernButton : Button
{
    internal bool Primary { get; set; }

    public ModernButton()
    {
        FlatStyle = FlatStyle.Flat; FlatAppearance.BorderSize = 0; Cursor = Cursors.Hand;
        Font = new Font("Segoe UI", 9.5f, FontStyle.Bold); BackColor = Color.Transparent;
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
        using var shape = AppTheme.Rounded(new Rectangle(0, 0, Width - 1, Height - 1), Height / 2f);
        using var fill = new SolidBrush(Primary ? AppTheme.Accent : AppTheme.Background);
        e.Graphics.FillPath(fill, shape);
        using var edge = new Pen(Primary ? AppTheme.Accent : AppTheme.Border);
        e.Graphics.DrawPath(edge, shape);
        TextRenderer.DrawText(e.Graphics, Text, Font, ClientRectangle, Enabled ? AppTheme.Text : AppTheme.Muted,
            TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
    }
}
