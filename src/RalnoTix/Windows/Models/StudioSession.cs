/*
 * Verifies signed command envelopes against a per-connection nonce and binds the session to the
 * first key that passes, accepting only strictly increasing serials. StudioFlow then gates a plan.
 * The plan stays unapproved until an unhandled observation from the plan's source window, seen
 * after the flow started, contains the plan text. That match issues a one-time approval that
 * expires 90 seconds later. Consume spends the approval only while the source and target keys
 * still match.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace RalnoTix.Windows.Models;

/// <summary>连接级挑战、P-256 验签和单调序号。</summary>
internal sealed class StudioSession
{
    internal static readonly JsonSerializerOptions Web = new(JsonSerializerDefaults.Web);
    internal long Serial { get; private set; }
    internal string Nonce { get; } = Guid.NewGuid().ToString();
    internal string Identity { get; private set; } = "";
    internal StudioCommand? Verify(string json)
    {
        // The size is measured in UTF-8 bytes and is checked before any parsing.
        if (System.Text.Encoding.UTF8.GetByteCount(json) >= 24_000) return null;
        try
        {
            var env = JsonSerializer.Deserialize<Envelope>(json, Web); if (env is null) return null;
            byte[] point = Convert.FromBase64String(env.Key);
            // The key must be an uncompressed P-256 point: a 0x04 prefix, then 32 bytes of X and
            // 32 bytes of Y.
            if (point.Length != 65 || point[0] != 4) return null;
            // The identity is the lowercase hex SHA-256 of the raw point. Once it is set,
            // envelopes signed with any other key are rejected.
            string id = Convert.ToHexString(SHA256.HashData(point)).ToLowerInvariant();
            if (Identity != "" && Identity != id) return null;
            using var key = ECDsa.Create(new ECParameters { Curve = ECCurve.NamedCurves.nistP256, Q = new() { X = point[1..33], Y = point[33..] } });
            // The signed message joins a fixed prefix, this session's nonce and the exact body
            // text, so a signature made for another connection does not verify here.
            if (!key.VerifyData(System.Text.Encoding.UTF8.GetBytes($"Tally/Studio/1\n{Nonce}\n{env.Body}"), Convert.FromBase64String(env.Signature), HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence)) return null;
            var command = JsonSerializer.Deserialize<StudioCommand>(env.Body, Web);
            // Serials must strictly increase. For example, after 5 has been accepted, a second 5
            // is rejected and 6 passes.
            if (command is null || command.Serial <= Serial || command.Serial == long.MaxValue) return null;
            // Identity and Serial change only after every check has passed.
            Identity = id; Serial = command.Serial; return command;
        }
        catch (Exception error) when (error is JsonException or ArgumentException or FormatException or CryptographicException) { return null; }
    }
    private record Envelope(string Key, string Body, string Signature);
}

internal sealed class StudioFlow
{
    private string sourceKey;
    private string targetKey;
    public StudioFlow(StudioPlan plan, string sourceKey, string targetKey, DateTime started)
    { this.sourceKey = sourceKey; this.targetKey = targetKey; this.started = started; Plan = plan; _deadline = DateTime.MaxValue; }
    internal StudioPlan Plan { get; private set; }
    DateTime started;
    /// <summary>
    /// MaxValue means no approval has been issued yet, MinValue means the approval was consumed,
    /// and any other value is the approval's expiry.
    /// </summary>
    DateTime _deadline = DateTime.MaxValue;

    // 流程有效性：未过期 + 源/目标窗口未切换
    internal bool Valid(string source, string target, DateTime now)
        => source == sourceKey && target == targetKey && now < _deadline;

    // 判断未处理的观察事件是否满足当前流程：满足则签发 Approval，并把 deadline 设为 90 秒后。
    internal void Observe(ObservationEvent item, DateTime now)
    {
        // Only the first matching observation issues an approval. Once the deadline has changed,
        // later observations are ignored, including after consumption.
        if (_deadline != DateTime.MaxValue || item.Handled != false) return;
        // The observation time is converted to UTC before it is compared with started.
        bool afterPreview = item.At.ToUniversalTime() > started;
        if (!afterPreview || item.PinId != Plan.Source ||
            !item.Text.Contains(Plan.Text, StringComparison.OrdinalIgnoreCase)) return;
        Plan = Plan with { Approval = Guid.NewGuid().ToString(),
                           Evidence = item.Text[..Math.Min(360, item.Text.Length)] };
        _deadline = now.AddSeconds(90);
    }

    // 授权消费：同一 approval 只能用一次
    internal bool Consume(string approval, string source, string target, DateTime now)
    {
        // Before any approval exists, Plan.Approval is empty and the empty-approval check fails.
        // After consumption, Valid fails because now is not earlier than MinValue.
        if (string.IsNullOrEmpty(approval) || Plan.Approval != approval || !Valid(source, target, now)) return false;
        // MinValue makes later Consume calls fail and stops Observe from issuing a new approval.
        _deadline = DateTime.MinValue;
        return true;
    }
}
