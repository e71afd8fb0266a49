/*
 * Checks a per-channel update feed and, when a newer signed release exists and the user agrees,
 * downloads it in fixed-size parts, checks its size and SHA-256, extracts it into a versioned
 * folder and restarts into the new executable once the owner form closes. CheckAsync drives the
 * whole path: the feed request, Verify on the metadata, the ShowDialog prompt,
 * DownloadWithProgressAsync wrapping DownloadAsync, then the restart. CopyBoundedAsync caps every
 * network read. CreateDialog builds the borderless themed window used for both prompts and
 * progress, with ReleaseNotesPanel as its scrolling message area.
 */
using System.Diagnostics;
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;

namespace RenviRex;

/// <summary>
/// Update client: reads the signed release metadata from the update feed, then downloads,
/// verifies and stages the release package before restarting into it.
/// </summary>
internal sealed class AppUpdater
{
    /// <summary>
    /// One client is shared by every request. With redirects off, a 3xx reply is not followed and
    /// fails EnsureSuccessStatusCode. The five-minute timeout applies to each request on its own.
    /// </summary>
    private static readonly HttpClient Http = new(new HttpClientHandler { AllowAutoRedirect = false })
    { Timeout = TimeSpan.FromMinutes(5) };
    /// <summary>
    /// Relative paths such as "{channel}/latest.json" resolve against this base, so an override
    /// needs a trailing slash or its last path segment is replaced.
    /// </summary>
    private static readonly Uri Feed = new(Environment.GetEnvironmentVariable("RENVIREX_UPDATE_FEED") ?? "https://updates.example/");
    /// <summary>
    /// Size of each package part: a 20 MiB release is fetched as parts 0, 1 and 2 of 8, 8 and 4
    /// MiB.
    /// </summary>
    private const int PartSize = 8 * 1024 * 1024;
    private readonly string channel;
    private readonly string executable;
    private readonly Action<Action>? launchAfterExit;
    private readonly Action<string>? installInPlace;
    /// <summary>
    /// Set for the length of CheckAsync so a second check started while one is pending (for example
    /// during an awaited dialog) returns at once.
    /// </summary>
    private bool busy;
    internal bool Enabled { get; init; } = true;
    internal event Action<string>? UpdateStageChanged;

    public AppUpdater(string channel, string executable, Action<Action>? launchAfterExit = null,
        Action<string>? installInPlace = null)
    {
        this.channel = channel; this.executable = executable; this.launchAfterExit = launchAfterExit;
        this.installInPlace = installInPlace;
    }
    /// <summary>
    /// Only Major.Minor of the entry assembly is used, falling back to "1.0" when no version is
    /// available.
    /// </summary>
    internal static string CurrentVersion => System.Reflection.Assembly.GetEntryAssembly()?.GetName().Version?.ToString(2) ?? "1.0";
    internal static string CurrentDisplayVersion => FormatDisplayVersion(Version.Parse(CurrentVersion));

    /// <summary>
    /// From 2.2 on, the minor is padded to two digits: 2.2 shows as "2.02" and 3.10 as "3.10",
    /// while 2.1 stays "2.1".
    /// </summary>
    internal static string FormatDisplayVersion(Version version) =>
        version.Major >= 3 || version.Major == 2 && version.Minor >= 2 ? FormattableString.Invariant($"{version.Major}.{version.Minor:00}")
            : version.ToString(2);
    /// <summary>
    /// Per-channel folder under local application data, holding the versioned install folders that
    /// DownloadAsync creates.
    /// </summary>
    internal static string VersionsRoot(string channel) => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "Citadel", "Versions", channel);

    internal async Task CheckAsync(Form owner, bool interactive, Func<bool>? canRestart = null,
        Func<Task>? updateOlderFolder = null)
    {
        // A disabled updater never contacts the feed; it only explains itself when the user asked.
        if (!Enabled)
        {
            if (interactive) ShowDialog(owner, "Private tuner", "Update this build using the private tuner release ZIP.", null);
            return;
        }
        if (busy || owner.IsDisposed) return;
        busy = true;
        UpdateStageChanged?.Invoke("Checking for updates…");
        try
        {
            // This token bounds only the feed request and the manifest read, not the prompt or the
            // download below: the progress dialog's Cancel stops the download.
            using var timeout = new CancellationTokenSource(TimeSpan.FromMinutes(6));
            using var response = await Http.GetAsync(new Uri(Feed, $"{channel}/latest.json"),
                HttpCompletionOption.ResponseHeadersRead, timeout.Token);
            response.EnsureSuccessStatusCode();
            using var feedStream = await response.Content.ReadAsStreamAsync(timeout.Token);
            using var manifest = new MemoryStream();
            // Caps the manifest at 64 KiB, so a larger reply throws IOException before it is
            // parsed.
            await CopyBoundedAsync(feedStream, manifest, 64 * 1024, timeout.Token);
            var release = Verify(manifest.ToArray());
            if (owner.IsDisposed) return;
            // Equal versions count as up to date, so only a strictly newer release is offered.
            if (Version.Parse(release.Version) <= Version.Parse(CurrentVersion))
            {
                if (interactive)
                {
                    var message = $"Version {CurrentDisplayVersion} is installed.";
                    if (updateOlderFolder is null)
                        ShowDialog(owner, "You’re up to date", message, null);
                    else if (ShowDialog(owner, "You’re up to date", message + "\n\nUpdate Citadel.exe in another installation folder to keep using that path.", "Update older folder"))
                        await updateOlderFolder();
                }
                return;
            }
            // Declining the prompt returns without any download.
            if (!ShowDialog(owner, $"Version {FormatDisplayVersion(Version.Parse(release.Version))} is available", release.Notes, "Update and restart")) return;
            UpdateStageChanged?.Invoke("Downloading the update…");
            // The download gets no outside token; only the progress dialog's Cancel stops it. Each
            // percentage goes both to the dialog and to UpdateStageChanged, and 100 is reported
            // before the hash check, which is why it reads as verifying.
            string? path = await DownloadWithProgressAsync(owner, Version.Parse(release.Version), CancellationToken.None,
                async (token, progress) => await DownloadAsync(release, token,
                    new Progress<int>(percent => { progress.Report(percent); UpdateStageChanged?.Invoke(
                        percent == 100 ? "Verifying the signed update…" : $"Downloading · {percent}%"); })),
                channel.StartsWith("companion", StringComparison.Ordinal) ? "Citadel Companion" : "Citadel");
            // A null path means the download was cancelled.
            if (path is null || owner.IsDisposed) return;
            // When the caller refuses a restart, the extracted version stays in its versioned
            // folder, but nothing is launched.
            if (canRestart?.Invoke() == false) { ShowDialog(owner, "Restart deferred", "Finish the active operation before restarting.", null); return; }
            UpdateStageChanged?.Invoke("Verified · restarting…");
            void LaunchInstalled()
            {
                // An installInPlace callback takes over the install completely, so no shortcut
                // update and no process start happen here.
                if (installInPlace is not null) { installInPlace(path); return; }
                if (channel.StartsWith("citadel", StringComparison.Ordinal)) UpdateCitadelShortcut(path);
                var start = new ProcessStartInfo(path) { UseShellExecute = true, WorkingDirectory = Path.GetDirectoryName(path) };
                // The Process handle is disposed at once; the new instance runs independently.
                using (Process.Start(start)) { }
            }
            void OwnerClosed(object? sender, FormClosedEventArgs e)
            {
                // With launchAfterExit set, the launch is handed to that callback instead of
                // running inside the close event.
                if (launchAfterExit is null) LaunchInstalled();
                else launchAfterExit(LaunchInstalled);
            }
            // Launch waits for FormClosed so the new instance starts only after this window has
            // actually closed.
            owner.FormClosed += OwnerClosed;
            owner.Close();
            // If a FormClosing handler cancels the close, the form is still alive; removing the
            // handler stops a later, unrelated close from launching the update.
            if (!owner.IsDisposed) owner.FormClosed -= OwnerClosed;
        }
        catch (Exception exception) when (exception is HttpRequestException or IOException or UnauthorizedAccessException or CryptographicException or FormatException or JsonException or OperationCanceledException)
        { if (interactive && !owner.IsDisposed) ShowDialog(owner, "Update unavailable", exception is OperationCanceledException ? "The update request timed out." : exception.Message); }
        finally { busy = false; UpdateStageChanged?.Invoke(""); }
    }

    /// <summary>
    /// Shows the shared progress dialog (live percentage, Cancel) while downloadUpdate stages a
    /// verified package. Returns its executable path, or null when cancelled or the dialog closed.
    /// </summary>
    internal static async Task<string?> DownloadWithProgressAsync(Form owner, Version version,
        CancellationToken token, Func<CancellationToken, IProgress<int>, Task<string>> downloadUpdate,
        string appName = "Citadel")
    {
        // Linked so that either the caller's token or the dialog's Cancel stops the download.
        using var cancellation = CancellationTokenSource.CreateLinkedTokenSource(token);
        // With no action, CreateDialog gives a single Close button that returns Cancel; here it is
        // relabelled.
        using var window = CreateDialog(owner, $"Downloading version {FormatDisplayVersion(version)}",
            $"{appName} will restart after it verifies the update.", null);
        ((Button)window.CancelButton).Text = "Cancel";
        // The label named "updateNotes" lives inside ReleaseNotesPanel; Single requires exactly
        // one such label.
        var status = window.Controls.Find("updateNotes", true).OfType<Label>().Single();
        var progress = new Progress<int>(percent =>
        {
            // Progress callbacks can land after the window is disposed, so they are ignored then.
            if (!window.IsDisposed) status.Text = percent == 100
                ? "Download complete. Verifying the signed package…"
                : $"Downloading · {percent}%\n\n{appName} will restart after verification.";
        });
        Task<string>? update = null;
        // The download starts only once the modal dialog is visible; ShowDialog below keeps
        // pumping messages while this handler awaits on the UI thread.
        window.Shown += async (_, _) =>
        {
            DialogResult result = DialogResult.Abort;
            // Any failure leaves the result at Abort; the exception stays in the update task and
            // is rethrown when it is awaited below.
            try { await (update = downloadUpdate(cancellation.Token, progress)); result = DialogResult.OK; }
            catch { /* The verified-package result below remains the single outcome. */ }
            // A result is only set when the user has not already closed the dialog, and setting it
            // closes the dialog.
            if (!window.IsDisposed && window.DialogResult == DialogResult.None) window.DialogResult = result;
        };
        DialogResult closed = window.ShowDialog(owner);
        // Null when the dialog closed before Shown ran, so no download was started.
        if (update is null) return null;
        if (closed == DialogResult.Cancel)
        {
            cancellation.Cancel();
            // Waits for the download to stop before returning; only the cancellation it caused is
            // swallowed, and any other failure propagates.
            try { await update; } catch (OperationCanceledException) when (cancellation.IsCancellationRequested) { }
            return null;
        }
        // OK returns the staged executable path; Abort rethrows the download's exception to the
        // caller.
        return await update;
    }
    internal static bool UpdateCitadelShortcut(string target, string? programsDirectory = null)
    {
        // Returns false without touching any shortcut unless the target has the expected file name
        // and exists.
        if (!string.Equals(Path.GetFileName(target), "Citadel.exe", StringComparison.OrdinalIgnoreCase) || !File.Exists(target)) return false;
        programsDirectory ??= Environment.GetFolderPath(Environment.SpecialFolder.Programs);
        if (string.IsNullOrEmpty(programsDirectory)) return false;
        try
        {
            // WScript.Shell via COM, resolved lazily: no .NET API creates or updates .lnk files.
            var shellType = Type.GetTypeFromProgID("WScript.Shell");
            if (shellType is null) return false;
            dynamic? shell = Activator.CreateInstance(shellType);
            if (shell is null) return false;
            string shortcutPath = Path.Combine(programsDirectory, "Citadel (Current).lnk");
            var shortcut = shell.CreateShortcut(shortcutPath);
            string currentTarget = shortcut.TargetPath;
            // Already pointing at this build counts as success.
            if (string.Equals(currentTarget, target, StringComparison.OrdinalIgnoreCase)) return true;
            // If the shortcut points at an existing executable with a higher file version than the
            // target, it is left alone and still reported as success, so an older build never
            // takes the shortcut back. A new shortcut has an empty target, which fails File.Exists
            // and falls through.
            if (File.Exists(currentTarget)
                && Version.TryParse(FileVersionInfo.GetVersionInfo(currentTarget).FileVersion, out Version? currentVersion)
                && Version.TryParse(FileVersionInfo.GetVersionInfo(target).FileVersion, out Version? startedVersion)
                && currentVersion > startedVersion)
                return true;
            shortcut.TargetPath = target;
            shortcut.WorkingDirectory = Path.GetDirectoryName(target);
            shortcut.Save();
            // Success is judged by the .lnk file existing after Save.
            return File.Exists(shortcutPath);
        }
        catch (Exception exception) when (exception is COMException or IOException or UnauthorizedAccessException or Microsoft.CSharp.RuntimeBinder.RuntimeBinderException) { return false; }
    }
    private Release Verify(byte[] bytes)
    {
        // UpdateTrust.Verify turns the raw manifest bytes into a Release; the checks below then
        // reject anything that does not fit.
        var release = UpdateTrust.Verify<Release>(bytes);
        // The version must be exactly Major.Minor in canonical form: "2.5" passes, "2.5.1" fails
        // the Build check and "2.05" fails because it formats back as "2.5". The hash must be 64
        // hex characters, the size 1 byte to 512 MiB, and the notes present and at most 4000
        // characters.
        if (release.Channel != channel || !Version.TryParse(release.Version, out Version? version) || version.Build != -1 || version.Revision != -1 || release.Version != version.ToString(2) || release.Sha256 is not { Length: 64 } || release.Sha256.Any(c => !Uri.IsHexDigit(c)) || release.Size is <= 0 or > 512L * 1024 * 1024 || release.Notes == null || release.Notes.Length > 4000)
            throw new IOException("The signed update metadata is invalid.");
        return release;
    }
    private async Task<string> DownloadAsync(Release release, CancellationToken token, IProgress<int> progress)
    {
        string root = VersionsRoot(channel);
        // A fresh GUID folder per attempt keeps concurrent or leftover downloads from colliding.
        string staged = Path.Combine(root, Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(staged);
        try
        {
            string archive = Path.Combine(staged, "package.zip");
            // CreateNew throws rather than overwrite an existing archive.
            using (var destination = new FileStream(archive, FileMode.CreateNew, FileAccess.Write, FileShare.None, 64 * 1024, true))
            {
                long remaining = release.Size;
                for (int part = 0; remaining > 0; part++)
                {
                    long expected = Math.Min(remaining, PartSize);
                    using var response = await Http.GetAsync(new Uri(Feed, $"{channel}/{release.Version}/part-{part}"), HttpCompletionOption.ResponseHeadersRead, token);
                    response.EnsureSuccessStatusCode();
                    using Stream source = await response.Content.ReadAsStreamAsync(token);
                    long start = destination.Position;
                    // CopyBoundedAsync rejects parts that are too long, and the position check
                    // below rejects parts that are too short.
                    await CopyBoundedAsync(source, destination, expected, token);
                    if (destination.Position - start != expected) throw new IOException("An update part was incomplete.");
                    remaining -= expected;
                    // The product is done in long arithmetic; for 20 MiB this reports 40, 80 and
                    // then 100.
                    progress.Report((int)((release.Size - remaining) * 100 / release.Size));
                }
            }
            using (var verifiedInput = File.OpenRead(archive))
            {
                // The archive is re-read from disk, and its length and SHA-256 must both match the
                // signed metadata before extraction.
                if (verifiedInput.Length != release.Size || !CryptographicOperations.FixedTimeEquals(await SHA256.HashDataAsync(verifiedInput, token), Convert.FromHexString(release.Sha256)))
                    throw new CryptographicException("The downloaded update did not match its signed checksum.");
            }
            string extracted = Path.Combine(staged, "app");
            await Task.Run(() => System.IO.Compression.ZipFile.ExtractToDirectory(archive, extracted), token);
            // The executable must sit at the package's top level under the name this updater was
            // created with.
            if (!File.Exists(Path.Combine(extracted, executable))) throw new IOException("The update package is missing its executable.");
            // Atomic publish means an interrupted update can never leave a partial directory.
            string versioned = Path.Combine(root, release.Version + "-" + Path.GetFileName(staged));
            Directory.Move(extracted, versioned);
            return Path.Combine(versioned, executable);
        }
        finally { Directory.Delete(staged, true); }
    }
    /// <summary>
    /// Copies until the source ends, and throws as soon as the running total passes maximum, before
    /// the excess chunk is written. A short stream is not detected here.
    /// </summary>
    private static async Task CopyBoundedAsync(Stream source, Stream destination, long maximum, CancellationToken token)
    {
        var buffer = new byte[64 * 1024];
        long written = 0;
        int count;
        while ((count = await source.ReadAsync(buffer, token)) > 0)
        {
            written += count;
            if (written > maximum) throw new IOException("The update exceeded its expected size.");
            await destination.WriteAsync(buffer.AsMemory(0, count), token);
        }
    }

    private static bool ShowDialog(Form owner, string title, string message, string? action = null)
    {
        using Form prompt = CreateDialog(owner, title, message, action);
        // True only when the action button (DialogResult.OK) closed the prompt; Close, Later and
        // Escape all give false.
        return prompt.ShowDialog(owner) == DialogResult.OK;
    }

    private static Form CreateDialog(Form owner, string title, string message, string? action)
    {
        // Borderless window whose rounded shape comes from the Region set on Load and on every
        // resize.
        Form window = new() { Text = "Citadel Updates", StartPosition = FormStartPosition.CenterParent,
            ClientSize = new Size(520, 328), FormBorderStyle = FormBorderStyle.None, MaximizeBox = false,
            MinimizeBox = false, ShowInTaskbar = false, BackColor = AppTheme.Background, ForeColor = AppTheme.Text,
            AutoScaleMode = AutoScaleMode.Dpi };
        CardPanel card = new() { Dock = DockStyle.Fill, Padding = new Padding(28), Floating = true };
        TableLayoutPanel layout = new() { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 4, BackColor = Color.Transparent };
        // Rows hold the brand strip, the title, the scrolling message (all remaining height) and
        // the button bar.
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 38));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 56));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 58));
        FlowLayoutPanel brand = new() { Dock = DockStyle.Fill, WrapContents = false, Padding = Padding.Empty };
        using Icon windowIcon = AppBranding.CreateIcon();
        PictureBox logo = new() { Size = new Size(30, 30), SizeMode = PictureBoxSizeMode.Zoom,
            Image = windowIcon.ToBitmap(), Margin = new Padding(0, 1, 9, 0) };
        logo.Disposed += (_, _) => logo.Image?.Dispose();
        brand.Controls.Add(logo);
        Label brandName = AppTheme.Label("UPDATES", 9.5f, true);
        brandName.ForeColor = AppTheme.Accent; brandName.Size = new Size(80, 30); brand.Controls.Add(brandName);
        layout.Controls.Add(brand, 0, 0);
        layout.Controls.Add(AppTheme.Label(title, 21, true), 0, 1);
        // One themed scroll view for the release note; wheel, drag and keyboard scroll the entire note.
        var notes = new ReleaseNotesPanel(message) { Dock = DockStyle.Fill };
        layout.Controls.Add(notes, 0, 2);
        // Right-to-left flow puts the first added control, the action button, at the far right
        // with Later to its left.
        FlowLayoutPanel actions = new() { Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft,
            Padding = new Padding(0, 9, 0, 0) };
        // The cancel button always exists, so Escape closes every dialog with Cancel.
        ModernButton later = new() { Text = action is null ? "Close" : "Later", Width = 100, Height = 36, DialogResult = DialogResult.Cancel };
        window.CancelButton = later;
        if (action is not null)
        {
            ModernButton update = new() { Text = action, Width = 152, Height = 36, Primary = true, DialogResult = DialogResult.OK };
            actions.Controls.Add(update);
            window.AcceptButton = update;
        }
        actions.Controls.Add(later);
        layout.Controls.Add(actions, 0, 3);
        card.Controls.Add(layout);
        window.Controls.Add(card);
        window.SizeChanged += (_, _) =>
        {
            using GraphicsPath path = AppTheme.Rounded(window.ClientRectangle, 27);
            // The previous region is disposed before being replaced on each resize.
            window.Region?.Dispose(); window.Region = new Region(path);
        };
        window.Load += (_, _) =>
        {
            using GraphicsPath path = AppTheme.Rounded(window.ClientRectangle, 27);
            window.Region = new Region(path);
        };
        return window;
    }

    /// <summary>
    /// Metadata fields read from the signed manifest and checked by Verify.
    /// </summary>
    private sealed record Release(string Channel, string Version, string Notes, string Sha256, long Size);
    /// <summary>
    /// Scrolls a single auto-sized label by moving it vertically, and draws its own thin scrollbar
    /// instead of using the standard one.
    /// </summary>
    private sealed class ReleaseNotesPanel : Panel
    {
        private readonly Label body;
        /// <summary>
        /// offset is the scrolled distance in pixels; dragOrigin and dragOffset record the mouse Y
        /// and offset when a thumb drag begins.
        /// </summary>
        private int offset, dragOrigin, dragOffset;
        /// <summary>
        /// The 10 pixels cover the 5-pixel top and bottom margins: a 400-pixel note in a 200-pixel
        /// panel gives a Maximum of 210.
        /// </summary>
        private int Maximum => Math.Max(0, body.Height + 10 - ClientSize.Height);
        private Rectangle Track => new(ClientSize.Width - 8, 5, 5, Math.Max(0, ClientSize.Height - 10));
        /// <summary>
        /// The thumb is proportional to the visible fraction but at least 18 pixels: a 190-pixel
        /// track over that note gives 190*200/410 = 92.
        /// </summary>
        private int ThumbHeight => Math.Min(Track.Height,
            Math.Max(18, Track.Height * ClientSize.Height / Math.Max(1, body.Height + 10)));
        internal ReleaseNotesPanel(string message)
        {
            DoubleBuffered = true; BackColor = Color.Transparent; AccessibleName = "Release notes";
            SetStyle(ControlStyles.Selectable, true); TabStop = true;
            body = new Label { Name = "updateNotes", Text = message, AutoSize = true, UseMnemonic = false,
                BackColor = Color.Transparent, ForeColor = AppTheme.Muted, Font = new Font("Segoe UI", 11),
                Location = new Point(1, 5) };
            // The label catches the wheel when the pointer is over the text; one 120-unit notch
            // moves 40 pixels.
            body.MouseWheel += (_, e) => ScrollTo(offset - e.Delta / 3);
            // Reclamps when the text re-wraps to a new height.
            body.SizeChanged += (_, _) => ScrollTo(offset);
            Controls.Add(body);
        }
        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            // Guards against a resize that arrives before body is assigned.
            if (body is null) return;
            // Wraps the text 22 pixels short of the right edge, keeping it clear of the track;
            // height 0 leaves the height unlimited.
            body.MaximumSize = new Size(Math.Max(1, ClientSize.Width - 22), 0);
            ScrollTo(offset);
        }
        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            // Nothing is drawn when everything fits or the track is too short.
            if (Maximum == 0 || Track.Height < 5) return;
            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            using var bar = AppTheme.Rounded(Track, 2.5F);
            using var border = new SolidBrush(AppTheme.Border);
            e.Graphics.FillPath(border, bar);
            // Thumb position scales offset over the free track length; with the numbers above and
            // offset 105, y = 5 + 105*98/210 = 54.
            int y = Track.Top + offset * (Track.Height - ThumbHeight) / Maximum;
            using var thumb = AppTheme.Rounded(new Rectangle(Track.X, y, Track.Width, ThumbHeight), 2.5F);
            using var color = new SolidBrush(AppTheme.Accent);
            e.Graphics.FillPath(color, thumb);
        }
        protected override void OnMouseWheel(MouseEventArgs e) => ScrollTo(offset - e.Delta / 3);
        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            // Taking focus lets the arrow and page keys scroll after a click.
            Focus();
            // The hit area is the track widened by 4 pixels on each side.
            if (e.Button != MouseButtons.Left || Maximum == 0 || !Rectangle.Inflate(Track, 4, 0).Contains(e.Location)) return;
            int thumbY = Track.Top + offset * (Track.Height - ThumbHeight) / Maximum;
            if (e.Y < thumbY || e.Y >= thumbY + ThumbHeight)
                ScrollTo((e.Y - Track.Top - ThumbHeight / 2) * Maximum / Math.Max(1, Track.Height - ThumbHeight));
            dragOrigin = e.Y; dragOffset = offset; Capture = true;
        }
        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            if (Capture && e.Button == MouseButtons.Left)
                ScrollTo(dragOffset + (e.Y - dragOrigin) * Maximum / Math.Max(1, Track.Height - ThumbHeight));
        }
        protected override void OnMouseUp(MouseEventArgs e) { Capture = false; base.OnMouseUp(e); }
        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            // When nothing can scroll, keys go on to the form, for example for focus moves.
            if (Maximum == 0) return base.ProcessCmdKey(ref msg, keyData);
            switch (keyData)
            {
                case Keys.Down: ScrollTo(offset + 30); return true;
                case Keys.Up: ScrollTo(offset - 30); return true;
                case Keys.PageDown: ScrollTo(offset + ClientSize.Height); return true;
                case Keys.PageUp: ScrollTo(offset - ClientSize.Height); return true;
                case Keys.Home: ScrollTo(0); return true;
                case Keys.End: ScrollTo(Maximum); return true;
                default: return base.ProcessCmdKey(ref msg, keyData);
            }
        }
        private void ScrollTo(int next)
        {
            // Every scroll path goes through this clamp, so offset always stays between 0 and
            // Maximum.
            offset = Math.Clamp(next, 0, Maximum);
            body.Top = 5 - offset; Invalidate();
        }
    }
}
