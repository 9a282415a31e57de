using System.Diagnostics;
using System.Text.Json;

namespace VolumePilot.Core;

/// <summary>
/// A release that the update manifest offers: its version and the address of its installer.
/// </summary>
public class UpdateInfo
{
    public string Version { get; set; } = "";
    public string Url { get; set; } = "";
}

/// <summary>
/// Looks for a newer release in the JSON manifest at the address in VOLUMEPILOT_UPDATE_URL and
/// downloads and starts its installer.
/// </summary>
public static class UpdateManager
{
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(30) };
    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true };

    public static event Action<UpdateInfo>? UpdateAvailable;
    public static UpdateInfo? LatestUpdate { get; private set; }

    // Replaced by the tests, so that a downloaded file is not run.
    internal static Action<string> StartInstaller { get; set; } = path => Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });

    /// <summary>
    /// Without an address, with an unreachable server or with a bad manifest there is no update
    /// and no exception.
    /// </summary>
    public static async Task CheckForUpdatesAsync(string currentVersion)
    {
        var url = Environment.GetEnvironmentVariable("VOLUMEPILOT_UPDATE_URL");
        if (string.IsNullOrEmpty(url)) return;
        try
        {
            var info = JsonSerializer.Deserialize<UpdateInfo>(await Http.GetStringAsync(url), JsonOptions);
            if (info == null || string.IsNullOrEmpty(info.Url) || Version.Parse(info.Version) <= Version.Parse(currentVersion)) return;
            LatestUpdate = info;
            UpdateAvailable?.Invoke(info);
        }
        catch { }
    }

    /// <summary>
    /// Downloads the installer into the temp folder, reporting whole percents up to 100, then
    /// starts it. Failures throw.
    /// </summary>
    public static async Task DownloadAndInstallUpdateAsync(UpdateInfo info, Action<int> progress)
    {
        var uri = new Uri(info.Url);
        var path = Path.Combine(Path.GetTempPath(), Path.GetFileName(uri.LocalPath) is { Length: > 0 } name ? name : "VolumePilotSetup.exe");
        using (var response = await Http.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead))
        {
            response.EnsureSuccessStatusCode();
            long? total = response.Content.Headers.ContentLength;
            await using var source = await response.Content.ReadAsStreamAsync();
            await using var target = File.Create(path);
            var buffer = new byte[81920];
            long received = 0;
            int read, reported = -1;
            while ((read = await source.ReadAsync(buffer)) > 0)
            {
                await target.WriteAsync(buffer.AsMemory(0, read));
                received += read;
                int percent = total > 0 ? (int)(received * 100 / total.Value) : 0;
                if (percent != reported && percent < 100) progress(reported = percent);
            }
        }
        progress(100);
        StartInstaller(path);
    }
}
