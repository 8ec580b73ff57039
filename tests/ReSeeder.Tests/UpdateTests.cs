/*
 * Runs ManifestService, GeoUpdateService and AppUpdateService against an HttpListener on a free
 * loopback port, whose address goes into RESEEDER_DOWNLOADS_URL. Each test puts paths and bodies
 * into _files before calling a service, and ServeAsync answers from that map. The services write
 * into the data folder beside the test assembly, so the constructor keeps the shipped
 * trackers.json and manifest.json, and Dispose writes them back and deletes the geo files. xUnit
 * makes one instance per test, so each test starts from the shipped files.
 */
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Text;
using ReSeeder.Services.Updates;

namespace ReSeeder.Tests;

/// <summary>Update checks against a loopback server standing for the downloads site.</summary>
[Collection("AppFiles")]
public sealed class UpdateTests : IDisposable
{
    private static readonly string DataDir = Path.Combine(AppContext.BaseDirectory, "data");
    private static readonly string TrackersPath = Path.Combine(DataDir, "trackers.json");
    private static readonly string ManifestPath = Path.Combine(DataDir, "manifest.json");

    private readonly HttpListener _listener = new();
    private readonly Dictionary<string, byte[]> _files = new();
    private readonly string _trackers = File.ReadAllText(TrackersPath);
    private readonly string _manifest = File.ReadAllText(ManifestPath);

    public UpdateTests()
    {
        // Port 0 asks the OS for a free port. The probe is stopped again so the HttpListener can
        // bind that same port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        var baseUrl = $"http://127.0.0.1:{port}/";
        _listener.Prefixes.Add(baseUrl);
        _listener.Start();
        // Not awaited: the loop answers requests in the background until Close in Dispose makes
        // GetContextAsync throw, which ends it.
        _ = ServeAsync();
        Environment.SetEnvironmentVariable("RESEEDER_DOWNLOADS_URL", baseUrl);
    }

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext ctx;
            try { ctx = await _listener.GetContextAsync(); } catch { return; }
            // A path not in _files gets a 404, which the tests use for unreachable and missing
            // files.
            if (_files.TryGetValue(ctx.Request.Url!.AbsolutePath, out var body))
                await ctx.Response.OutputStream.WriteAsync(body);
            else
                ctx.Response.StatusCode = 404;
            ctx.Response.Close();
        }
    }

    private void Serve(string path, string text) => _files[path] = Encoding.UTF8.GetBytes(text);

    public void Dispose()
    {
        // Cleared first so later classes see no override, then the shipped files are restored and
        // downloaded geo files removed.
        Environment.SetEnvironmentVariable("RESEEDER_DOWNLOADS_URL", null);
        _listener.Close();
        File.WriteAllText(TrackersPath, _trackers);
        File.WriteAllText(ManifestPath, _manifest);
        foreach (var f in new[] { "GeoLite2-ASN.mmdb", "GeoLite2-City.mmdb", "geolite2_data.txt" })
            File.Delete(Path.Combine(DataDir, f));
    }

    [Fact]
    public async Task Newer_trackers_date_replaces_trackers_file_and_newer_app_is_offered()
    {
        const string remoteTrackers = """[{"id":"x","display_name":"X","domains":["*.x.example"]}]""";
        Serve("/reseeder/manifest.json", """{"app":{"version":"0.10.0","download_url":"u"},"trackers":{"date":"20261201"}}""");
        Serve("/reseeder/trackers.json", remoteTrackers);

        var result = await ManifestService.CheckAsync();

        Assert.Equal(ManifestCheckStatus.TrackersUpdated, result.Status);
        // The shipped manifest has no trackers date, so the old date reads as an empty string.
        Assert.Equal(("", "20261201"), (result.OldTrackersDate, result.NewTrackersDate));
        Assert.True(result.IsAppUpdateAvailable);
        Assert.Equal("u", result.RemoteApp!.DownloadUrl);
        // The downloaded body replaces trackers.json byte for byte, and the new date is stored in
        // the local manifest.
        Assert.Equal(remoteTrackers, File.ReadAllText(TrackersPath));
        Assert.Equal("20261201", ManifestService.LoadLocal().Trackers.Date);

        // A second check finds the stored date equal to the remote one, so nothing is left to
        // update.
        Assert.Equal(ManifestCheckStatus.UpToDate, (await ManifestService.CheckAsync()).Status);
    }

    [Fact]
    public async Task Trackers_file_that_is_not_an_array_fails_and_keeps_the_old_file()
    {
        Serve("/reseeder/manifest.json", """{"app":{"version":"0.1.0"},"trackers":{"date":"20261201"}}""");
        Serve("/reseeder/trackers.json", """{"id":"x"}""");

        var result = await ManifestService.CheckAsync();

        Assert.Equal(ManifestCheckStatus.Failed, result.Status);
        Assert.False(result.IsAppUpdateAvailable);
        // A body that is a JSON object, not an array, fails the check. Both the trackers file and
        // the local date are expected to stay as they were.
        Assert.Equal(_trackers, File.ReadAllText(TrackersPath));
        Assert.Equal("", ManifestService.LoadLocal().Trackers.Date);
    }

    [Fact]
    public async Task Unreachable_manifest_fails()
    {
        // Nothing is served, so the manifest request gets a 404 and the check fails.
        Assert.Equal(ManifestCheckStatus.Failed, (await ManifestService.CheckAsync()).Status);
    }

    [Fact]
    public async Task Geo_check_finds_a_newer_date_and_download_replaces_both_databases()
    {
        // A date followed by a newline is accepted as the remote date.
        Serve("/maxmind/geolite2_data.txt", "20261201\n");
        Serve("/maxmind/GeoLite2-ASN.mmdb", "asn");
        Serve("/maxmind/GeoLite2-City.mmdb", "city");

        var check = await GeoUpdateService.CheckAsync();
        Assert.Equal((GeoCheckStatus.UpdateAvailable, "", "20261201"), (check.Status, check.LocalDate, check.RemoteDate));

        // Downloading both databases also stores the remote date locally, so the next check is up
        // to date.
        Assert.True(await GeoUpdateService.DownloadAsync(check.RemoteDate));
        Assert.Equal("asn", File.ReadAllText(Path.Combine(DataDir, "GeoLite2-ASN.mmdb")));
        Assert.Equal("city", File.ReadAllText(Path.Combine(DataDir, "GeoLite2-City.mmdb")));
        Assert.Equal("20261201", GeoUpdateService.GetLocalDate());
        Assert.Equal(GeoCheckStatus.UpToDate, (await GeoUpdateService.CheckAsync()).Status);
    }

    [Fact]
    public async Task Geo_check_with_a_bad_date_and_download_of_a_missing_file_fail()
    {
        // A date not in the 8-digit form fails the check. A download with a valid date still fails
        // when the server has no files, and no local date is written.
        Serve("/maxmind/geolite2_data.txt", "2026-12");
        Assert.Equal(GeoCheckStatus.Failed, (await GeoUpdateService.CheckAsync()).Status);
        Assert.False(await GeoUpdateService.DownloadAsync("20261201"));
        Assert.Equal("", GeoUpdateService.GetLocalDate());
    }

    /// <summary>
    /// Records every progress report in order, so the last one is the final stage.
    /// </summary>
    private sealed class Stages : IProgress<AppUpdateProgress>
    {
        public readonly List<AppUpdateProgress> Seen = [];
        public void Report(AppUpdateProgress value) => Seen.Add(value);
    }

    [Fact]
    public async Task App_update_zip_without_the_exe_fails_before_starting_the_updater()
    {
        var zip = new MemoryStream();
        // The zip holds only a readme under ReSeeder/Data, with no executable.
        using (var archive = new ZipArchive(zip, ZipArchiveMode.Create, leaveOpen: true))
            archive.CreateEntry("ReSeeder/Data/readme.txt");
        _files["/app.zip"] = zip.ToArray();
        var stages = new Stages();

        var ok = await AppUpdateService.RunUpdateAsync(Environment.GetEnvironmentVariable("RESEEDER_DOWNLOADS_URL") + "app.zip", "0.1.0", "0.2.0", stages);

        Assert.False(ok);
        Assert.Equal((AppUpdateStage.Failed, "no_exe_in_zip"), (stages.Seen[^1].Stage, stages.Seen[^1].Detail));
        Assert.Contains(stages.Seen, s => s.Stage == AppUpdateStage.Extracting);
        // Extraction to UpdatesDir/extracted happens before the exe check, and the extracted files
        // are left in place after the failure.
        Assert.True(File.Exists(Path.Combine(AppUpdateService.UpdatesDir, "extracted", "ReSeeder", "Data", "readme.txt")));

        stages.Seen.Clear();
        // A 404 on the zip ends the run at the download step.
        Assert.False(await AppUpdateService.RunUpdateAsync(Environment.GetEnvironmentVariable("RESEEDER_DOWNLOADS_URL") + "missing.zip", "0.1.0", "0.2.0", stages));
        Assert.Equal((AppUpdateStage.Failed, "download"), (stages.Seen[^1].Stage, stages.Seen[^1].Detail));
    }
}
