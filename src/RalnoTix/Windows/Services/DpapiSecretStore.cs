/*
 * Keeps named secrets, such as the AI API key, in secrets.json next to settings.json. Each value is
 * encrypted with Windows DPAPI (ProtectedData) and stored as base64. When the settings live in the
 * shared ProgramData folder, so that the SYSTEM service and the user app read the same file, the
 * machine scope is used; otherwise the current-user scope. GetSecret returns an empty string for
 * a missing or unreadable secret, and SetSecret with an empty value removes the entry.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using RalnoTix.Windows.Services.Service;

namespace RalnoTix.Windows.Services;

public sealed class DpapiSecretStore
{
    static readonly byte[] Entropy = Encoding.UTF8.GetBytes("RalnoTix.Secrets.v1");
    readonly object _lock = new();
    readonly string _path;
    readonly DataProtectionScope _scope;

    public DpapiSecretStore()
    {
        var dir = ServicePathsAndConfig.ResolveSettingsDirectory();
        Directory.CreateDirectory(dir);
        _path = Path.Combine(dir, "secrets.json");
        _scope = string.Equals(Path.GetFullPath(dir), Path.GetFullPath(ServicePathsAndConfig.SharedProgramDataDir), StringComparison.OrdinalIgnoreCase)
            ? DataProtectionScope.LocalMachine
            : DataProtectionScope.CurrentUser;
    }

    public string GetSecret(string name)
    {
        lock (_lock)
        {
            if (!Load().TryGetValue(name, out var stored)) return string.Empty;
            try
            {
                var plain = ProtectedData.Unprotect(Convert.FromBase64String(stored), Entropy, _scope);
                return Encoding.UTF8.GetString(plain);
            }
            catch (Exception error) when (error is CryptographicException or FormatException)
            {
                return string.Empty;
            }
        }
    }

    public void SetSecret(string name, string? value)
    {
        lock (_lock)
        {
            var secrets = Load();
            if (string.IsNullOrEmpty(value)) secrets.Remove(name);
            else secrets[name] = Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(value), Entropy, _scope));
            // Written to a temporary file first so a failed write never leaves a truncated file.
            var tmp = _path + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(secrets));
            File.Move(tmp, _path, overwrite: true);
        }
    }

    Dictionary<string, string> Load()
    {
        try
        {
            if (File.Exists(_path))
                return JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(_path)) ?? new();
        }
        catch (Exception error) when (error is IOException or JsonException or UnauthorizedAccessException) { }
        return new();
    }
}
