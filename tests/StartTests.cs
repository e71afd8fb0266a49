namespace RenviRex.Tests;

public sealed class StartTests : UiTest
{
    [Fact]
    public void CheckForUpdatesReportsAnUnreachableFeed()
    {
        Run(Program.CreateMainWindow, async window =>
        {
            var status = (Label)window.Controls.Find("updateStatus", true).Single();
            // The silent check at Shown runs first, shows its stage, and ends without a dialog.
            Assert.Equal("Checking for updates…", status.Text);
            await Until(() => status.Text == "");
            Assert.Empty(Dialogs);
            All(window).OfType<Button>().Single(b => b.Text == "Check for updates").PerformClick();
            await Until(() => Dialogs.Count == 1 && status.Text == "");
        }, dialog => "Close");
        var shown = Assert.Single(Dialogs);
        Assert.Equal("Update unavailable", shown.Title);
        Assert.NotEmpty(shown.Notes);
        Assert.NotEqual("The update request timed out.", shown.Notes);
    }

    [Fact]
    public void DisabledUpdaterPointsToThePrivateTuner()
    {
        Run(() => new Form(), owner => new AppUpdater(Channel, "Citadel.exe") { Enabled = false }.CheckAsync(owner, true),
            dialog => "Close");
        Assert.Equal("Private tuner", Assert.Single(Dialogs).Title);
    }
}
