namespace RenviRex.Tests;

public sealed class UpdateTests : UiTest
{
    [Fact]
    public void EqualVersionIsUpToDateAndRunsTheOlderFolderHook()
    {
        bool ran = false;
        Serve(AppUpdater.CurrentVersion, "Same", Package("Citadel.exe"));
        Run(() => new Form(), owner => new AppUpdater(Channel, "Citadel.exe").CheckAsync(owner, true,
            updateOlderFolder: () => { ran = true; return Task.CompletedTask; }), dialog => "Update older folder");
        var shown = Assert.Single(Dialogs);
        Assert.Equal("You’re up to date", shown.Title);
        Assert.StartsWith($"Version {AppUpdater.CurrentDisplayVersion} is installed.", shown.Notes);
        Assert.True(ran);
    }

    [Fact]
    public void NewerReleaseIsDownloadedInPartsVerifiedAndInstalled()
    {
        var installed = new List<string>();
        var stages = new List<string>();
        var feed = Serve(Newer, "Faster scans.", Package("Citadel.exe", 17 * 1024 * 1024));
        Assert.Equal(3, feed.Parts.Count);
        Run(() => new Form(), async owner =>
        {
            var updater = new AppUpdater(Channel, "Citadel.exe", installInPlace: installed.Add);
            updater.UpdateStageChanged += stages.Add;
            await updater.CheckAsync(owner, true);
            Assert.True(owner.IsDisposed);
        }, dialog => dialog.Title.EndsWith("is available") ? "Update and restart" : null);
        Assert.Equal($"Version {AppUpdater.FormatDisplayVersion(Version.Parse(Newer))} is available", Dialogs[0].Title);
        Assert.Equal("Faster scans.", Dialogs[0].Notes);
        string path = Assert.Single(installed);
        Assert.Matches($@"^{Regex.Escape(AppUpdater.VersionsRoot(Channel))}/{Regex.Escape(Newer)}-[0-9a-f]{{32}}/Citadel\.exe$", path);
        Assert.Equal(Executable, File.ReadAllBytes(path));
        Assert.Equal(Path.GetDirectoryName(path), Assert.Single(VersionFolders()));
        Assert.Equal(3, feed.PartRequests);
        Assert.Contains(stages, stage => Regex.IsMatch(stage, @"^Downloading · \d+%$"));
        Assert.Equal("", stages.Last());
    }

    [Fact]
    public void LaterDownloadsNothing()
    {
        var installed = new List<string>();
        var feed = Serve(Newer, "Faster scans.", Package("Citadel.exe"));
        Run(() => new Form(), owner => new AppUpdater(Channel, "Citadel.exe", installInPlace: installed.Add).CheckAsync(owner, true),
            dialog => "Later");
        Assert.Single(Dialogs);
        Assert.Equal(0, feed.PartRequests);
        Assert.Empty(installed);
    }

    [Fact]
    public void DeferredRestartKeepsTheVerifiedCopyAndTheWindow()
    {
        var installed = new List<string>();
        Serve(Newer, "Faster scans.", Package("Citadel.exe"));
        Run(() => new Form(), async owner =>
        {
            await new AppUpdater(Channel, "Citadel.exe", installInPlace: installed.Add).CheckAsync(owner, true, canRestart: () => false);
            Assert.False(owner.IsDisposed);
        }, dialog => dialog.Title.EndsWith("is available") ? "Update and restart" : dialog.Title == "Restart deferred" ? "Close" : null);
        Assert.Equal("Restart deferred", Dialogs.Last().Title);
        Assert.Empty(installed);
        Assert.True(File.Exists(Path.Combine(Assert.Single(VersionFolders()), "Citadel.exe")));
    }

    [Fact]
    public void CancelStopsTheDownload()
    {
        string? path = "";
        bool cancelled = false;
        Run(() => new Form(), async owner => path = await AppUpdater.DownloadWithProgressAsync(owner, Version.Parse(Newer),
            CancellationToken.None, async (token, progress) =>
            {
                progress.Report(40);
                try { await Task.Delay(Timeout.Infinite, token); }
                catch (OperationCanceledException) { cancelled = true; throw; }
                return "never";
            }), dialog => "Cancel");
        Assert.Equal($"Downloading version {AppUpdater.FormatDisplayVersion(Version.Parse(Newer))}", Assert.Single(Dialogs).Title);
        Assert.Null(path);
        Assert.True(cancelled);
    }
}
