using System.Reflection;
using Mint.Client;
using Tally.Core;

namespace Tally;

/// <summary>Tally's side of the licence: the status in force, the label it shows, and the gate the
/// recorder reads so counting stops with the licence even when no window is open.</summary>
public static class Licensing
{
    public static readonly MintClient Client = new("Tally", Paths.DataDir);

    public static LicenceStatus Status { get; private set; } = new(LicenceState.Checking, false, "Checking the licence…");

    /// <summary>Whether everything may be used: counting and every page.</summary>
    public static bool Full => Status.CanRun;

    public static event Action? Changed;

    /// <summary>An update found by a check, kept until it is installed or another check runs.</summary>
    public static UpdateInfo? PendingUpdate;

    public static string Version =>
        Assembly.GetExecutingAssembly().GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion.Split('+')[0] ?? "0";

    public static string StoreUrl => "https://localhost/tally/buy";
    public static string ManageUrl => "https://localhost/tally/manage";

    static Licensing() => Reload();

    public static string ShortLabel(LicenceStatus s) => s.State switch
    {
        LicenceState.Checking => "Checking licence…",
        LicenceState.Trial => "Trial",
        LicenceState.Valid => "Licensed",
        LicenceState.Expired => "Trial ended",
        _ => "Not licensed",
    };

    /// <summary>Reads the status again from what is on this PC.</summary>
    public static void Reload() => Status = Gate(Client.LocalStatus());

    public static void Set(LicenceStatus s)
    {
        Status = Gate(s);
        Changed?.Invoke();
    }

    static LicenceStatus Gate(LicenceStatus s)
    {
        try
        {
            using var db = new Db();
            db.SetState("licence_gate", new LicenceGate
            {
                Ts = Fmt.Now,
                State = s.State.ToString(),
                ValidUntil = !s.CanRun ? 0 : s.Licence?.OfflineUntil?.ToUnixTimeSeconds() ?? long.MaxValue,
            });
        }
        catch (Exception ex) { Log.Write("Licence gate: " + ex.Message); }
        return s;
    }
}
