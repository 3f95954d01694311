using System;
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;

namespace Tally.Core;

#nullable disable
public static class Paths
{
	public static string DataDir =>
		Environment.GetEnvironmentVariable("TALLY_DATA_DIR") is { Length: > 0 } over
			? over
			: Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Tally");

	public static string DbFile => Path.Combine(DataDir, "tally.db");
	public static string LogFile => Path.Combine(DataDir, "tally.log");

	/// <summary>
	/// The service writes here and the window reads here, and those are different users. A private
	/// directory would be unusable to the one that is not the SYSTEM service, so users may read
	/// and write the files, but not delete or replace them, nor weaken the ACL. The rule replaces
	/// any wider one an earlier start gave them.
	/// </summary>
	public static void EnsureDataDir()
	{
		var info = new DirectoryInfo(DataDir);
		if (!info.Exists) info.Create();
		try
		{
			var acl = info.GetAccessControl();
			acl.SetAccessRule(new FileSystemAccessRule(
				new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null),
				FileSystemRights.ReadAndExecute | FileSystemRights.Write, InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
				PropagationFlags.None, AccessControlType.Allow));
			info.SetAccessControl(acl);
		}
		catch { /* the service may already own it, and that is fine */ }
	}
}

/// <summary>
/// Small and boring on purpose. Everything is written here rather than anywhere fancier, so
/// the next crash leaves a trail.
/// </summary>
public static class Log
{
	private static readonly object Gate = new();

	public static void Write(string message)
	{
		try
		{
			lock (Gate)
			{
				var info = new FileInfo(Paths.LogFile);
				if (info.Exists && info.Length > 2_000_000) info.Delete();
				File.AppendAllText(Paths.LogFile, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {message}{Environment.NewLine}");
			}
		}
		catch { /* logging must never be the thing that fails */ }
	}
}
