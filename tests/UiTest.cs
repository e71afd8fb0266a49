using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using RenviRex.Stubs;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RenviRex.Tests;

/// <summary>
/// Runs a job on the test run's UI thread and answers each dialog that opens by clicking one of its
/// buttons, as a user would.
/// </summary>
public abstract class UiTest : IDisposable
{
    /// <summary>
    /// AppUpdater reads the feed setting once, so all tests share this port; nothing listens on it
    /// unless a test serves the feed there.
    /// </summary>
    protected static readonly int Port;
    static UiTest()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start(); Port = ((IPEndPoint)probe.LocalEndpoint).Port; probe.Stop();
        Environment.SetEnvironmentVariable("RENVIREX_UPDATE_FEED", $"http://127.0.0.1:{Port}/");
    }

    /// <summary>The test's own channel; its VersionsRoot is removed afterwards.</summary>
    protected readonly string Channel = "test-" + Guid.NewGuid().ToString("N");
    protected readonly List<Dialog> Dialogs = new();
    private UpdateFeed? feed;

    protected sealed record Dialog(Form Form, string Title, string Notes);

    protected static readonly byte[] Executable = Enumerable.Range(0, 4096).Select(i => (byte)(i * 31)).ToArray();
    protected static string Newer => $"{Version.Parse(AppUpdater.CurrentVersion).Major + 1}.5";

    /// <summary>A zip holding Executable under entry and, for a package of several parts, padding that does not compress.</summary>
    protected static byte[] Package(string entry, int padding = 0)
    {
        using var stream = new MemoryStream();
        using (var zip = new ZipArchive(stream, ZipArchiveMode.Create))
        {
            using (var file = zip.CreateEntry(entry).Open()) file.Write(Executable, 0, Executable.Length);
            var filler = new byte[padding];
            new Random(7).NextBytes(filler);
            using var data = zip.CreateEntry("data.bin", CompressionLevel.NoCompression).Open();
            data.Write(filler, 0, filler.Length);
        }
        return stream.ToArray();
    }

    protected UpdateFeed Serve(string version, string notes, byte[] package)
    {
        feed?.Dispose();
        feed = new UpdateFeed(Channel, version, notes, package);
        feed.Start(Port);
        return feed;
    }

    protected string[] VersionFolders()
    {
        string root = AppUpdater.VersionsRoot(Channel);
        return Directory.Exists(root) ? Directory.GetDirectories(root) : new string[0];
    }

    protected static IEnumerable<Control> All(Control root) => root.Controls.Cast<Control>().SelectMany(c => All(c).Prepend(c));

    protected static async Task Until(Func<bool> condition)
    {
        for (int waited = 0; !condition(); waited += 20)
        {
            if (waited > 60_000) throw new TimeoutException("The condition did not hold within a minute.");
            await Task.Delay(20);
        }
    }

    /// <summary>
    /// The one UI thread of the test run: Mono's WinForms posts await continuations to the first
    /// thread that ran a message loop, so every job runs there.
    /// </summary>
    private static readonly Control UiThread = StartUiThread();

    private static Control StartUiThread()
    {
        var control = new TaskCompletionSource<Control>();
        var thread = new Thread(() =>
        {
            var invoker = new Control();
            _ = invoker.Handle;
            control.SetResult(invoker);
            Application.Run();
        }) { IsBackground = true };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        return control.Task.Result;
    }

    /// <summary>
    /// Shows the owner, runs job once it is shown, and closes it afterwards. answer names the button
    /// to click in each dialog, or null to leave it.
    /// </summary>
    protected void Run(Func<Form> createOwner, Func<Form, Task> job, Func<Dialog, string?> answer)
    {
        Exception? failure = null;
        var done = new TaskCompletionSource<bool>();
        UiThread.BeginInvoke(new Action(() =>
        {
            var answered = new HashSet<Form>();
            var timer = new System.Windows.Forms.Timer { Interval = 50 };
            try
            {
                Form owner = createOwner();
                timer.Tick += (_, _) =>
                {
                    foreach (Form form in Application.OpenForms.Cast<Form>().ToList())
                    {
                        if (form == owner || !form.Visible || !answered.Add(form)) continue;
                        var layout = (TableLayoutPanel)form.Controls[0].Controls[0];
                        var dialog = new Dialog(form, layout.GetControlFromPosition(0, 1).Text,
                            form.Controls.Find("updateNotes", true).Single().Text);
                        Dialogs.Add(dialog);
                        if (answer(dialog) is string click) All(form).OfType<Button>().Single(b => b.Text == click).PerformClick();
                    }
                };
                owner.Shown += async (_, _) =>
                {
                    try { await job(owner); }
                    catch (Exception exception) { failure = exception; }
                    finally { timer.Dispose(); if (!owner.IsDisposed) owner.Close(); done.SetResult(true); }
                };
                timer.Start();
                owner.Show();
            }
            catch (Exception exception) { failure = exception; timer.Dispose(); done.SetResult(true); }
        }));
        if (!done.Task.Wait(TimeSpan.FromMinutes(2))) throw new TimeoutException("The UI job did not finish.");
        if (failure is not null) throw new Exception("The UI job failed.", failure);
    }

    public void Dispose()
    {
        feed?.Dispose();
        string root = AppUpdater.VersionsRoot(Channel);
        if (Directory.Exists(root)) Directory.Delete(root, true);
    }
}
