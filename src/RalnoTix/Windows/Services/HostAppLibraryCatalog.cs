/*
 * Catalog of host applications, keyed by bundle id: the lower-cased executable file name, for
 * example "codex.exe". BuildAppList lists the apps that have a visible main window and, when asked,
 * the installed apps registered under App Paths that are not running, each with a PNG icon taken
 * from the executable. PerformActionAsync launches an app by bundle id. MatchesWindow checks that a
 * window still belongs to the given process and that the process runs the bundle's executable.
 */
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using RalnoTix.Windows.Models;

namespace RalnoTix.Windows.Services;

internal sealed class HostAppLibraryCatalog
{
    /// <summary>The only action PerformActionAsync knows: start the app.</summary>
    public const int LaunchAction = 0;

    const string AppPathsKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths";
    readonly Dictionary<string, string> _paths = new(StringComparer.OrdinalIgnoreCase);

    [DllImport("user32.dll")]
    static extern uint GetWindowThreadProcessId(IntPtr hwnd, out uint processId);

    /// <summary>
    /// True only while the window is owned by pid and that process's executable is the bundle.
    /// "window:{hwnd}" bundles, used for windows without an app identity, need only the owner match.
    /// </summary>
    public static bool MatchesWindow(uint hwnd, uint pid, string bundle)
    {
        if (hwnd == 0 || pid == 0) return false;
        GetWindowThreadProcessId((IntPtr)hwnd, out var owner);
        if (owner != pid) return false;
        if (bundle.StartsWith("window:", StringComparison.Ordinal)) return bundle == $"window:{hwnd}";
        try
        {
            using var process = Process.GetProcessById((int)pid);
            return string.Equals(BundleOf(process), bundle, StringComparison.OrdinalIgnoreCase);
        }
        catch (ArgumentException) { return false; } // the process has exited
        catch (InvalidOperationException) { return false; }
    }

    /// <summary>Running apps first, then, with includeInstalled, installed apps that are not running.</summary>
    public List<RemoteAppSummaryDto> BuildAppList(bool includeInstalled, string? query = null)
    {
        var apps = new Dictionary<string, RemoteAppSummaryDto>(StringComparer.OrdinalIgnoreCase);
        foreach (var process in Process.GetProcesses())
        {
            using (process)
            {
                try
                {
                    if (process.MainWindowHandle == IntPtr.Zero) continue;
                    var bundle = BundleOf(process);
                    if (apps.ContainsKey(bundle)) continue;
                    var path = PathOf(process);
                    if (path != null) lock (_paths) _paths[bundle] = path;
                    apps[bundle] = Summary(bundle, path, false);
                }
                catch (InvalidOperationException) { } // exited while being listed
            }
        }
        if (includeInstalled)
            foreach (var (bundle, path) in InstalledApps())
            {
                if (apps.ContainsKey(bundle)) continue;
                lock (_paths) _paths[bundle] = path;
                apps[bundle] = Summary(bundle, path, true);
            }
        return apps.Values
            .Where(a => string.IsNullOrEmpty(query)
                || a.Name.Contains(query, StringComparison.OrdinalIgnoreCase)
                || a.BundleId.Contains(query, StringComparison.OrdinalIgnoreCase))
            .ToList();
    }

    /// <summary>
    /// Runs an action on an app. Only LaunchAction exists; window and process are unused by it.
    /// Returns whether the app was started.
    /// </summary>
    public Task<bool> PerformActionAsync(int action, string bundleId, uint window, uint process)
    {
        if (action != LaunchAction || string.IsNullOrWhiteSpace(bundleId)) return Task.FromResult(false);
        string? path;
        lock (_paths) _paths.TryGetValue(bundleId, out path);
        try
        {
            // Without a known path the shell resolves the bare executable name through App Paths.
            using var started = Process.Start(new ProcessStartInfo(path ?? bundleId) { UseShellExecute = true });
            return Task.FromResult(true);
        }
        catch (Exception error) when (error is System.ComponentModel.Win32Exception or InvalidOperationException or FileNotFoundException)
        {
            Trace.TraceWarning("Launch {0}: {1}", bundleId, error.Message);
            return Task.FromResult(false);
        }
    }

    static string BundleOf(Process process)
    {
        try
        {
            if (process.MainModule?.ModuleName is { Length: > 0 } module) return module.ToLowerInvariant();
        }
        catch (System.ComponentModel.Win32Exception) { } // elevated or protected process
        return process.ProcessName.ToLowerInvariant() + ".exe";
    }

    static string? PathOf(Process process)
    {
        try { return process.MainModule?.FileName; }
        catch (System.ComponentModel.Win32Exception) { return null; }
    }

    static IEnumerable<(string Bundle, string Path)> InstalledApps()
    {
        foreach (var hive in new[] { Registry.CurrentUser, Registry.LocalMachine })
        {
            using var root = hive.OpenSubKey(AppPathsKey);
            if (root == null) continue;
            foreach (var name in root.GetSubKeyNames())
            {
                if (!name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)) continue;
                using var key = root.OpenSubKey(name);
                if (key?.GetValue(null) is not string value) continue;
                var path = Environment.ExpandEnvironmentVariables(value.Trim().Trim('"'));
                if (File.Exists(path)) yield return (name.ToLowerInvariant(), path);
            }
        }
    }

    static RemoteAppSummaryDto Summary(string bundle, string? path, bool installedOnly)
    {
        string? name = null;
        if (path != null)
            try { name = FileVersionInfo.GetVersionInfo(path).FileDescription; }
            catch (FileNotFoundException) { }
        return new RemoteAppSummaryDto
        {
            BundleId = bundle,
            Name = string.IsNullOrWhiteSpace(name) ? Path.GetFileNameWithoutExtension(bundle) : name.Trim(),
            IconPngB64 = path != null ? IconPng(path) : null,
            IsInstalledOnly = installedOnly,
        };
    }

    static string? IconPng(string path)
    {
        try
        {
            using var icon = System.Drawing.Icon.ExtractAssociatedIcon(path);
            if (icon == null) return null;
            using var bitmap = icon.ToBitmap();
            using var png = new MemoryStream();
            bitmap.Save(png, System.Drawing.Imaging.ImageFormat.Png);
            return Convert.ToBase64String(png.ToArray());
        }
        catch (Exception error) when (error is ArgumentException or IOException or System.Runtime.InteropServices.ExternalException)
        {
            return null;
        }
    }
}
