/*
 * Checks a JSON feed for a newer release of this app. CheckAsync downloads the feed, picks the
 * entry under platforms for the running OS and CPU, and compares its version with the three-part
 * assembly version. Every outcome comes back as an UpdateResult rather than an exception,
 * including network, HTTP status, parsing and cancellation failures, with Error set when the check
 * could not finish.
 */
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Reflection;

namespace PdfCentral.Cross;

public sealed class UpdateResult
{
    public bool UpdateAvailable;
    public string? NewVersion;
    public string? CurrentVersion;
    public string? DownloadUrl;
    public string? Notes;
    public string? Error;
}

/// <summary>
/// Cross-platform auto-update.
/// </summary>
public sealed class UpdateServiceCross
{
    public const string DefaultFeed = "https://updates.example/downloads/version.json";
    /// <summary>
    /// One shared client serves every check so connections are reused, and the 30-second timeout
    /// bounds a stalled feed.
    /// </summary>
    private static readonly System.Net.Http.HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(30) };

    public static string CurrentVersion =>
        (Assembly.GetExecutingAssembly().GetName().Version ?? new Version(1, 0, 0)).ToString(3);

    public static string PlatformKey
    {
        get
        {
            if (OperatingSystem.IsAndroid()) return "android";
            if (OperatingSystem.IsLinux())
                return RuntimeInformation.ProcessArchitecture == Architecture.Arm64 ? "linux-arm64" : "linux-x64";
            if (OperatingSystem.IsMacOS())
                return RuntimeInformation.ProcessArchitecture == Architecture.Arm64 ? "osx-arm64" : "osx-x64";
            // Any system not matched above, Windows on Arm included, gets the x64 key.
            return "windows-x64";
        }
    }

    public async Task<UpdateResult> CheckAsync(string feedUrl, CancellationToken ct = default)
    {
        try
        {
            using var resp = await Http.GetAsync(feedUrl, ct);
            resp.EnsureSuccessStatusCode();
            await using var stream = await resp.Content.ReadAsStreamAsync(ct);
            using var doc = await JsonDocument.ParseAsync(stream, cancellationToken: ct);
            var root = doc.RootElement;

            if (!root.TryGetProperty("platforms", out var platforms) ||
                !platforms.TryGetProperty(PlatformKey, out var entry))
                return new UpdateResult { Error = "No release for this platform." };

            var remote = entry.TryGetProperty("version", out var v) ? v.GetString() : null;
            var url    = entry.TryGetProperty("url", out var u) ? u.GetString() : null;

            var local = Version.Parse(CurrentVersion);
            if (!Version.TryParse(Normalize(remote), out var remoteVer))
                return new UpdateResult { Error = "Invalid version in feed." };

            // An equal or older version means no update. A feed version of v2.5.0-beta against
            // local 2.4.1 normalizes to 2.5.0 and counts as newer.
            if (remoteVer <= local)
                return new UpdateResult { UpdateAvailable = false, CurrentVersion = CurrentVersion, NewVersion = remote };

            return new UpdateResult
            {
                UpdateAvailable = true,
                CurrentVersion = CurrentVersion,
                NewVersion = remote,
                DownloadUrl = url,
                Notes = root.TryGetProperty("notes", out var n) ? n.GetString() : null
            };
        }
        catch (Exception ex)
        {
            return new UpdateResult { Error = ex.Message };
        }
    }

    private static string Normalize(string? v)
    {
        if (string.IsNullOrWhiteSpace(v)) return "0.0.0";
        // A leading v and any suffix from the first dash on are dropped. An empty value becomes
        // 0.0.0, which is never newer than the local version.
        v = v.Trim().TrimStart('v', 'V');
        var dash = v.IndexOf('-');
        return dash > 0 ? v[..dash] : v;
    }
}
