namespace RenviRex.Tests;

public sealed class StartTests : UiTest
{
    [Fact]
    public void CheckForUpdatesReportsAnUnreachableFeed()
    {
        var stages = new List<string>();
        Run(() =>
        {
            Form window = Program.CreateMainWindow();
            window.Controls.Find("updateStatus", true).Single().TextChanged += (label, _) => stages.Add(((Label)label).Text);
            return window;
        }, async window =>
        {
            // The silent check at Shown shows its stage and ends without a dialog; it may end before the job starts.
            await Until(() => stages.LastOrDefault() == "");
            Assert.Equal("Checking for updates…", stages.First());
            Assert.Empty(Dialogs);
            All(window).OfType<Button>().Single(b => b.Text == "Check for updates").PerformClick();
            await Until(() => Dialogs.Count == 1 && stages.Last() == "");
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
