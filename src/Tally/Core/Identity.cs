using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;

namespace Tally.Core;

/// <summary>
/// What an application IS, at the level of the program on disk. Its title
/// changes with every page it has open, so you cannot count time per window. You count it
/// per application, and inside an application you count it per window.
/// </summary>
public sealed record AppIdentity(string Key, string Name, string Path, string Publisher)
{
    public static readonly AppIdentity System = new("system", "Windows (system)", "", "Microsoft Corporation");
    public static readonly AppIdentity Unknown = new("unknown", "Unidentified (ended before it could be read)", "", "");
}

public static class Processes
{
    private static readonly Dictionary<string, AppIdentity> ByPath = new(StringComparer.OrdinalIgnoreCase);

    public static AppIdentity Identify(int pid)
    {
        // Pids 0 and 4 are the idle and System processes. They cannot be opened for an image path.
        if (pid is 0 or 4) return AppIdentity.System;

        var path = ImagePath(pid);
        if (path is null) return AppIdentity.Unknown;

        if (Path.GetFileName(path).Equals("svchost.exe", StringComparison.OrdinalIgnoreCase))
            return Service(pid, path);

        // This lock also guards the service table and its timestamp.
        lock (ByPath)
        {
            if (ByPath.TryGetValue(path, out var known)) return known;

            var (name, publisher) = Describe(path);
            // The key is the lowercased path, so the same file reached through differently cased
            // paths counts as one application. The cache compares without case for the same
            // reason.
            return ByPath[path] = new AppIdentity(path.ToLowerInvariant(), name, path, publisher);
        }
    }

    /// <summary>
    /// What a process is, given the command a trace recorded when it started. The recorded
    /// path is often already complete. A trace that does not have it gives only the image
    /// name, and then programs that differ only in location cannot be told apart.
    /// </summary>
    public static AppIdentity FromStart(string image, string commandLine)
    {
        var command = commandLine.TrimStart();

        // A quoted executable runs to the next quote. An unquoted one is cut at the first space,
        // so an unquoted path with spaces fails the checks below and the image name is used
        // instead.
        var executable = command.StartsWith('"') ? command[1..].Split('"')[0] : command.Split(' ')[0];

        try
        {
            // Relative paths are not resolved, because the trace does not give the starting
            // directory.
            if (Path.IsPathFullyQualified(executable) && File.Exists(executable))
            {
                var path = Path.GetFullPath(executable);

                lock (ByPath)
                {
                    if (ByPath.TryGetValue(path, out var known)) return known;

                    var (name, publisher) = Describe(path);
                    return ByPath[path] = new AppIdentity(path.ToLowerInvariant(), name, path, publisher);
                }
            }
        }
        catch { /* the image name stands */ }

        // With neither a full path nor an image name, there is nothing to tell this process apart.
        if (image != "")
            return new AppIdentity("name:" + image.ToLowerInvariant(), image, "", "");
        return AppIdentity.Unknown;
    }

    private static (string Name, string Publisher) Describe(string path)
    {
        var name = Path.GetFileNameWithoutExtension(path);
        var publisher = "";
        try
        {
            var info = FileVersionInfo.GetVersionInfo(path);
            var description = info.FileDescription?.Trim();
            // The file description is preferred over the product name because it is usually the
            // more specific of the two. The file name is used when both are blank.
            if (description is { Length: > 0 }) name = description;
            else if (info.ProductName?.Trim() is { Length: > 0 } product) name = product;
            publisher = info.CompanyName?.Trim() ?? "";
        }
        catch { /* the name stands */ }
        return (name, publisher);
    }

    /// <summary>
    /// A service process has no name of its own. It has a svchost that hundreds of unrelated
    /// services share. We name the service. If several share the process that is one identity,
    /// because there is nothing smarter to say. The user can merge it from there.
    /// </summary>
    private static AppIdentity Service(int pid, string path)
    {
        var services = ServicesIn(pid);
        // Zero services means the table has not seen this pid yet, or it hosts none. Zero and
        // several both fall into the one shared identity.
        if (services.Count != 1)
            return new AppIdentity("svc:*", "Windows services", path, "Microsoft Corporation");

        var (name, display) = services[0];
        return new AppIdentity(
            "svc:" + name.ToLowerInvariant(),
            display == "" ? name : display,
            path,
            "Microsoft Corporation");
    }

    private static Dictionary<int, List<(string Name, string Display)>> _services = new();
    private static long _servicesAt;

    private static List<(string Name, string Display)> ServicesIn(int pid)
    {
        lock (ByPath)
        {
            // The table is reread only when the pid is missing, and at most once every 5 seconds. A
            // miss inside that window returns an empty list, so the process is named
            // "Windows services" until a later refresh finds it.
            if (!_services.TryGetValue(pid, out var list) && Fmt.Now - _servicesAt >= 5)
            {
                _services = ReadServices();
                _servicesAt = Fmt.Now;
                _services.TryGetValue(pid, out list);
            }

            return list ?? [];
        }
    }

    /// <summary>
    /// Call when a process ends. Pids are reused, and a new process under an old pid would
    /// otherwise be named after the ended process's service.
    /// </summary>
    public static void Forget(int pid) { lock (ByPath) _services.Remove(pid); }

    private static string? ImagePath(int pid)
    {
        const uint QUERY_LIMITED = 0x1000;

        var process = OpenProcess(QUERY_LIMITED, false, pid);
        if (process == 0) return null;

        try
        {
            var buffer = new StringBuilder(1024);
            var size = buffer.Capacity;
            // On success, size is set to the number of characters written, without the terminating
            // null.
            return QueryFullProcessImageName(process, 0, buffer, ref size) ? buffer.ToString(0, size) : null;
        }
        finally
        {
            CloseHandle(process);
        }
    }

    private const uint SC_MANAGER_ENUMERATE = 0x0005;
    private const uint SERVICE_WIN32 = 0x30;
    private const uint SERVICE_ACTIVE = 0x1;
    private const uint SERVICE_USERSERVICE_INSTANCE = 0x80;

    private static Dictionary<int, List<(string, string)>> ReadServices()
    {
        var result = new Dictionary<int, List<(string, string)>>();

        var manager = OpenSCManager(null, null, SC_MANAGER_ENUMERATE);
        if (manager == 0) return result;

        nint buffer = 0;

        try
        {
            var needed = 0u; uint returned; var resume = 0u;
            // The first call has no buffer and is made only to learn the needed size. Its failure
            // is expected.
            EnumServicesStatusEx(manager, 0, SERVICE_WIN32, SERVICE_ACTIVE, nint.Zero, 0, out needed, out _, ref resume, null);
            if (needed == 0) return result;

            // The service list can grow between the sizing call and this one, so the buffer gets
            // slack. Without it, a service starting in between makes the second call fail and this
            // refresh comes back empty.
            var size = needed + 8192;
            buffer = Marshal.AllocHGlobal((int)size);
            resume = 0;

            if (!EnumServicesStatusEx(manager, 0, SERVICE_WIN32, SERVICE_ACTIVE, buffer, size, out _, out returned, ref resume, null))
                return result;

            var stride = Marshal.SizeOf<ServiceEntry>();
            for (var index = 0; index < returned; index++)
            {
                var entry = Marshal.PtrToStructure<ServiceEntry>(buffer + index * stride);
                // An active service with process id 0 cannot be matched to any pid, so it is
                // skipped.
                if (entry.ProcessId is 0) continue;

                var name = Marshal.PtrToStringUni(entry.Name) ?? "";
                var display = Marshal.PtrToStringUni(entry.DisplayName) ?? "";

                // The suffix is stripped only from per-user instances. A regular service name that
                // happens to end in hex digits keeps its ending.
                if ((entry.Type & SERVICE_USERSERVICE_INSTANCE) != 0)
                {
                    name = UserSuffix.Replace(name, "");
                    display = UserSuffix.Replace(display, "");
                }

                if (!result.TryGetValue((int)entry.ProcessId, out var list))
                    result[(int)entry.ProcessId] = list = [];

                list.Add((name, display));
            }
        }
        catch (Exception e) { Log.Write("Services: " + e.Message); }
        finally
        {
            if (buffer != 0) Marshal.FreeHGlobal(buffer);
            CloseServiceHandle(manager);
        }

        return result;
    }

    // A user's copy of a service runs under AppReadiness_a1b2c3d4. The instance id changes the
    // name without changing what the service is. Left on, every machine would need its own
    // label for one service, and the label would not survive a restart.
    private static readonly Regex UserSuffix = new(@"_[0-9a-f]{3,10}$", RegexOptions.Compiled);

    #region interop

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern nint OpenProcess(uint access, bool inherit, int pid);

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool QueryFullProcessImageName(nint process, uint flags, StringBuilder name, ref int size);

    [DllImport("kernel32.dll")]
    private static extern bool CloseHandle(nint handle);

    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern nint OpenSCManager(string? machine, string? database, uint access);

    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool EnumServicesStatusEx(nint manager, int infoLevel, uint type, uint state,
        nint buffer, uint size, out uint needed, out uint returned, ref uint resume, string? group);

    [DllImport("advapi32.dll")]
    private static extern bool CloseServiceHandle(nint handle);

    /// <summary>
    /// The layout and field order must match the native ENUM_SERVICE_STATUS_PROCESS record. The
    /// stride used when walking the buffer comes from this struct's size.
    /// </summary>
    private struct ServiceEntry
    {
        public nint Name;
        public nint DisplayName;
        public uint Type;
        public uint State;
        public uint Controls;
        public uint ExitCode;
        public uint ServiceExitCode;
        public uint CheckPoint;
        public uint WaitHint;
        public uint ProcessId;
        public uint Flags;
    }

    #endregion
}
