/*
 * Holds the service's names and resolves its data folders. Settings and transport data go under
 * ProgramData when this process is the service or the service is installed, and under the user's
 * LocalAppData otherwise. MigrateUserConfigToProgramData copies per-user data into the shared
 * folder without overwriting existing files. ServiceHostWorker sets IsRunningAsServiceProcess at
 * startup.
 */
using System.IO;

namespace RalnoTix.Windows.Services.Service;

public static class ServicePathsAndConfig
{
    public const string ServiceName        = "RalnoTixService";
    public const string ServiceDisplayName = "Tally Background Remote Service";
    public const string ServiceDescription = "Keeps Tally mobile remote host online across Windows lock screen, UAC prompts, and Session 0 switches.";
    /// <summary>
    /// The same name is used by the pipe server in ServiceHostWorker and the client in
    /// WindowsServiceManager.
    /// </summary>
    public const string PipeName           = "RalnoTix.HostService.v1";
    /// <summary>
    /// The Local\ prefix places the event in the session-local namespace.
    /// </summary>
    public const string TakeoverEventName  = @"Local\RalnoTix.TakeoverExit.v1";

    /// <summary>
    /// Only code in this assembly can set it.
    /// </summary>
    public static bool IsRunningAsServiceProcess { get; internal set; }

    public static string UserLocalConfigDir =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RalnoTix");

    public static string SharedProgramDataDir =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "RalnoTix");

    public static string ResolveSettingsDirectory()
    {
        // If the shared folder cannot be created, for example because access is denied, the
        // per-user folder is used instead.
        if (IsRunningAsServiceProcess || IsServiceInstalled())
        {
            try
            {
                Directory.CreateDirectory(SharedProgramDataDir);
                return SharedProgramDataDir;
            }
            catch { }
        }
        Directory.CreateDirectory(UserLocalConfigDir);
        return UserLocalConfigDir;
    }
    /// <summary>
    /// Unlike ResolveSettingsDirectory, this neither creates the folder nor falls back when the
    /// shared folder is unusable.
    /// </summary>
    public static string ResolveTransportDataDir()
    {
        bool preferShared = IsRunningAsServiceProcess || IsServiceInstalled();
        string baseDir = preferShared ? SharedProgramDataDir : UserLocalConfigDir;
        return Path.Combine(baseDir, "transport");
    }
    public static void MigrateUserConfigToProgramData()
    {
        Directory.CreateDirectory(SharedProgramDataDir);
        string srcJson = Path.Combine(UserLocalConfigDir, "settings.json");
        string dstJson = Path.Combine(SharedProgramDataDir, "settings.json");
        // An existing settings.json in ProgramData is kept as it is.
        if (File.Exists(srcJson) && !File.Exists(dstJson)) File.Copy(srcJson, dstJson, overwrite: false);
        string srcTransport = Path.Combine(UserLocalConfigDir, "transport");
        string dstTransport = Path.Combine(SharedProgramDataDir, "transport");
        if (Directory.Exists(srcTransport)) CopyDirectoryIfMissing(srcTransport, dstTransport);
    }
    /// <summary>
    /// Recursive copy that skips files already present, so existing destination files win while
    /// missing ones are added.
    /// </summary>
    private static void CopyDirectoryIfMissing(string srcDir, string dstDir)
    {
        Directory.CreateDirectory(dstDir);
        foreach (string file in Directory.EnumerateFiles(srcDir))
        {
            string target = Path.Combine(dstDir, Path.GetFileName(file));
            if (!File.Exists(target)) File.Copy(file, target, overwrite: false);
        }
        foreach (string sub in Directory.EnumerateDirectories(srcDir))
        {
            CopyDirectoryIfMissing(sub, Path.Combine(dstDir, Path.GetFileName(sub)));
        }
    }
    /// <summary>
    /// Reading Status throws when no service with this name exists; any exception is treated as not
    /// installed.
    /// </summary>
    public static bool IsServiceInstalled()
    {
        try
        {
            using var sc = new System.ServiceProcess.ServiceController(ServiceName);
            _ = sc.Status;
            return true;
        }
        catch
        {
            return false;
        }
    }
}
