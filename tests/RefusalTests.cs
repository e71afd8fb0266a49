using RenviRex.Stubs;

namespace RenviRex.Tests;

public sealed class RefusalTests : UiTest
{
    private static readonly string Hash = new('a', 64);

    /// <summary>Checks against a feed whose latest.json is replaced; returns what the single dialog says.</summary>
    private string Refused(byte[] latest)
    {
        var feed = Serve(Newer, "Notes", Package("Citadel.exe"));
        feed.Latest = latest;
        Run(() => new Form(), owner => new AppUpdater(Channel, "Citadel.exe").CheckAsync(owner, true), dialog => "Close");
        Assert.Equal(0, feed.PartRequests);
        Assert.Equal("Update unavailable", Assert.Single(Dialogs).Title);
        return Dialogs[0].Notes;
    }

    [Fact]
    public void AlteredPayloadAndOversizedManifestAreRefused()
    {
        byte[] payload = UpdateFeed.Metadata(Channel, Newer, "Notes", Hash, 1);
        byte[] signature = UpdateFeed.Sign(payload);
        payload[payload.Length - 2] ^= 1;
        Assert.Equal("The update metadata is not signed by the update feed.", Refused(UpdateFeed.Envelope(payload, signature)));
        Dialogs.Clear();
        Assert.Equal("The update exceeded its expected size.", Refused(Enumerable.Repeat((byte)' ', 64 * 1024 + 1).ToArray()));
    }

    public static TheoryData<string?, string, string, long, int> InvalidMetadata => new()
    {
        { "other", "2.5", Hash, 1, 10 },
        { null, "2.05", Hash, 1, 10 },
        { null, "2.5.0", Hash, 1, 10 },
        { null, "2.5", new string('g', 64), 1, 10 },
        { null, "2.5", Hash.Substring(1), 1, 10 },
        { null, "2.5", Hash, 0, 10 },
        { null, "2.5", Hash, 512L * 1024 * 1024 + 1, 10 },
        { null, "2.5", Hash, 1, 4001 },
    };

    [Theory]
    [MemberData(nameof(InvalidMetadata))]
    public void SignedMetadataBreakingARuleIsRefused(string? channel, string version, string sha256, long size, int notes)
    {
        Assert.Equal("The signed update metadata is invalid.", Refused(
            UpdateFeed.Signed(UpdateFeed.Metadata(channel ?? Channel, version, new string('n', notes), sha256, size))));
    }

    [Theory]
    [InlineData("altered", "The downloaded update did not match its signed checksum.")]
    [InlineData("short", "An update part was incomplete.")]
    [InlineData("no executable", "The update package is missing its executable.")]
    public void BrokenDownloadIsRefusedAndLeavesNoFolder(string fault, string message)
    {
        var installed = new List<string>();
        var feed = Serve(Newer, "Notes", Package(fault == "no executable" ? "Other.exe" : "Citadel.exe"));
        byte[] part = feed.Parts[0];
        if (fault == "altered") part[part.Length / 2] ^= 1;
        if (fault == "short") feed.Parts[0] = part.Take(part.Length / 2).ToArray();
        Run(() => new Form(), owner => new AppUpdater(Channel, "Citadel.exe", installInPlace: installed.Add).CheckAsync(owner, true),
            dialog => dialog.Title.EndsWith("is available") ? "Update and restart" : dialog.Title == "Update unavailable" ? "Close" : null);
        Assert.Equal("Update unavailable", Dialogs.Last().Title);
        Assert.Equal(message, Dialogs.Last().Notes);
        Assert.Empty(installed);
        Assert.Empty(VersionFolders());
    }

    [Theory]
    [InlineData(2, 1, "2.1")]
    [InlineData(2, 5, "2.05")]
    [InlineData(3, 12, "3.12")]
    public void DisplayVersionPadsTheMinorFrom22(int major, int minor, string shown) =>
        Assert.Equal(shown, AppUpdater.FormatDisplayVersion(new Version(major, minor)));

    [Fact]
    public void ReleaseNotesScrollByKeysAndWheel()
    {
        var tops = new List<int>();
        int maximum = 0;
        Serve(Newer, string.Join("\n", Enumerable.Range(1, 60).Select(i => $"Line {i}")), Package("Citadel.exe"));
        Run(() => new Form(), owner => new AppUpdater(Channel, "Citadel.exe").CheckAsync(owner, true), dialog =>
        {
            var body = dialog.Form.Controls.Find("updateNotes", true).Single();
            var panel = body.Parent;
            maximum = body.Height + 10 - panel.ClientSize.Height;
            Assert.True(maximum > 40);
            foreach (Keys key in new[] { Keys.Down, Keys.End, Keys.Home })
            {
                var message = Message.Create(panel.Handle, 0x100, (IntPtr)key, IntPtr.Zero);
                Assert.True(panel.PreProcessMessage(ref message));
                tops.Add(body.Top);
            }
            typeof(Control).GetMethod("OnMouseWheel", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!
                .Invoke(panel, new object[] { new MouseEventArgs(MouseButtons.None, 0, 10, 10, -120) });
            tops.Add(body.Top);
            return "Later";
        });
        Assert.Equal(new[] { 5 - 30, 5 - maximum, 5, 5 - 40 }, tops);
    }

    [Fact]
    public void EscapeWithShortNotesAnswersLater()
    {
        var feed = Serve(Newer, "Short notes", Package("Citadel.exe"));
        Run(() => new Form(), owner => new AppUpdater(Channel, "Citadel.exe").CheckAsync(owner, true), dialog =>
        {
            var panel = dialog.Form.Controls.Find("updateNotes", true).Single().Parent;
            var message = Message.Create(panel.Handle, 0x100, (IntPtr)Keys.Escape, IntPtr.Zero);
            Assert.True(panel.PreProcessMessage(ref message));
            return null;
        });
        Assert.Single(Dialogs);
        Assert.Equal(0, feed.PartRequests);
    }
}
