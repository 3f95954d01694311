/*
 * Turns one raw hook report from any supported agent CLI into a single normalized event, or into
 * nothing for a stop report that the agent marks as still continuing. The optional JSON body is
 * parsed once, and each field is then taken from the first non-empty source in a fixed priority:
 * explicit payload properties first, then flat JSON keys, then nested JSON paths, then a
 * synthesized fallback. The phase comes from the payload's own phase word when it is recognized,
 * and otherwise is inferred from the event name. Command, detail and headline text all pass
 * through the same whitespace collapsing, secret masking and length cap.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
using RalnoTix.Windows.Models;

namespace RalnoTix.Windows.Services;

/// <summary>将各 CLI 的 hook 载荷折叠成 <see cref="AgentHookEvent"/>。</summary>
internal static class AgentHookNormalizer
{
    internal static AgentHookEvent? Normalize(AgentHookRawPayload raw)
    {
        var agent = AgentKindExtensions.FromCliIdentifier(raw.Agent);
        using var doc = TryParseJson(raw.RawJson);
        // Only a JSON object becomes the root. An array, a scalar or invalid text leaves it null,
        // so every field lookup below returns empty and the payload properties alone decide the
        // result.
        var root = doc?.RootElement.ValueKind == JsonValueKind.Object ? doc.RootElement : (JsonElement?)null;

        // The priority is the explicit event, then the JSON event keys, then the raw phase word as
        // a last resort.
        var eventName = FirstNonEmpty(
            raw.Event,
            StringField(root, "hook_event_name", "hookEventName", "event", "type"),
            raw.Phase ?? "");
        var eventKey = eventName.Trim().ToLowerInvariant();

        // Claude Stop 在「仍会续跑」时带 stop_hook_active=true，只折叠这类假完成信号。
        if (agent == AgentKind.ClaudeCode && eventKey == "stop")
        {
            // Only a real JSON true suppresses the event. A missing key or a string "true" lets
            // the stop through as a completion.
            var stopHookActive = BoolField(root, "stop_hook_active", "stopHookActive");
            if (stopHookActive == true)
                return null;
        }

        // A recognized explicit phase overrides inference. For example, Phase "done" with event
        // "notification" yields Completed.
        var phase = ParseExplicitPhase(raw.Phase) ?? InferPhase(eventKey, root);
        var cwd = FirstNonEmpty(
            raw.Cwd ?? "",
            StringField(root, "cwd", "workspace_root", "workspace", "project_dir", "workingDirectory"),
            NestedString(root, "session", "cwd"),
            NestedString(root, "properties", "cwd"));
        var projectName = ResolveProjectName(cwd, raw.Title, agent.DisplayName());
        // When no session key exists, the id is synthesized as cli-id:pid:cwd, or
        // cli-id:pid:project when cwd is empty, so that reports from the same process and folder
        // still group together.
        var sessionId = FirstNonEmpty(
            StringField(root, "session_id", "sessionId", "conversation_id", "conversationId", "thread_id", "threadId"),
            NestedString(root, "properties", "sessionID"),
            $"{agent.CliIdentifier()}:{raw.Pid}:{(string.IsNullOrEmpty(cwd) ? projectName : cwd)}");

        // FirstNonEmpty yields an empty string when nothing matches, and Sanitize turns that into
        // null. This is why the command is later tested with IsNullOrEmpty and why Raw can be
        // null.
        var command = Sanitize(FirstNonEmpty(
            NestedString(root, "tool_input", "command"),
            NestedString(root, "toolInput", "command"),
            NestedString(root, "properties", "command"),
            StringField(root, "command")), 140);
        var rawDetail = FirstNonEmpty(
            raw.Message ?? "",
            StringField(root, "message", "last_assistant_message", "last-assistant-message",
                "prompt_response", "reason", "error", "summary"),
            NestedString(root, "properties", "error"),
            NestedString(root, "properties", "message"));
        var rawTitle = FirstNonEmpty(
            raw.Title ?? "",
            StringField(root, "title", "tool_name", "toolName"));
        var headline = BuildHeadline(agent, phase, projectName, rawTitle, command);
        // The detail is capped at 240 characters after masking. With no message, it falls back to
        // the already-sanitized command under a label prefix.
        var detail = Sanitize(rawDetail, 240) ?? "";
        if (detail.Length == 0 && !string.IsNullOrEmpty(command))
            detail = $"命令：{command}";

        return new AgentHookEvent(
            Id: Guid.NewGuid(),
            Agent: agent,
            Phase: phase,
            RawEvent: string.IsNullOrEmpty(eventName) ? phase.ToString().ToLowerInvariant() : eventName,
            SessionId: sessionId,
            Cwd: cwd,
            ProjectName: projectName,
            Headline: headline,
            Detail: detail,
            Command: string.IsNullOrEmpty(command) ? null : command,
            Pid: raw.Pid,
            AncestorPids: raw.AncestorPids ?? Array.Empty<int>(),
            TimestampMs: raw.TimestampMs);
    }

    /// <summary>
    /// Exact event names are matched first, and the substring checks run only for unlisted names.
    /// Those checks run in a fixed order, so "permission_error" becomes NeedsAttention,
    /// "tool_failed_after" becomes Failed, and anything unmatched defaults to Working.
    /// </summary>
    private static AgentHookPhase InferPhase(string ev, JsonElement? root)
    {
        // A missing type yields an empty string, which sends a plain notification to
        // NeedsAttention.
        var notificationType = StringField(root, "notification_type", "notificationType").ToLowerInvariant();
        switch (ev)
        {
            case "permissionrequest" or "permission_prompt" or "permission_request" or "permission.asked"
                or "permission.ask" or "toolpermission" or "awaiting_confirmation" or "needs_attention":
                return AgentHookPhase.NeedsAttention;
            case "notification":
                return notificationType.Contains("error") || notificationType.Contains("fail")
                    ? AgentHookPhase.Failed : AgentHookPhase.NeedsAttention;
            case "session.idle" or "stop" or "agent-turn-complete" or "afteragent" or "sessionend"
                or "after_agent" or "session_end" or "agentstop" or "completed" or "post_response":
                return AgentHookPhase.Completed;
            case "session.error" or "error" or "failed" or "failure":
                return AgentHookPhase.Failed;
            // The nested properties.status.type is preferred over a flat status. Any value other
            // than idle, error or failed counts as still working.
            case "session.status":
                var status = FirstNonEmpty(
                    NestedString(root, "properties", "status", "type"),
                    StringField(root, "status")).ToLowerInvariant();
                if (status == "idle") return AgentHookPhase.Completed;
                if (status == "error" || status == "failed") return AgentHookPhase.Failed;
                return AgentHookPhase.Working;
            case "beforemcpexecution" or "userpromptsubmit" or "pre_run_command" or "pre_tool_use"
                or "sessionstart" or "pretooluse" or "beforetool" or "pre_prompt" or "beforeagent"
                or "posttooluse" or "session_start" or "post_tool_use" or "working" or "beforeshellexecution"
                or "before_submit_prompt":
                return AgentHookPhase.Working;
            case "idle":
                return AgentHookPhase.Idle;
        }

        if (ev.Contains("permission") || ev.Contains("approval") || ev.Contains("confirm"))
            return AgentHookPhase.NeedsAttention;
        if (ev.Contains("error") || ev.Contains("fail")) return AgentHookPhase.Failed;
        if (ev.Contains("stop") || ev.Contains("complete") || ev.Contains("idle") || ev.Contains("after"))
            return AgentHookPhase.Completed;
        return AgentHookPhase.Working;
    }

    /// <summary>
    /// A null phase is treated as empty. Unknown words return null, so the caller falls through to
    /// inference instead of guessing.
    /// </summary>
    private static AgentHookPhase? ParseExplicitPhase(string raw) =>
        (raw ?? "").Trim().ToLowerInvariant() switch
        {
            "working" or "running" or "busy" => AgentHookPhase.Working,
            "waiting" or "confirm" or "needs_attention" or "needsattention"
                or "approval" or "permission" => AgentHookPhase.NeedsAttention,
            "done" or "stop" or "complete" or "finished" or "completed" => AgentHookPhase.Completed,
            "fail" or "failed" or "error" => AgentHookPhase.Failed,
            "idle" => AgentHookPhase.Idle,
            _ => null
        };

    private static string BuildHeadline(
        AgentKind agent, AgentHookPhase phase, string projectName, string rawTitle, string command)
    {
        // The project name is used when present, and the agent display name stands in otherwise.
        var name = string.IsNullOrWhiteSpace(projectName) ? agent.DisplayName() : projectName;
        var headline = phase switch
        {
            AgentHookPhase.NeedsAttention =>
                !string.IsNullOrEmpty(command) ? $"{name} 等待确认：{command}" :
                !string.IsNullOrEmpty(rawTitle) ? $"{name} {rawTitle}" : $"{name} 正在等待你确认",
            AgentHookPhase.Completed =>
                string.IsNullOrEmpty(rawTitle) ? $"{name} 已完成本轮任务" : $"{name} · {rawTitle}",
            AgentHookPhase.Failed =>
                string.IsNullOrEmpty(rawTitle) ? $"{name} 执行出错" : $"{name} · {rawTitle}",
            AgentHookPhase.Working =>
                string.IsNullOrEmpty(rawTitle) ? $"{name} 正在执行中" : $"{name} · {rawTitle}",
            _ => $"{name} 当前空闲"
        };
        // Sanitize returns null only when the text collapses to nothing, and in that case the bare
        // name is returned.
        return Sanitize(headline, 80) ?? name;
    }

    private static string ResolveProjectName(string cwd, string title, string fallback)
    {
        if (!string.IsNullOrWhiteSpace(cwd))
        {
            // Trailing separators are stripped first, so "C:\work\repo\" yields the leaf "repo"
            // rather than an empty file name.
            var trimmed = cwd.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            var leaf = Path.GetFileName(trimmed);
            if (!string.IsNullOrWhiteSpace(leaf)) return leaf[..Math.Min(40, leaf.Length)];
        }
        var snippet = (title ?? "").Trim();
        if (snippet.Length <= 0) return fallback;
        // Both the folder leaf and the title fallback are capped at 40 characters.
        return snippet[..Math.Min(40, snippet.Length)];
    }

    private static readonly Regex TokenPattern = new(
        @"\b(sk-[A-Za-z0-9_\-]{12,}|ghp_[A-Za-z0-9]{16,}|xox[baprs]-[A-Za-z0-9\-]{10,})",
        RegexOptions.Compiled);
    private static readonly Regex BearerPattern = new(
        @"(?i)\b(Bearer\s+)[A-Za-z0-9._\-]{12,}", RegexOptions.Compiled);
    private static readonly Regex SecretAssignPattern = new(
        @"(?i)\b(password|passwd|api_key|apikey|token|secret)\s*([:=])\s*\S+", RegexOptions.Compiled);

    private static string? Sanitize(string input, int maxLength)
    {
        // Whitespace, including newlines, is collapsed before matching, so a multi-line message
        // becomes one line and an all-whitespace input returns null.
        var collapsed = Regex.Replace((input ?? "").Trim(), @"\s+", " ");
        if (collapsed.Length == 0) return null;

        var result = TokenPattern.Replace(collapsed, "[REDACTED]");
        // The Bearer keyword and its spacing are kept, and only the value after it is masked.
        result = BearerPattern.Replace(result, "$1[REDACTED]");
        // The key and separator are kept but the spaces around them are dropped. For example,
        // "token = abc123" becomes "token=[REDACTED]".
        result = SecretAssignPattern.Replace(result, "$1$2[REDACTED]");
        // Truncation runs after masking, so a cut can never leave part of a secret unmasked.
        return result[..Math.Min(maxLength, result.Length)];
    }

    private static JsonDocument? TryParseJson(string raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return null;
        // Malformed JSON is treated like an absent body. The returned document is disposed by the
        // caller's using declaration.
        try { return JsonDocument.Parse(raw); }
        catch (JsonException) { return null; }
    }

    private static string FirstNonEmpty(params string[] values)
    {
        foreach (var v in values)
        {
            // The trimmed value is returned, not the original one.
            var t = (v ?? "").Trim();
            if (t.Length > 0) return t;
        }
        return "";
    }

    private static string StringField(JsonElement? root, params string[] keys)
    {
        if (root is not { } el) return "";
        foreach (var key in keys)
        {
            // Keys whose values are not strings, such as a numeric session_id, are skipped in
            // favour of the next key.
            if (el.TryGetProperty(key, out var prop) && prop.ValueKind == JsonValueKind.String)
            {
                var t = (prop.GetString() ?? "").Trim();
                if (t.Length > 0) return t;
            }
        }
        return "";
    }

    private static bool? BoolField(JsonElement? root, params string[] keys)
    {
        if (root is not { } el) return null;
        foreach (var key in keys)
        {
            // Only real JSON booleans count, so the string "true" is ignored.
            if (el.TryGetProperty(key, out var prop) &&
                prop.ValueKind is JsonValueKind.True or JsonValueKind.False)
                return prop.GetBoolean();
        }
        return null;
    }

    private static string NestedString(JsonElement? root, params string[] path)
    {
        if (root is not { } el) return "";
        foreach (var key in path)
        {
            // The element is replaced step by step along the path. Any missing key, or any
            // non-object partway along, yields an empty string.
            if (el.ValueKind != JsonValueKind.Object || !el.TryGetProperty(key, out el))
                return "";
        }
        return el.ValueKind == JsonValueKind.String ? (el.GetString() ?? "").Trim() : "";
    }
}
