/*
 * Installs, starts, restarts and uninstalls the service by running sc.exe. When the process is not
 * elevated, it relaunches itself through UAC with a command-line verb instead. Install requires
 * the executable to sit under Program Files in a tree owned and writable only by a fixed set of
 * identities. It then migrates user config, sets a policy value and signals the takeover event. It
 * replaces any existing service and registers it with restart-on-failure. SendPipeCommandAsync is
 * the client side of ServiceHostWorker's one-line JSON pipe exchange.
 */
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Threading.Tasks;
using Microsoft.Win32;

namespace RalnoTix.Windows.Services.Service;

public static class WindowsServiceManager
{
    // GENERIC_WRITE and GENERIC_ALL access bits
    private const FileSystemRights GenericWrite = (FileSystemRights)0x40000000;
    private const FileSystemRights GenericAll   = (FileSystemRights)0x10000000;

    /// <summary>
    /// Any failure while reading the identity counts as not elevated.
    /// </summary>
    public static bool IsElevated()
    {
        try
        {
            using var identity = WindowsIdentity.GetCurrent();
            var principal = new WindowsPrincipal(identity);
            return principal.IsInRole(WindowsBuiltInRole.Administrator);
        }
        catch { return false; }
    }

    /// <summary>
    /// Paused and pending-continue states map to Stopped; a failed lookup means the service is not
    /// installed.
    /// </summary>
    public static RalnoTixServiceStatus QueryStatus()
    {
        try
        {
            using var sc = new System.ServiceProcess.ServiceController(ServicePathsAndConfig.ServiceName);
            return sc.Status switch
            {
                System.ServiceProcess.ServiceControllerStatus.Running  => RalnoTixServiceStatus.Running,
                System.ServiceProcess.ServiceControllerStatus.Stopped  => RalnoTixServiceStatus.Stopped,
                System.ServiceProcess.ServiceControllerStatus.StartPending  => RalnoTixServiceStatus.Starting,
                System.ServiceProcess.ServiceControllerStatus.StopPending   => RalnoTixServiceStatus.Stopping,
                _ => RalnoTixServiceStatus.Stopped,
            };
        }
        catch
        {
            return RalnoTixServiceStatus.NotInstalled;
        }
    }

    /// <summary>
    /// Checks run in order: executable path, protected location, then elevation. When not elevated,
    /// the result of the relaunched process is returned and nothing below runs here.
    /// </summary>
    public static async Task<(bool ok, string message)> InstallAsync(CancellationToken ct = default)
    {
        string? execPath = Process.GetCurrentProcess().MainModule?.FileName;
        if (string.IsNullOrWhiteSpace(execPath) || !File.Exists(execPath))
            return (false, "Unable to locate Tally executable path");
        if (!IsProtectedServiceInstall(execPath))
        {
            return (false, L10nService.Instance.Get(
                "service.protected_install_required",
                "Install Tally in a protected Program Files folder before enabling the background service."));
        }
        if (!IsElevated())
        {
            return await RunElevatedSelfAsync("--install-service", ct).ConfigureAwait(false);
        }

        ServicePathsAndConfig.MigrateUserConfigToProgramData();
        EnableSoftwareSasPolicy();

        try
        {
            // If no process has created the event, OpenExisting throws and this step is skipped;
            // the 600 ms gives the signalled process time to exit.
            using var takeoverEvent = System.Threading.EventWaitHandle.OpenExisting(ServicePathsAndConfig.TakeoverEventName);
            takeoverEvent.Set();
            await Task.Delay(600, ct).ConfigureAwait(false);
        }
        catch { }

        var current = QueryStatus();
        // An existing service is stopped, waited on for up to 8 s, deleted, and followed by a 500
        // ms pause before it is created again.
        if (current != RalnoTixServiceStatus.NotInstalled)
        {
            await RunScAsync($"stop \"{ServicePathsAndConfig.ServiceName}\"", ct).ConfigureAwait(false);
            await WaitForServiceStateAsync(System.ServiceProcess.ServiceControllerStatus.Stopped, 8000, ct).ConfigureAwait(false);
            await RunScAsync($"delete \"{ServicePathsAndConfig.ServiceName}\"", ct).ConfigureAwait(false);
            await Task.Delay(500, ct).ConfigureAwait(false);
        }

        // The escaped quotes keep a path with spaces as one token inside binPath, e.g.
        // "\"C:\Program Files\App\app.exe\" --service".
        string binPath = $"\\\"{execPath}\\\" --service";

        var (ok, outMsg) = await RunScAsync(
            $"create \"{ServicePathsAndConfig.ServiceName}\" binPath= \"{binPath}\" start= auto obj= LocalSystem DisplayName= \"{ServicePathsAndConfig.ServiceDisplayName}\"",
            ct).ConfigureAwait(false);

        // A failed create returns sc.exe's combined output as the message.
        if (!ok)
        {
            return (false, outMsg);
        }

        await RunScAsync($"description \"{ServicePathsAndConfig.ServiceName}\" \"{ServicePathsAndConfig.ServiceDescription}\"", ct).ConfigureAwait(false);
        // Restarts after 3000, 5000 and 10000 ms on the first three failures, with the failure
        // count reset after 86400 seconds.
        await RunScAsync($"failure \"{ServicePathsAndConfig.ServiceName}\" reset= 86400 actions= restart/3000/restart/5000/restart/10000", ct).ConfigureAwait(false);

        return await StartAsync(ct).ConfigureAwait(false);
    }
    private static bool IsProtectedServiceInstall(string executablePath)
    {
        try
        {
            var programFilesRoot = Environment.GetFolderPath(
                Environment.SpecialFolder.ProgramFiles);
            if (string.IsNullOrWhiteSpace(programFilesRoot)) return false;

            var root = new DirectoryInfo(programFilesRoot);
            var executable = new FileInfo(executablePath);
            var directory = executable.Directory;
            if (directory is null) return false;

            // "." means the executable sits directly in Program Files; ".." or a "..\" prefix
            // means outside it; a rooted result means another drive, e.g. D:\Apps against
            // C:\Program Files. All of these are rejected.
            var relative = Path.GetRelativePath(root.FullName, directory.FullName);
            if (relative is "." or ".." ||
                Path.IsPathRooted(relative) ||
                relative.StartsWith($"..{Path.DirectorySeparatorChar}",
                    StringComparison.Ordinal))
            {
                return false;
            }

            // Owners accepted as trusted; they are also the only identities allowed write-type
            // rights in HasProtectedAccess.
            var trustedOwners = new HashSet<SecurityIdentifier>
            {
                new(WellKnownSidType.LocalSystemSid, null),
                new(WellKnownSidType.BuiltinAdministratorsSid, null),
                new("S-1-5-80-956008885-3418522649-1831038044-1853292631-2271478464"),
            };

            // Checks each directory from the executable's folder up to, but not including, the
            // Program Files root; the root itself is only checked for being a reparse point.
            for (var current = directory;
                 current is not null &&
                 !string.Equals(current.FullName, root.FullName,
                     StringComparison.OrdinalIgnoreCase);
                 current = current.Parent)
            {
                if (!HasProtectedAccess(current, trustedOwners)) return false;
            }
            if (root.Attributes.HasFlag(FileAttributes.ReparsePoint)) return false;

            // Depth-first scan of every file and subdirectory below the executable's folder; any
            // entry that fails the check rejects the install.
            var pending = new Stack<DirectoryInfo>();
            pending.Push(directory);
            while (pending.Count > 0)
            {
                foreach (var entry in pending.Pop().EnumerateFileSystemInfos())
                {
                    if (!HasProtectedAccess(entry, trustedOwners)) return false;
                    if (entry is DirectoryInfo childDirectory)
                        pending.Push(childDirectory);
                }
            }
            return true;
        }
        catch { return false; }
    }
    /// <summary>
    /// An entry passes only if it is not a reparse point and has a trusted owner. No Allow rule,
    /// explicit or inherited, that applies to the entry itself may give an untrusted SID create,
    /// append, attribute, delete, permission or ownership rights, or generic write or all.
    /// </summary>
    private static bool HasProtectedAccess(
        FileSystemInfo entry,
        HashSet<SecurityIdentifier> trustedOwners)
    {
        if (entry.Attributes.HasFlag(FileAttributes.ReparsePoint)) return false;
        FileSystemSecurity security = entry is DirectoryInfo directory
            ? directory.GetAccessControl(
                AccessControlSections.Access | AccessControlSections.Owner)
            : ((FileInfo)entry).GetAccessControl(
                AccessControlSections.Access | AccessControlSections.Owner);

        if (security.GetOwner(typeof(SecurityIdentifier))
                is not SecurityIdentifier owner ||
            !trustedOwners.Contains(owner))
        {
            return false;
        }

        var descriptor = new RawSecurityDescriptor(
            security.GetSecurityDescriptorBinaryForm(), 0);
        // A null DACL grants everyone full access, so it is rejected.
        if (descriptor.DiscretionaryAcl is null) return false;

        foreach (FileSystemAccessRule rule in
            security.GetAccessRules(true, true, typeof(SecurityIdentifier)))
        {
            if (rule.AccessControlType == AccessControlType.Allow &&
                (rule.PropagationFlags &
                 PropagationFlags.InheritOnly) == 0 &&
                ((rule.FileSystemRights &
                  (FileSystemRights.CreateFiles |
                   FileSystemRights.AppendData |
                   FileSystemRights.WriteExtendedAttributes |
                   FileSystemRights.DeleteSubdirectoriesAndFiles |
                   FileSystemRights.WriteAttributes |
                   FileSystemRights.Delete |
                   FileSystemRights.ChangePermissions |
                   FileSystemRights.TakeOwnership)) != 0 ||
                 (rule.FileSystemRights &
                  (GenericWrite | GenericAll)) != 0) &&
                !trustedOwners.Contains((SecurityIdentifier)
                    rule.IdentityReference))
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// If sc.exe fails but the service is already running, that counts as success. Otherwise, after
    /// a successful start it waits up to 10 s, and the result reflects the actual final status.
    /// </summary>
    public static async Task<(bool ok, string message)> StartAsync(CancellationToken ct = default)
    {
        if (!IsElevated())
        {
            return await RunElevatedSelfAsync("--start-service", ct).ConfigureAwait(false);
        }

        var (ok, outMsg) = await RunScAsync($"start \"{ServicePathsAndConfig.ServiceName}\"", ct).ConfigureAwait(false);
        if (!ok && QueryStatus() == RalnoTixServiceStatus.Running) return (true, "Running");

        if (ok) await WaitForServiceStateAsync(System.ServiceProcess.ServiceControllerStatus.Running, 10000, ct).ConfigureAwait(false);
        return (QueryStatus() == RalnoTixServiceStatus.Running, outMsg);
    }

    public static async Task<(bool ok, string message)> RestartAsync(CancellationToken ct = default)
    {
        if (!IsElevated())
        {
            return await RunElevatedSelfAsync("--restart-service", ct).ConfigureAwait(false);
        }

        // The stop result is ignored, so a restart also works when the service is already stopped.
        await RunScAsync($"stop \"{ServicePathsAndConfig.ServiceName}\"", ct).ConfigureAwait(false);
        await WaitForServiceStateAsync(System.ServiceProcess.ServiceControllerStatus.Stopped, 8000, ct).ConfigureAwait(false);
        return await StartAsync(ct).ConfigureAwait(false);
    }

    public static async Task<(bool ok, string message)> UninstallAsync(CancellationToken ct = default)
    {
        if (!IsElevated())
        {
            return await RunElevatedSelfAsync("--uninstall-service", ct).ConfigureAwait(false);
        }

        await RunScAsync($"stop \"{ServicePathsAndConfig.ServiceName}\"", ct).ConfigureAwait(false);
        await WaitForServiceStateAsync(System.ServiceProcess.ServiceControllerStatus.Stopped, 8000, ct).ConfigureAwait(false);
        // Only the delete result is returned.
        return await RunScAsync($"delete \"{ServicePathsAndConfig.ServiceName}\"", ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Connects to the local pipe within timeoutMs, sends one line and reads one line back. It
    /// returns null on any failure, including a timeout or no server.
    /// </summary>
    public static async Task<string?> SendPipeCommandAsync(string commandJson, int timeoutMs = 2500, CancellationToken ct = default)
    {
        try
        {
            using var client = new NamedPipeClientStream(".", ServicePathsAndConfig.PipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
            await client.ConnectAsync(timeoutMs, ct).ConfigureAwait(false);

            byte[] outBytes = Encoding.UTF8.GetBytes(commandJson + "\n");
            await client.WriteAsync(outBytes, ct).ConfigureAwait(false);
            await client.FlushAsync(ct).ConfigureAwait(false);

            using var reader = new StreamReader(client, Encoding.UTF8, detectEncodingFromByteOrderMarks: false, -1, leaveOpen: true);
            return await reader.ReadLineAsync(ct).ConfigureAwait(false);
        }
        catch
        {
            return null;
        }
    }

    private static void EnableSoftwareSasPolicy()
    {
        try
        {
            using var key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Policies\System", writable: true);
            // Writes a machine-wide policy value; any failure, such as missing rights, is ignored.
            key?.SetValue("SoftwareSASGeneration", 3, RegistryValueKind.DWord);
        }
        catch { }
    }

    private static async Task<(bool ok, string message)> RunElevatedSelfAsync(string verbArg, CancellationToken ct)
    {
        string? exePath = Process.GetCurrentProcess().MainModule?.FileName;
        if (string.IsNullOrWhiteSpace(exePath)) return (false, "Executable path unavailable");

        try
        {
            // The "runas" verb needs UseShellExecute and triggers the UAC prompt; exceptions from
            // Start, for example when the prompt is declined, return their message.
            var startInfo = new ProcessStartInfo(exePath, verbArg)
            {
                UseShellExecute = true,
                Verb = "runas",
                CreateNoWindow = true,
                WindowStyle = ProcessWindowStyle.Hidden,
            };

            using var proc = Process.Start(startInfo);
            if (proc is null) return (false, "UAC prompt cancelled");

            await proc.WaitForExitAsync(ct).ConfigureAwait(false);
            // Exit code 0 means success; any other code is reported as "ExitCode=n".
            return (proc.ExitCode == 0, proc.ExitCode == 0 ? "OK" : $"ExitCode={proc.ExitCode}");
        }
        catch (Exception ex)
        {
            return (false, ex.Message);
        }
    }

    private static async Task<(bool ok, string message)> RunScAsync(string args, CancellationToken ct)
    {
        try
        {
            var startInfo = new ProcessStartInfo("sc.exe", args)
            {
                CreateNoWindow = true,
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };

            using var proc = Process.Start(startInfo);
            if (proc is null) return (false, "Failed to launch sc.exe");

            // Both streams are read to the end before waiting for exit, so the output is complete
            // when the exit code is read.
            string stdout = await proc.StandardOutput.ReadToEndAsync(ct).ConfigureAwait(false);
            string stderr = await proc.StandardError.ReadToEndAsync(ct).ConfigureAwait(false);
            await proc.WaitForExitAsync(ct).ConfigureAwait(false);

            // Trimmed stdout, followed by trimmed stderr when there is any, becomes the message.
            string combined = string.IsNullOrWhiteSpace(stderr) ? stdout.Trim() : (stdout.Trim() + " " + stderr.Trim()).Trim();
            return (proc.ExitCode == 0, combined);
        }
        catch (Exception ex)
        {
            return (false, ex.Message);
        }
    }

    /// <summary>
    /// Polls every 250 ms until the target state, the deadline or cancellation, and returns quietly
    /// on timeout so callers re-check status themselves. When waiting for Stopped, a failed lookup
    /// counts as reached.
    /// </summary>
    private static async Task WaitForServiceStateAsync(System.ServiceProcess.ServiceControllerStatus target, int timeoutMs, CancellationToken ct)
    {
        long deadline = Environment.TickCount64 + timeoutMs;
        while (Environment.TickCount64 < deadline && !ct.IsCancellationRequested)
        {
            try
            {
                using var sc = new System.ServiceProcess.ServiceController(ServicePathsAndConfig.ServiceName);
                if (sc.Status == target) break;
            }
            catch
            {
                if (target == System.ServiceProcess.ServiceControllerStatus.Stopped) break;
            }
            await Task.Delay(250, ct).ConfigureAwait(false);
        }
    }
}

public enum RalnoTixServiceStatus { NotInstalled, Stopped, Starting, Running, Stopping }
