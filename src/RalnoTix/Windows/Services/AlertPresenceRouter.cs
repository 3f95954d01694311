/*
 * Decides where a single alert is delivered, using a snapshot of whether the user is present. The
 * checks run in a fixed order: paused alerts, then an active focused user, then signs of being
 * away, then a present but unfocused user. The first match wins.
 */
namespace RalnoTix.Windows.Services;

/// <summary>提醒分发决策所需的在场状态输入。</summary>
internal sealed record PresenceSnapshot(
    bool IsScreenLocked,
    double IdleSeconds,
    bool IsTargetWindowFocused,
    bool HasConnectedMobile,
    int AwayThresholdSeconds = 45,
    bool AlwaysExternalPush = false,
    bool AlertsPaused = false);

/// <summary>Tally 在当前在场状态下该怎么把同一条任务提醒分发出去（桌面浮层 / 灵动岛 / 手机 / 外部 webhook）。</summary>
internal sealed record AlertRoutingDecision(
    bool ShowDesktopBanner,
    bool UpdateCapsuleAndDock,
    bool PushOnlineMobile,
    bool DispatchExternalWebhook)
{
    /// <summary>
    /// With every flag false, the alert is dropped entirely.
    /// </summary>
    internal static readonly AlertRoutingDecision Silent = new(false, false, false, false);
}

/// <summary>
/// 按在场状态决定提醒分发：
/// 提醒已暂停，或用户正看着 Tally、界面没锁、刚操作过 → 完全静默；
/// 用户明显离开 / 锁屏 / 有手机在线 → 桌面浮层 + 岛 + 手机，并允许外部 webhook；
/// 其余情况 → 桌面浮层 + 岛，外部 webhook 仅在设置了始终推送时发送。
/// </summary>
internal static class AlertPresenceRouter
{
    /// <summary>
    /// allowRemote gates the phone push and externalPushConfigured gates the webhook. Neither flag
    /// changes whether the banner is shown.
    /// </summary>
    internal static AlertRoutingDecision Route(PresenceSnapshot snapshot, bool allowRemote, bool externalPushConfigured)
    {
        if (snapshot.AlertsPaused)
            return AlertRoutingDecision.Silent;

        // The 15-second activity window is fixed and separate from the away threshold. For
        // example, a focused user idle for 20 s at the default threshold of 45 s falls through to
        // the present case.
        if (snapshot.IsTargetWindowFocused && !snapshot.IsScreenLocked && snapshot.IdleSeconds < 15)
            return AlertRoutingDecision.Silent;   // Active focus → stay silent.

        // The threshold is floored at 10 s, so a setting of 5 behaves as 10.
        var threshold = Math.Max(10, snapshot.AwayThresholdSeconds);
        if (snapshot.IsScreenLocked || snapshot.IdleSeconds >= threshold || snapshot.HasConnectedMobile)
        {
            return new AlertRoutingDecision(
                ShowDesktopBanner: true,
                UpdateCapsuleAndDock: true,
                PushOnlineMobile: allowRemote,
                DispatchExternalWebhook: externalPushConfigured);   // Clearly away / phone online → full reach.
        }

        // Present but not focused → banner and capsule, no mobile push.
        return new AlertRoutingDecision(
            ShowDesktopBanner: true,
            UpdateCapsuleAndDock: true,
            PushOnlineMobile: false,
            DispatchExternalWebhook: externalPushConfigured && snapshot.AlwaysExternalPush);
    }
}
