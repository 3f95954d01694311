/*
 * Checks for a newer release through the transport library's update query and keeps a required
 * update in required-update.json beside settings.json, so the service and the app share the gate.
 * The query is sent as {"channel","currentVersion","forceRefresh"}; the answer is the newest
 * release (UpdateReleaseInfo as JSON) or null. A release that is not newer than this build counts
 * as none, and a minimum version this build meets is cleared. A missing library or a failed
 * query is a failed check with its message.
 */
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Text.Json;
using RalnoTix.Windows.Bridge;
using RalnoTix.Windows.Models;
using RalnoTix.Windows.Services.Service;

namespace RalnoTix.Windows.Services;

public sealed record UpdateCheckResult(bool IsSuccess, UpdateReleaseInfo? Release, string CurrentVersion, string? ErrorMessage);

public static class UpdateService
{
    static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    static string RequiredPath => Path.Combine(ServicePathsAndConfig.ResolveSettingsDirectory(), "required-update.json");

    public static string GetCurrentVersion()
    {
        var version = Assembly.GetEntryAssembly()?.GetName().Version ?? new Version(0, 0, 0);
        return $"{version.Major}.{version.Minor}.{Math.Max(0, version.Build)}";
    }

    public static async Task<UpdateCheckResult> CheckForUpdatesAsync(string? channel, bool forceRefresh)
    {
        var current = GetCurrentVersion();
        try
        {
            var request = JsonSerializer.Serialize(new { channel = channel ?? "stable", currentVersion = current, forceRefresh });
            var answer = await Task.Run(() => RalnoTixTransportBridge.CheckAppUpdateJson(request)).ConfigureAwait(false);
            return new UpdateCheckResult(true, ReadRelease(answer, current), current, null);
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException or BadImageFormatException or JsonException)
        {
            return new UpdateCheckResult(false, null, current, ex.Message);
        }
    }

    /// <summary>
    /// The release in a check's answer: none unless it is newer than this build, and no longer
    /// required when this build already meets its minimum version.
    /// </summary>
    internal static UpdateReleaseInfo? ReadRelease(string? answer, string current)
    {
        var release = string.IsNullOrWhiteSpace(answer) ? null : JsonSerializer.Deserialize<UpdateReleaseInfo>(answer, Json);
        if (release is null || !IsNewer(release.Version, current)) return null;
        if (release.MinimumVersion is { } minimum && !IsNewer(minimum, current)) release.MinimumVersion = null;
        return release;
    }

    public static void SaveRequiredUpdate(UpdateReleaseInfo? release)
    {
        if (release is null) File.Delete(RequiredPath);
        else File.WriteAllText(RequiredPath, JsonSerializer.Serialize(release, Json));
    }

    public static UpdateReleaseInfo? LoadRequiredUpdate()
    {
        try
        {
            var release = File.Exists(RequiredPath) ? JsonSerializer.Deserialize<UpdateReleaseInfo>(File.ReadAllText(RequiredPath), Json) : null;
            // A required update that this build already satisfies no longer gates anything.
            return release?.MinimumVersion is { } minimum && IsNewer(minimum, GetCurrentVersion()) ? release : null;
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    public static void OpenReleasesPage(string? url)
    {
        if (!string.IsNullOrWhiteSpace(url)) Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
    }

    static bool IsNewer(string? version, string current) =>
        Version.TryParse(version?.TrimStart('v', 'V'), out var v) && Version.TryParse(current, out var c) && v > c;
}
