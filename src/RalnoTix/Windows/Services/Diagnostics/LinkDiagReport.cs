/*
 * Defines the JSON shape of a link diagnostic report, binding each snake_case key to a property
 * through System.Text.Json attributes. A key missing from the JSON leaves the property at its
 * initializer. That means false or zero for most fields and empty text for most strings, with the
 * exceptions noted below.
 */
namespace RalnoTix.Windows.Services.Diagnostics;

using System.Text.Json.Serialization;

/// <summary>
/// 多维物理时延与拓扑断层探测报告 (Tally 诊断终端结构化审计报告)
/// </summary>
public sealed class LinkDiagReport
{
    [JsonPropertyName("ok")]
    public bool Ok { get; set; }

    [JsonPropertyName("is_live_session")]
    public bool IsLiveSession { get; set; }

    [JsonPropertyName("is_ipv6")]
    public bool IsIpv6 { get; set; }

    [JsonPropertyName("local_has_ipv6")]
    public bool LocalHasIpv6 { get; set; }

    [JsonPropertyName("local_tun_detected")]
    public bool LocalTunDetected { get; set; }

    [JsonPropertyName("local_proxy_detected")]
    public bool LocalProxyDetected { get; set; }

    [JsonPropertyName("remote_has_ipv6")]
    public bool RemoteHasIpv6 { get; set; }

    [JsonPropertyName("remote_has_public_ipv4")]
    public bool RemoteHasPublicIpv4 { get; set; }

    [JsonPropertyName("same_lan_subnet_missed")]
    public bool SameLanSubnetMissed { get; set; }

    /// <summary>
    /// The count and timing fields are unsigned, so System.Text.Json throws a JsonException when it
    /// reads a negative number for any of them.
    /// </summary>
    [JsonPropertyName("candidate_paths_count")]
    public uint CandidatePathsCount { get; set; }

    [JsonPropertyName("rtt_min_ms")]
    public uint RttMinMs { get; set; }

    [JsonPropertyName("rtt_avg_ms")]
    public uint RttAvgMs { get; set; }

    [JsonPropertyName("rtt_max_ms")]
    public uint RttMaxMs { get; set; }

    [JsonPropertyName("jitter_ms")]
    public uint JitterMs { get; set; }

    /// <summary>
    /// Loss and downlink are doubles so they can hold fractional values such as 0.5 percent or 12.3
    /// Mbps, unlike the whole-millisecond timings.
    /// </summary>
    [JsonPropertyName("loss_percent")]
    public double LossPercent { get; set; }

    [JsonPropertyName("handshake_ms")]
    public uint HandshakeMs { get; set; }

    [JsonPropertyName("downlink_mbps")]
    public double DownlinkMbps { get; set; }

    [JsonPropertyName("host_active_streams")]
    public uint HostActiveStreams { get; set; }

    /// <summary>
    /// This and the other text fields start as empty strings, so a report without the key reads as
    /// "" rather than null.
    /// </summary>
    [JsonPropertyName("error")]
    public string Error { get; set; } = string.Empty;

    [JsonPropertyName("host_name")]
    public string HostName { get; set; } = string.Empty;

    [JsonPropertyName("host_os")]
    public string HostOs { get; set; } = string.Empty;

    [JsonPropertyName("link_mode")]
    public string LinkMode { get; set; } = string.Empty;

    [JsonPropertyName("transport_protocol")]
    public string TransportProtocol { get; set; } = string.Empty;

    [JsonPropertyName("remote_addr")]
    public string RemoteAddr { get; set; } = string.Empty;

    [JsonPropertyName("local_tun_interface")]
    public string LocalTunInterface { get; set; } = string.Empty;

    [JsonPropertyName("local_proxy_detail")]
    public string LocalProxyDetail { get; set; } = string.Empty;

    /// <summary>
    /// Both NAT types default to "unknown", so a missing key reads as a named state rather than an
    /// empty one.
    /// </summary>
    [JsonPropertyName("local_nat_type")]
    public string LocalNatType { get; set; } = "unknown";

    [JsonPropertyName("remote_nat_type")]
    public string RemoteNatType { get; set; } = "unknown";

    /// <summary>
    /// Probe support, dynamic resolution and both host permission flags default to true, so a
    /// report that omits them counts as capable and permitted.
    /// </summary>
    [JsonPropertyName("probe_supported")]
    public bool ProbeSupported { get; set; } = true;

    /// <summary>
    /// Without a host_target_fps key the target frame rate reads as 45.
    /// </summary>
    [JsonPropertyName("host_target_fps")]
    public uint HostTargetFps { get; set; } = 45;

    [JsonPropertyName("host_dynamic_res")]
    public bool HostDynamicRes { get; set; } = true;

    [JsonPropertyName("host_screen_perm_ok")]
    public bool HostScreenPermOk { get; set; } = true;

    [JsonPropertyName("host_input_perm_ok")]
    public bool HostInputPermOk { get; set; } = true;
}

public enum DiagHealthLevel { Good, Warning, Critical }
