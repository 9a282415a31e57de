/*
 * Runs the static UpdateManager against a local HttpListener that serves byte arrays from _files
 * by path and answers 404 to anything else. Tests point VOLUMEPILOT_UPDATE_URL at that server. The
 * event and the variable are process-wide, so the constructor subscribes and Dispose unsubscribes
 * and clears the variable, and no test sees another test's server or handler.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace VolumePilot.Core.Tests;

public class UpdateManagerTests : IDisposable
{
    private readonly HttpListener _server = new();
    private readonly string _address;
    private readonly Dictionary<string, byte[]> _files = new();
    private readonly List<UpdateInfo> _raised = new();

    public UpdateManagerTests()
    {
        // A listener prefix must end in a slash.
        _address = $"http://127.0.0.1:{FreePort()}/";
        _server.Prefixes.Add(_address);
        _server.Start();
        _ = Task.Run(Serve);
        UpdateManager.UpdateAvailable += _raised.Add;
    }

    public void Dispose()
    {
        UpdateManager.UpdateAvailable -= _raised.Add;
        Environment.SetEnvironmentVariable("VOLUMEPILOT_UPDATE_URL", null);
        _server.Close();
    }

    private static int FreePort()
    {
        // Port 0 makes the OS pick a free port, and Stop releases it so the caller can bind it or
        // leave it empty.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    private async Task Serve()
    {
        while (_server.IsListening)
        {
            HttpListenerContext context;
            // Close makes the pending GetContextAsync throw, which is what ends this loop.
            try { context = await _server.GetContextAsync(); }
            catch { return; }
            var name = context.Request.Url!.AbsolutePath.TrimStart('/');
            if (_files.TryGetValue(name, out var body)) await context.Response.OutputStream.WriteAsync(body);
            else context.Response.StatusCode = 404;
            context.Response.Close();
        }
    }

    private Task Check(string manifest)
    {
        _files["manifest.json"] = Encoding.UTF8.GetBytes(manifest);
        Environment.SetEnvironmentVariable("VOLUMEPILOT_UPDATE_URL", _address + "manifest.json");
        return UpdateManager.CheckForUpdatesAsync("0.3.0");
    }

    [Fact]
    public async Task NewerVersionIsAnnounced()
    {
        // With $$, double braces interpolate and single braces stay literal JSON.
        await Check($$"""{ "version": "0.4.0", "url": "{{_address}}setup.exe" }""");

        var info = Assert.Single(_raised);
        Assert.Equal("0.4.0", info.Version);
        Assert.Equal(_address + "setup.exe", info.Url);
        // The object passed to the event is also kept as LatestUpdate.
        Assert.Same(info, UpdateManager.LatestUpdate);
    }

    [Fact]
    public async Task SameVersionBadManifestOrNoServerGiveNoUpdate()
    {
        // An equal version, a non-JSON body and a port with nothing listening must each finish
        // without throwing or raising the event.
        await Check($$"""{ "version": "0.3.0", "url": "{{_address}}setup.exe" }""");
        await Check("<html>not a manifest</html>");
        Environment.SetEnvironmentVariable("VOLUMEPILOT_UPDATE_URL", $"http://127.0.0.1:{FreePort()}/manifest.json");
        await UpdateManager.CheckForUpdatesAsync("0.3.0");

        Assert.Empty(_raised);
    }

    [Fact]
    public async Task DownloadReportsProgressSavesTheInstallerAndStartsIt()
    {
        var installer = new byte[300_000];
        new Random(1).NextBytes(installer);
        _files["VolumePilotSetup-0.4.0.exe"] = installer;
        var progress = new List<int>();
        string? started = null;
        // The static hook is swapped for a lambda that only records the path of the saved
        // installer.
        UpdateManager.StartInstaller = path => started = path;

        await UpdateManager.DownloadAndInstallUpdateAsync(new UpdateInfo { Version = "0.4.0", Url = _address + "VolumePilotSetup-0.4.0.exe" }, progress.Add);

        Assert.Equal(100, progress[^1]);
        // Progress must never go down.
        Assert.Equal(progress.OrderBy(p => p), progress);
        Assert.Equal(installer, File.ReadAllBytes(started!));
        File.Delete(started!);
    }

    [Fact]
    public async Task FailedDownloadThrows()
    {
        // The server answers 404 for missing.exe, which must surface as HttpRequestException.
        await Assert.ThrowsAsync<HttpRequestException>(() => UpdateManager.DownloadAndInstallUpdateAsync(new UpdateInfo { Version = "0.4.0", Url = _address + "missing.exe" }, _ => { }));
    }
}
