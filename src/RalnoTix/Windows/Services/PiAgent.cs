/*
 * Sends one question to a Node helper process as a JSON line, then reads JSON lines until a done
 * or error event arrives. Delta text builds up the answer and is reported to progress at most
 * every 100 ms. Tool events are answered by searching the timeline strings. The model settings and
 * helper files are checked first. A reused pooled worker that fails on send, or closes before any
 * output, gets one retry on a fresh worker. After a done or error event without cancellation, the
 * worker is returned to the pool as healthy.
 */
using System.IO;
using System.Text;
using System.Text.Json;

namespace RalnoTix.Windows.Services;

// 智灵问答 —— 通过 Pi 子进程把问题发给所配置的模型，
// 拿回纯文本回答。
internal sealed class PiAgent
{
    private PiModel _model;
    private string _key;

    public PiAgent(PiModel model, string key)
    {
        _model = model;
        _key = key;
    }

    internal sealed record Message(string Role, string Text);

    private static readonly object TimelineTool = new
    {
        name = "search_timeline",
        description = "按关键词查找本轮记录。只返回已有的原话、画面文字和时间。",
        parameters = new
        {
            type = "object",
            properties = new
            {
                query = new { type = "string", minLength = 1, maxLength = 120 }
            },
            required = new[] { "query" },
            additionalProperties = false
        }
    };

    internal async Task<string> ReplyAsync(string system, string prompt, int maxTokens,
        CancellationToken token, string? image = null, Message[]? history = null,
        string[]? timeline = null, Action<string>? progress = null)
    {
        // Ollama needs no key: provider "ollama" with an empty key passes, while any other
        // provider with a blank key throws. The base URL must be absolute http or https.
        if (_model.Name.Length == 0 || !Uri.TryCreate(_model.BaseUrl, UriKind.Absolute, out var endpoint) ||
            endpoint.Scheme is not ("http" or "https") ||
            (_model.Provider != "ollama" && string.IsNullOrWhiteSpace(_key)))
        {
            throw new InvalidOperationException("请先在设置 → AI 模型中配置服务地址、模型和密钥。");
        }

        // 解析子进程:node + CLI 脚本。
        var dir = Path.Combine(AppContext.BaseDirectory, "Pi");
        var node = Path.Combine(dir, "node.exe");
        var script = Path.Combine(dir, "agent.mjs");
        if (!File.Exists(node) || !File.Exists(script))
        {
            throw new InvalidOperationException("未找到 Pi 运行组件，请重新安装 Tally。");
        }

        // The linked source cancels on the caller's token or after 120 seconds, whichever comes
        // first.
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
        timeout.CancelAfter(TimeSpan.FromSeconds(120));
        var cancellation = timeout.Token;
        cancellation.ThrowIfCancellationRequested();
        // 一轮通话的请求键。
        var reqId = Guid.NewGuid().ToString("N");
        var request = new
        {
            reqId,
            type = "request",
            payload = new
            {
                provider = _model.Provider,
                model = _model.Name,
                baseURL = _model.BaseUrl,
                apiKey = _model.Provider == "ollama" ? "" : _key,
                system,
                prompt,
                maxTokens,
                history = history?.Select(m => new { role = m.Role, text = m.Text }),
                images = image is { Length: > 0 } ? new[] { image } : Array.Empty<string>(),
                tools = timeline is { Length: > 0 } ? new[] { TimelineTool } : Array.Empty<object>()
            }
        };

        // 复用工人的最坏情形：已缓存工人因发送/首行异常被丢弃后，
        // 再全新冷启动一次。
        for (var attempt = 0; attempt < 2; attempt++)
        {
            // The first attempt uses the pool. The second always starts a new worker marked not
            // reused, so it cannot trigger another retry.
            var (worker, reused) = attempt == 0
                ? PiWorkerPool.Acquire(dir, node, script)
                : (new PiDaemonWorker(dir, node, script), false);

            var healthy = false;
            var produced = false;
            // On cancellation or timeout the worker is killed, which ends any pending read or
            // write on it.
            using var cancellationRegistration = cancellation.Register(worker.Kill);
            try
            {
                try
                {
                    await worker.WriteLineAsync(request, cancellation).ConfigureAwait(false);
                }
                catch (Exception) when (reused && attempt == 0 && !cancellation.IsCancellationRequested)
                {
                    worker.Kill();
                    continue;
                }

                var answer = new StringBuilder();
                var lastUpdate = 0L;
                while (true)
                {
                    var line = await worker.ReadLineAsync(cancellation).ConfigureAwait(false);
                    if (line is null)
                    {
                        // The stream closed before any non-blank line, so a stale pooled worker is
                        // assumed: the while loop ends and the for loop starts attempt two.
                        if (reused && attempt == 0 && !produced && !cancellation.IsCancellationRequested)
                        {
                            worker.Kill();
                            break;
                        }
                        throw new InvalidOperationException("Pi 连接已中断。");
                    }

                    if (string.IsNullOrWhiteSpace(line)) continue; // 容忍空行
                    // Once a real line has arrived, a later disconnect throws instead of retrying,
                    // so no partial answer is resent.
                    produced = true;

                    using var doc = JsonDocument.Parse(line);
                    var root = doc.RootElement;

                    if (root.TryGetProperty("reqId", out var echoed) &&
                        echoed.GetString() != reqId)
                        throw new InvalidDataException("Pi 会话响应失配。");

                    switch (root.GetProperty("type").GetString())
                    {
                        case "done":
                            healthy = true;
                            return answer.ToString().Trim();
                        case "error":
                            // An error event still completes the exchange, so the worker stays
                            // reusable even though the call throws.
                            healthy = true;
                            throw new InvalidOperationException(root.GetProperty("text").GetString());
                        case "delta":
                            answer.Append(root.GetProperty("text").GetString());
                            // lastUpdate starts at 0, so the first delta is reported. For example,
                            // with the last report at tick 950, a delta at tick 1000 is only
                            // appended. Text after the last report is still in the returned
                            // string.
                            if (progress is not null &&
                                Environment.TickCount64 - lastUpdate >= 100)
                            {
                                progress(answer.ToString());
                                lastUpdate = Environment.TickCount64;
                            }
                            break;
                        case "tool":
                            if (timeline is null ||
                                root.GetProperty("name").GetString() != "search_timeline")
                                throw new InvalidDataException("Pi 返回了不支持的事件。");
                            // The trimmed query must be 1 to 120 characters, matching the tool
                            // schema sent in the request.
                            var query = root.GetProperty("args").GetProperty("query").GetString()?.Trim();
                            if (query is not { Length: > 0 and <= 120 })
                                throw new InvalidDataException("无效的时间线查询");
                            // A case-insensitive substring match keeps the last 10 hits in
                            // timeline order, joined by newlines. When nothing matches, the reply
                            // uses a fallback sentence.
                            var matches = string.Join("\n", timeline
                                .Where(t => t.Contains(query, StringComparison.OrdinalIgnoreCase))
                                .TakeLast(10));
                            // The reply carries the tool event's id so the helper can pair it with
                            // its call. Reading then continues on the same stream.
                            await worker.WriteLineAsync(new
                            {
                                reqId,
                                type = "response",
                                payload = new
                                {
                                    id = root.GetProperty("id").GetString(),
                                    text = matches.Length == 0 ? "本轮没有匹配记录。" : matches,
                                    error = false
                                }
                            }, cancellation).ConfigureAwait(false);
                            break;
                        default:
                            throw new InvalidDataException("Pi 返回了不支持的事件。");
                    }
                }
            }
            finally
            {
                // Release gets healthy only after done or error without cancellation. Every other
                // exit makes the pool kill the worker.
                PiWorkerPool.Release(worker, healthy && !cancellation.IsCancellationRequested);
            }
        }

        // Reached only if the loop finishes without returning or throwing. The second attempt
        // never retries.
        throw new InvalidOperationException("Pi 连接已中断。");
    }
}
