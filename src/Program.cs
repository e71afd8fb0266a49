namespace RenviRex;

internal static class Program
{
    [STAThread]
    private static void Main()
    {
        Application.EnableVisualStyles();
        Application.Run(CreateMainWindow());
    }

    /// <summary>
    /// The main window: a Check for updates button, the update stage as a status line, and a
    /// silent check once the window is first shown.
    /// </summary>
    internal static Form CreateMainWindow()
    {
        var updater = new AppUpdater("citadel", Path.GetFileName(typeof(Program).Assembly.Location));
        Form window = new() { Text = "Citadel", ClientSize = new Size(520, 240), StartPosition = FormStartPosition.CenterScreen,
            BackColor = AppTheme.Background, ForeColor = AppTheme.Text };
        TableLayoutPanel layout = new() { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 3, Padding = new Padding(28) };
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 48));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 44));
        layout.Controls.Add(AppTheme.Label($"Citadel {AppUpdater.CurrentDisplayVersion}", 18, true), 0, 0);
        Label status = AppTheme.Label("", 10, false);
        status.Name = "updateStatus"; status.ForeColor = AppTheme.Muted;
        updater.UpdateStageChanged += stage => status.Text = stage;
        layout.Controls.Add(status, 0, 1);
        ModernButton check = new() { Text = "Check for updates", Width = 180, Height = 36, Primary = true };
        check.Click += async (_, _) => await updater.CheckAsync(window, interactive: true);
        layout.Controls.Add(check, 0, 2);
        window.Controls.Add(layout);
        window.Shown += async (_, _) => await updater.CheckAsync(window, interactive: false);
        return window;
    }
}
