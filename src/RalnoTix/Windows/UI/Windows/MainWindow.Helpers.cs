/*
 * Sorts sessions into groups by their trimmed source id, reports whether a session is an assistant
 * target or has a pending draft window, and shows update progress only while an update runs.
 */
using System;
using System.Windows;
using RalnoTix.Windows.Models;
using RalnoTix.Windows.Services;
using static RalnoTix.Windows.Services.WatchEngine;
using RalnoTix.Windows.UI.Styles;

using WinForms = System.Windows.Forms;

namespace RalnoTix.Windows.UI.Windows;

public partial class MainWindow : Window
{
    private sealed record LiveWindow(CandidateWindowInfo Window, BotWindowKey Key);

    private sealed record ServicePairingState(
        string DeviceId,
        string Fingerprint,
        string Code,
        string FormattedCode,
        ushort Port,
        string Lan);

    internal static (string key, string name, bool isStandalone) GroupKey(
        string? raw, bool isStandaloneHint)
    {
        var bid = raw?.Trim() ?? "";
        // A standalone hint, a blank id, or one reserved id matched case-insensitively all go to
        // the shared standalone group; otherwise " Notes " becomes key "notes" with name "Notes".
        if (isStandaloneHint || bid.Length == 0
            || string.Equals(bid, "Tally", StringComparison.OrdinalIgnoreCase))
        {
            return ("__standalone__", "独立对话", true);
        }
        return (bid.ToLowerInvariant(), bid, false);
    }

    private bool IsBotActive(PinSession p) => _botTargets.Contains(p.Id);
    private bool HasPendingDraft(PinSession p)
    {
        if (!_draftWindows.TryGetValue(p.Id, out var draft))
        {
            return false;
        }
        // A draft is pending only while the session's current window differs from the one stored
        // for its draft.
        return CurrentWindow(p.BundleId, p.WindowHandle) != draft;
    }

    private void UpdateProgressMessage(string message)
    {
        // Messages that arrive outside an update are dropped.
        if (_isUpdating)
        {
            UpdateStatusLabel.Text = message;
            UpdateGateMessage.Text = message;
        }
    }

    private void UpdateProgressChanged(double percent)
    {
        if (_isUpdating)
        {
            UpdateGateProgress.Value = percent;
        }
    }
}
