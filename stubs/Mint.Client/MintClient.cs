// Stand-in for the outside licence client "Mint.Client" and the licence server behind it, which
// cannot be had here. It keeps the client's surface that Tally calls, reads the local licence
// file, and answers every server request as a server that refuses: no key activates, no trial is
// granted, no update is offered.
using System.Diagnostics;

namespace Mint.Client;

public enum LicenceState { Checking, Trial, Valid, Expired }

public enum CheckOutcome { Verified, Unreachable, Invalid }

public sealed record LicenceInfo(DateTime UpdatesUntil, DateTimeOffset? OfflineUntil);

public sealed record LicenceStatus(LicenceState State, bool CanRun, string Message, LicenceInfo? Licence = null, bool LicenceFileRejected = false);

public sealed record ActivationResult(bool Success, string Error, string Message, LicenceStatus Status);

public sealed record RefreshResult(CheckOutcome Outcome, LicenceStatus Status);

public sealed record UpdateInfo(string Version, long Size, string Notes);

public sealed record UpdateCheck(UpdateInfo? Update, bool Entitled, string LatestVersion, string RenewUrl);

public sealed class MintUnreachableException(string message) : Exception(message);

public sealed class UpdateVerificationException(string message) : Exception(message);

public sealed class MintClient(string product, string dataDir)
{
    public string Product { get; } = product;

    string LicenceFile => Path.Combine(dataDir, "licence.json");

    /// <summary>The status from what is on this PC. A licence file can only be genuine when the
    /// server signed it, and this server signs nothing, so any file found is rejected.</summary>
    public LicenceStatus LocalStatus() =>
        new(LicenceState.Expired, false, "No licence is active on this PC, and the licence server granted no trial.",
            LicenceFileRejected: File.Exists(LicenceFile));

    public Task<ActivationResult> ActivateAsync(string key) =>
        Task.FromResult(new ActivationResult(false, "refused", $"The licence server refused the key {key}.", LocalStatus()));

    public Task<RefreshResult> RefreshAsync(bool force) =>
        Task.FromResult(new RefreshResult(CheckOutcome.Invalid, LocalStatus()));

    /// <summary>False: the release can't be confirmed by the server, so the PC stays as it is.</summary>
    public Task<bool> DeactivateAsync() => Task.FromResult(false);

    public Task<UpdateCheck> CheckForUpdateAsync() =>
        Task.FromException<UpdateCheck>(new MintUnreachableException("The update server could not be reached."));

    public Task<string> DownloadUpdateAsync(UpdateInfo update, IProgress<double> progress) =>
        Task.FromException<string>(new MintUnreachableException($"Version {update.Version} could not be downloaded."));

    public void LaunchInstaller(string path, UpdateInfo update, string arguments, bool asAdmin) =>
        Process.Start(new ProcessStartInfo(path, arguments) { UseShellExecute = true, Verb = asAdmin ? "runas" : "" })?.Dispose();
}
