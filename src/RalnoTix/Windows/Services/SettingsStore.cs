/*
 * Keeps the app settings in memory and writes them to settings.json after a short delay. Save
 * marks the state dirty and re-arms the timer. Flush serializes and writes the file under the lock,
 * and it runs from the timer, a direct call, process exit or Dispose. A missing or
 * unreadable file loads as default settings.
 */
using System.Text.Json;
using RalnoTix.Windows.Models;

namespace RalnoTix.Windows.Services;

public sealed class SettingsStore : IDisposable
{
    private const int DebounceMs = 500;

    private readonly string _settingsPath;
    private readonly System.Threading.Timer _debounceTimer;
    private readonly object _writeLock = new();
    private bool _dirty;
    private bool _disposed;

    private static readonly JsonSerializerOptions JsonOpts = new() { WriteIndented = true };

    public AppSettings Current { get; private set; }

    public SettingsStore()
    {
        var dir = Service.ServicePathsAndConfig.ResolveSettingsDirectory();
        Directory.CreateDirectory(dir);
        _settingsPath = Path.Combine(dir, "settings.json");
        Current = Load();
        _debounceTimer = new System.Threading.Timer(_ => Flush(), null, Timeout.Infinite, Timeout.Infinite);
        // This migration runs once, because the flag is recorded and saved along with the new
        // default.
        if (!Current.MigratedDefaultClotheslineTarget)
        {
            Current.DefaultNewPinTarget = NewPinTarget.Clothesline;
            Current.MigratedDefaultClotheslineTarget = true;
            Save();
        }
        AppDomain.CurrentDomain.ProcessExit += OnProcessExit;
    }

    private AppSettings Load()
    {
        if (!File.Exists(_settingsPath)) return new AppSettings();
        try { return JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(_settingsPath)) ?? new AppSettings(); }
        catch { return new AppSettings(); }
    }

    public void Save()
    {
        lock (_writeLock)
        {
            if (_disposed) return;
            _dirty = true;
            // Each call re-arms the timer, so a burst of saves ends in one write 500 ms after the
            // last call.
            _debounceTimer.Change(DebounceMs, Timeout.Infinite);
        }
    }

    /// <summary>
    /// Copies only the two connection flags from disk and leaves the other in-memory values,
    /// including unsaved ones, unchanged.
    /// </summary>
    internal void ReloadConnectionModes()
    {
        var stored = Load();
        Current.AllowRalnoTixNetwork = stored.AllowRalnoTixNetwork;
        Current.AllowTailscale = stored.AllowTailscale;
    }

    internal string? ReadStoredAccessPin() => Load().SavedAccessPin;

    public void Flush()
    {
        string json;
        lock (_writeLock)
        {
            if (!_dirty) return;
            _dirty = false;
            _debounceTimer.Change(Timeout.Infinite, Timeout.Infinite);
            try { json = JsonSerializer.Serialize(Current, JsonOpts); }
            catch { return; }
            // The file is written to a temp file and then moved over settings.json, so a failed
            // write leaves the old file in place. Write errors are swallowed. Writing under the
            // lock keeps a concurrent flush from sharing the temp file or landing an older copy.
            try
            {
                var tmpPath = _settingsPath + ".tmp";
                File.WriteAllText(tmpPath, json);
                File.Move(tmpPath, _settingsPath, overwrite: true);
            }
            catch { }
        }
    }

    public void SetLaunchAtLogin(bool enabled)
    {
        Current.LaunchAtLogin = enabled;
        Save();
        // Flushes at once, so the setting is on disk before the login entry is changed.
        Flush();
        Startup.LaunchAtStartupManager.SetEnabled(enabled);
    }

    private void OnProcessExit(object? sender, EventArgs e) => Flush();

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        AppDomain.CurrentDomain.ProcessExit -= OnProcessExit;
        Flush();
        _debounceTimer.Dispose();
    }
}
