/*
 * Describes the kinds of coding assistant whose hooks report events, and the payload one hook
 * sends. Extension methods on AgentKind give each kind a command-line identifier, a display name,
 * a config location summary, a tier flag and whether it expects JSON on stdout. FromCliIdentifier
 * maps text back to a kind and falls back to Custom. ShouldNotify decides which hook phases raise
 * a notification, and AgentHookRawPayload is the JSON shape of one event.
 */
using System;
using System.Text.Json.Serialization;

namespace RalnoTix.Windows.Models;

internal static class AgentKindExtensions
{
    /// <summary>
    /// Five kinds are core tier; the other installable kinds and Custom are not.
    /// </summary>
    internal static bool IsCoreTier(this AgentKind kind) => kind switch
    {
        AgentKind.ClaudeCode or AgentKind.Codex or AgentKind.GeminiCLI or AgentKind.Cursor or AgentKind.OpenCode => true,
        _ => false
    };

    /// <summary>
    /// Kinds not listed, such as Custom, yield "custom", and FromCliIdentifier maps that back to
    /// Custom.
    /// </summary>
    internal static string CliIdentifier(this AgentKind kind) => kind switch
    {
        AgentKind.ClaudeCode => "claude",
        AgentKind.Codex => "codex",
        AgentKind.GeminiCLI => "gemini",
        AgentKind.Cursor => "cursor",
        AgentKind.OpenCode => "opencode",
        AgentKind.CopilotCLI => "copilot",
        AgentKind.KimiCode => "kimi",
        AgentKind.Qoder => "qoder",
        AgentKind.Windsurf => "windsurf",
        _ => "custom"
    };

    internal static string DisplayName(this AgentKind kind) => kind switch
    {
        AgentKind.ClaudeCode => "Claude Code",
        AgentKind.Codex => "Codex",
        AgentKind.GeminiCLI => "Gemini CLI",
        AgentKind.Cursor => "Cursor",
        AgentKind.OpenCode => "OpenCode",
        AgentKind.CopilotCLI => "GitHub Copilot CLI",
        AgentKind.KimiCode => "Kimi Code",
        AgentKind.Qoder => "Qoder",
        AgentKind.Windsurf => "Windsurf",
        _ => "自定义 CLI / 脚本"
    };

    /// <summary>
    /// For unlisted kinds the summary shows the emit command instead of a file path.
    /// </summary>
    internal static string ConfigSummary(this AgentKind kind) => kind switch
    {
        AgentKind.ClaudeCode => "~/.claude/settings.json",
        AgentKind.Codex => "~/.codex/hooks.json & config.toml",
        AgentKind.GeminiCLI => "~/.gemini/settings.json",
        AgentKind.Cursor => "~/.cursor/hooks.json",
        AgentKind.OpenCode => "~/.config/opencode/plugins/tally-hook.js",
        AgentKind.CopilotCLI => "~/.copilot/hooks/tally-hook.json",
        AgentKind.KimiCode => "~/.kimi-code/config.toml",
        AgentKind.Qoder => "~/.qoder/hooks.json",
        AgentKind.Windsurf => "~/.codeium/windsurf/hooks.json",
        _ => "tally-hook.exe emit"
    };

    /// <summary>
    /// Only two kinds return true here.
    /// </summary>
    internal static bool ExpectsStdoutJson(this AgentKind kind) => kind switch
    {
        AgentKind.GeminiCLI or AgentKind.Cursor => true,
        _ => false
    };

    /// <summary>
    /// Accepts several spellings per kind after trimming and lowercasing, and null, empty or
    /// unknown text yields Custom. Every CliIdentifier output maps back to its own kind, e.g. "
    /// Copilot " gives CopilotCLI.
    /// </summary>
    internal static AgentKind FromCliIdentifier(string raw)
    {
        var t = (raw ?? "").Trim().ToLowerInvariant();
        return t switch
        {
            "claude" or "claude-code" or "claudecode" => AgentKind.ClaudeCode,
            "codex" or "codex-cli" => AgentKind.Codex,
            "gemini" or "gemini-cli" => AgentKind.GeminiCLI,
            "cursor" or "cursor-cli" => AgentKind.Cursor,
            "open-code" or "opencode" => AgentKind.OpenCode,
            "copilot-cli" or "copilot" or "github-copilot" => AgentKind.CopilotCLI,
            "kimi-code" or "kimicode" or "kimi" => AgentKind.KimiCode,
            "qoder" => AgentKind.Qoder,
            "windsurf" or "cascade" => AgentKind.Windsurf,
            _ => AgentKind.Custom
        };
    }

    /// <summary>
    /// Attention and failure phases always notify, completion notifies only when the caller enables
    /// it, and every other phase stays silent.
    /// </summary>
    internal static bool ShouldNotify(this AgentHookPhase phase, bool notifyOnCompletion) => phase switch
    {
        AgentHookPhase.NeedsAttention or AgentHookPhase.Failed => true,
        AgentHookPhase.Completed => notifyOnCompletion,
        _ => false
    };

    /// <summary>
    /// Lists nine kinds: every named kind above, but not Custom.
    /// </summary>
    internal static readonly AgentKind[] InstallableCases = new[]
    {
        AgentKind.ClaudeCode, AgentKind.Codex, AgentKind.GeminiCLI, AgentKind.Cursor, AgentKind.OpenCode,
        AgentKind.CopilotCLI, AgentKind.KimiCode, AgentKind.Qoder, AgentKind.Windsurf
    };
}

/// <summary>
/// Missing fields take defaults: Agent is "custom", Event is empty, the optional text fields are
/// null, Pid is 0 and AncestorPids is an empty array.
/// </summary>
internal sealed record AgentHookRawPayload
{
    [JsonPropertyName("agent")] public string Agent { get; init; } = "custom";
    [JsonPropertyName("event")] public string Event { get; init; } = "";
    [JsonPropertyName("rawJSON")] public string? RawJson { get; init; }
    [JsonPropertyName("title")] public string? Title { get; init; }
    [JsonPropertyName("message")] public string? Message { get; init; }
    [JsonPropertyName("phase")] public string? Phase { get; init; }
    [JsonPropertyName("cwd")] public string? Cwd { get; init; }
    [JsonPropertyName("pid")] public int Pid { get; init; }
    [JsonPropertyName("ancestorPIDs")] public int[] AncestorPids { get; init; } = Array.Empty<int>();
    [JsonPropertyName("timestampMs")] public ulong TimestampMs { get; init; }
}
