/*
 * Maps each install status to a fixed Chinese display label; any unlisted value falls back to the
 * label used for `Available`.
 */
namespace RalnoTix.Windows.Services;

internal static class AgentInstallStatusExtensions
{
    internal static string Label(this AgentInstallStatus status) => status switch
    {
        AgentInstallStatus.NotDetected => "未检测到",
        AgentInstallStatus.Available => "可开启",
        AgentInstallStatus.Installed => "已启用",
        AgentInstallStatus.NeedsUpdate => "需更新路径",
        _ => "可开启"
    };
}
