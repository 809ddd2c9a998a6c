/*
 * Tests UpdateChecker against ReleaseSite, an HttpListener on a free loopback port that returns
 * the JSON feed for any path ending in .json and the installer bytes for every other path. The
 * first test checks that a newer version is offered, with the installer address resolved next to
 * the feed, and that the download matches byte for byte with progress ending at 1.0. The second
 * checks that an equal version gives null and that a stopped site throws.
 * TelLinkAndReleaseNotesTests covers taking a number from a tel: argument and reading the shipped
 * release notes.
 */
using System.Net;
using System.Net.Sockets;
using TelephoneSip.Core;

namespace TelephoneSip.Tests;

public class UpdateCheckerTests
{
    /// <summary>A small HTTP server on 127.0.0.1 serving the feed and the installer.</summary>
    private sealed class ReleaseSite : IDisposable
    {
        private readonly HttpListener _listener = new();
        private readonly string _feed;

        public ReleaseSite(string feed)
        {
            _feed = feed;
            // A TcpListener on port 0 finds a free port, which is released before HttpListener
            // claims it.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Address = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
            probe.Stop();
            _listener.Prefixes.Add(Address);
            _listener.Start();
            _ = ServeAsync();
        }

        public string Address { get; }
        /// <summary>
        /// 200,000 bytes counting 0 to 255 over and over, so any lost or reordered chunk fails the
        /// byte comparison.
        /// </summary>
        public static readonly byte[] Installer = Enumerable.Range(0, 200_000).Select(i => (byte)i).ToArray();

        private async Task ServeAsync()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                // Close makes GetContextAsync throw, which ends the loop.
                try { context = await _listener.GetContextAsync(); }
                catch (Exception) { return; }
                var body = context.Request.Url!.AbsolutePath.EndsWith(".json")
                    ? System.Text.Encoding.UTF8.GetBytes(_feed)
                    : Installer;
                // Setting the length tells the client the total size in advance.
                context.Response.ContentLength64 = body.Length;
                await context.Response.OutputStream.WriteAsync(body);
                context.Response.Close();
            }
        }

        public void Dispose() => _listener.Close();
    }

    [Fact]
    public async Task Newer_version_is_offered_and_its_installer_downloaded()
    {
        using var site = new ReleaseSite("""{"version": "1.2.0", "installer": "AlloDesk-1.2.0-setup.exe"}""");
        var checker = new UpdateChecker(site.Address + "latest.json");

        var update = await checker.CheckAsync(new Version(1, 0, 0, 0));
        Assert.NotNull(update);
        Assert.Equal(new Version(1, 2, 0), update.Version);
        Assert.Equal(site.Address + "AlloDesk-1.2.0-setup.exe", update.InstallerAddress.ToString());

        var reports = new List<double>();
        // SynchronousProgress calls the list directly; Progress<T> would post each report
        // elsewhere, and some could arrive after the await.
        var path = await checker.DownloadAsync(update, new SynchronousProgress(reports.Add));
        try
        {
            Assert.Equal(ReleaseSite.Installer, File.ReadAllBytes(path));
            Assert.Equal(1.0, reports.Last());
        }
        finally
        {
            // The downloaded file is removed even if an assertion fails.
            File.Delete(path);
        }
    }

    [Fact]
    public async Task Same_version_gives_nothing_and_an_unreachable_site_throws()
    {
        using var site = new ReleaseSite("""{"version": "1.0.0", "installer": "AlloDesk-1.0.0-setup.exe"}""");
        // The feed's 1.0.0 must count as equal to the running version, although one Version has
        // three parts and the other four.
        Assert.Null(await new UpdateChecker(site.Address + "latest.json").CheckAsync(new Version(1, 0, 0, 0)));

        var gone = site.Address + "latest.json";
        // Stopping the listener makes the same address unreachable.
        site.Dispose();
        await Assert.ThrowsAnyAsync<Exception>(() => new UpdateChecker(gone).CheckAsync(new Version(1, 0, 0)));
    }

    /// <summary>
    /// Reports run at once on the reporting thread.
    /// </summary>
    private sealed class SynchronousProgress(Action<double> report) : IProgress<double>
    {
        public void Report(double value) => report(value);
    }
}

public class TelLinkAndReleaseNotesTests
{
    [Fact]
    public void Tel_argument_gives_its_decoded_number_without_parameters()
    {
        // The tel: argument is found among others; %2B is decoded to + and the ;phone-context
        // parameter is dropped.
        Assert.Equal("+33612345678", TelLink.ExtractNumber(["--minimized", "tel:%2B33612345678;phone-context=example.com"]));
        Assert.Null(TelLink.ExtractNumber(["--minimized"]));
        Assert.Null(TelLink.ExtractNumber([]));
        // A tel: with nothing after it gives null, not an empty string.
        Assert.Null(TelLink.ExtractNumber(["tel:"]));
    }

    [Fact]
    public void Shipped_release_notes_hold_the_first_version()
    {
        var notes = ReleaseNotes.Load();
        // ReleaseNotes.Load must return exactly one entry, and it starts with 1.0.0.
        Assert.StartsWith("1.0.0", Assert.Single(notes));
    }
}
