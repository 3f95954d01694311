/*
 * Turns one LinkDiagReport into an EvaluatedLinkDiagnosis and derives text outputs from it.
 * Evaluate returns a single Critical verdict when the report is not Ok. Otherwise it grades four
 * categories (path, latency, clarity, device) against fixed thresholds, rolls them into an overall
 * level and picks one hero headline by its own priority. DiagnoseHolePunchFailure supplies the
 * explanation for both the failed case and the relay path, and NatLabel and Ipv6Note supply shared
 * wording. BuildRouterAiPrompt, BuildProxyAiPrompt and BuildCopyableReport read an already
 * evaluated diagnosis, so Evaluate has to run before them; all visible text comes from
 * L10nService.Instance by key.
 */
using System;
using System.Collections.Generic;

namespace RalnoTix.Windows.Services.Diagnostics
{
    public static class LinkDiagnosticsService
    {
        /// <summary>
        /// Maps a NAT code to a label, matching case-insensitively and treating null as empty, so
        /// "CONE" gives the cone label while null or any unrecognized code gives the unknown label.
        /// </summary>
        public static string NatLabel(string natCode)
        {
            return (natCode ?? string.Empty).ToLowerInvariant() switch
            {
                "cone" => L10nService.Instance.Get("diag.nat_cone", "Cone NAT (P2P Friendly)"),
                "symmetric" => L10nService.Instance.Get("diag.nat_symmetric", "Symmetric NAT4 (Strict)"),
                "udp_blocked" => L10nService.Instance.Get("diag.nat_udp_blocked", "UDP Restricted/Blocked"),
                _ => L10nService.Instance.Get("diag.nat_unknown", "Unknown")
            };
        }

        /// <summary>
        /// Picks one of four notes from whether each side has IPv6: both missing, only local
        /// missing, only remote missing, or both present. DiagnoseHolePunchFailure uses the note as
        /// a suffix or as a format argument in its tips.
        /// </summary>
        public static string Ipv6Note(bool localV6, bool remoteV6)
        {
            if (!localV6 && !remoteV6) return L10nService.Instance.Get("diag.v6_note_both_missing");
            if (!localV6 && remoteV6) return L10nService.Instance.Get("diag.v6_note_local_missing");
            if (localV6 && !remoteV6) return L10nService.Instance.Get("diag.v6_note_remote_missing");
            return L10nService.Instance.Get("diag.v6_yes");
        }

        /// <summary>
        /// Builds the diagnosis for one report. A failed report returns early with no check items.
        /// Otherwise exactly four items are built in the order path, latency, clarity, device, and
        /// that order is what the overall-level loop and the copyable report walk.
        /// </summary>
        public static EvaluatedLinkDiagnosis Evaluate(LinkDiagReport report)
        {
            var l10n = L10nService.Instance;

            string localIpv6Label = report.LocalHasIpv6 ? l10n.Get("diag.v6_yes") : l10n.Get("diag.v6_no");
            string remoteIpv6Label = report.RemoteHasIpv6 ? l10n.Get("diag.v6_yes") : l10n.Get("diag.v6_no");
            // Each badge combines that side's IPv6 yes/no label with its NAT label. They are
            // computed before the Ok check, so both the failed and the successful result carry
            // them.
            string localEnv = l10n.Format("diag.env_local_badge", localIpv6Label, NatLabel(report.LocalNatType));
            string remoteEnv = l10n.Format("diag.env_remote_badge", remoteIpv6Label, NatLabel(report.RemoteNatType));

            // When both a TUN interface and a proxy are detected, the two are joined with a dot
            // separator; otherwise whichever one was detected is used, or empty. An empty value
            // later makes BuildProxyAiPrompt use generic text.
            string proxyCtx = report.LocalTunDetected && report.LocalProxyDetected
                ? $"{report.LocalTunInterface} · {report.LocalProxyDetail}"
                : report.LocalTunDetected ? report.LocalTunInterface
                : report.LocalProxyDetected ? report.LocalProxyDetail
                : string.Empty;

            // A failed report short-circuits: the result is always Critical, always shows the
            // proxy config card and has an empty Items array, whatever the latency or permission
            // fields say.
            if (!report.Ok)
            {
                // Hint priority: a detected TUN interface wins over a system proxy, which wins
                // over the general hint.
                string tunHint = report.LocalTunDetected
                    ? l10n.Format("diag.fail_hint_tun", report.LocalTunInterface)
                    : report.LocalProxyDetected
                        ? l10n.Format("diag.proxy_relay_detour_note", report.LocalProxyDetail)
                        : l10n.Get("diag.fail_hint_general");

                // Only the Explanation of the hole-punch diagnosis is used here; its Tips and
                // Level are dropped in the failed case.
                var fail = DiagnoseHolePunchFailure(report);
                // When error text is present it prefixes the hint, e.g. error "timeout" gives
                // "timeout — " followed by the hint.
                string punchSummary = string.IsNullOrWhiteSpace(report.Error)
                    ? tunHint
                    : $"{report.Error} — {tunHint}";

                return new EvaluatedLinkDiagnosis(
                    OverallLevel: DiagHealthLevel.Critical,
                    HeroTitle: l10n.Get("diag.fail_hero_title"),
                    HeroSummary: punchSummary,
                    PunchFailureSummary: fail.Explanation,
                    LocalEnvBadge: localEnv,
                    RemoteEnvBadge: remoteEnv,
                    ActiveProxyBadge: proxyCtx,
                    ShowProxyConfigCard: true,
                    Items: Array.Empty<DiagCheckItem>()
                );
            }

            // LinkMode is compared case-insensitively with "wan_relay" and "lan". Any other value,
            // including null, takes the direct peer-to-peer branch.
            bool isRelay = string.Equals(report.LinkMode, "wan_relay", StringComparison.OrdinalIgnoreCase);
            bool isLan = string.Equals(report.LinkMode, "lan", StringComparison.OrdinalIgnoreCase);

            // punchDetail stays empty unless the link is relayed, which lets BuildRouterAiPrompt
            // fall back to the hero summary for LAN and direct paths.
            string punchDetail = string.Empty;
            DiagCheckItem pathItem;
            if (isLan)
            {
                pathItem = new DiagCheckItem(
                    CategoryKey: "path",
                    CategoryTitle: l10n.Get("diag.cat_path"),
                    Level: DiagHealthLevel.Good,
                    Headline: l10n.Get("diag.path_lan_title"),
                    PlainExplanation: l10n.Get("diag.path_lan_desc")
                );
            }
            else if (!isRelay)
            {
                // The direct-path headline depends on whether the connection ran over IPv6. A
                // detected TUN interface appends a note to the explanation but leaves the level
                // Good.
                string pTitle = report.IsIpv6 ? l10n.Get("diag.path_p2p_v6_title") : l10n.Get("diag.path_p2p_v4_title");
                string pDetail = l10n.Get("diag.path_p2p_desc");
                if (report.LocalTunDetected)
                {
                    pDetail += " " + l10n.Format("diag.path_tun_note", report.LocalTunInterface);
                }
                pathItem = new DiagCheckItem(
                    CategoryKey: "path",
                    CategoryTitle: l10n.Get("diag.cat_path"),
                    Level: DiagHealthLevel.Good,
                    Headline: pTitle,
                    PlainExplanation: pDetail
                );
            }
            else
            {
                // On a relay the path item takes its level from the hole-punch diagnosis: Critical
                // when the same-subnet miss flag is set, otherwise Warning. Its explanation and
                // tips become the headline and the body.
                var fail = DiagnoseHolePunchFailure(report);
                punchDetail = fail.Explanation + " — " + fail.Tips;
                pathItem = new DiagCheckItem(
                    CategoryKey: "path",
                    CategoryTitle: l10n.Get("diag.cat_path"),
                    Level: fail.Level,
                    Headline: fail.Explanation,
                    PlainExplanation: fail.Tips
                );
            }

            // Spread is max minus min RTT, clamped to zero when max does not exceed min, so the
            // unsigned subtraction cannot wrap around.
            uint spread = report.RttMaxMs > report.RttMinMs ? report.RttMaxMs - report.RttMinMs : 0u;
            // Any one of these marks high jitter: loss of 2% or more, jitter of 42 ms or more, or
            // an RTT spread of 95 ms or more. E.g. min 20 and max 120 gives a spread of 100 and
            // flags it even with zero loss and jitter.
            bool highJitter = report.LossPercent >= 2.0
                || report.JitterMs >= 42
                || spread >= 95;
            bool highRtt = report.RttAvgMs >= 125;
            // Low bandwidth counts only when the probe is supported and a positive downlink was
            // measured. A reading of 0 is treated as no measurement rather than as slow.
            bool lowBw = report.ProbeSupported && report.DownlinkMbps > 0.0 && report.DownlinkMbps < 2.4;
            DiagCheckItem lagItem;
            // Latency conditions are checked in priority order and only one surfaces: jitter
            // (Critical) before high RTT (Warning) before low bandwidth (Warning). E.g. an average
            // of 150 ms with 1.5 Mbps shows only the RTT item.
            if (highJitter)
            {
                lagItem = new DiagCheckItem(
                    CategoryKey: "latency",
                    CategoryTitle: l10n.Get("diag.cat_lag"),
                    Level: DiagHealthLevel.Critical,
                    Headline: l10n.Format("diag.lag_jitter_title", report.RttAvgMs, report.RttMaxMs),
                    PlainExplanation: l10n.Format("diag.lag_jitter_desc", report.JitterMs, $"{report.LossPercent:F1}")
                );
            }
            else if (highRtt)
            {
                lagItem = new DiagCheckItem(
                    CategoryKey: "latency",
                    CategoryTitle: l10n.Get("diag.cat_lag"),
                    Level: DiagHealthLevel.Warning,
                    Headline: l10n.Format("diag.lag_high_rtt_title", report.RttAvgMs),
                    PlainExplanation: l10n.Get("diag.lag_high_rtt_desc")
                );
            }
            else if (lowBw)
            {
                lagItem = new DiagCheckItem(
                    CategoryKey: "latency",
                    CategoryTitle: l10n.Get("diag.cat_lag"),
                    Level: DiagHealthLevel.Warning,
                    Headline: l10n.Format("diag.lag_low_bw_title", $"{report.DownlinkMbps:F1}"),
                    PlainExplanation: l10n.Get("diag.lag_low_bw_desc")
                );
            }
            else
            {
                // Without a positive downlink reading, the headline uses generic
                // sufficient-bandwidth text instead of a figure.
                string bwText = report.DownlinkMbps > 0.0 ? $"{report.DownlinkMbps:F1} Mbps" : l10n.Get("diag.bw_sufficient");
                lagItem = new DiagCheckItem(
                    CategoryKey: "latency",
                    CategoryTitle: l10n.Get("diag.cat_lag"),
                    Level: DiagHealthLevel.Good,
                    Headline: l10n.Format("diag.lag_good_title", report.RttAvgMs, bwText),
                    PlainExplanation: l10n.Format("diag.lag_good_desc", report.JitterMs)
                );
            }

            double mbps = report.DownlinkMbps;
            DiagCheckItem clarityItem;
            // LAN always predicts the top clarity tier. Otherwise the top tier needs a supported
            // probe, at least 8 Mbps and a non-relay path.
            if ((report.ProbeSupported && mbps >= 8.0 && !isRelay) || isLan)
            {
                clarityItem = new DiagCheckItem(
                    CategoryKey: "clarity",
                    CategoryTitle: l10n.Get("diag.cat_clarity"),
                    Level: DiagHealthLevel.Good,
                    Headline: l10n.Get("diag.clarity_pred_uhd_title"),
                    PlainExplanation: l10n.Get("diag.clarity_pred_uhd_desc")
                );
            }
            else if (!report.ProbeSupported || mbps >= 3.0)
            {
                // This middle tier also catches hosts without probe support, since no bandwidth
                // figure can rule it out, and relayed links at 8 Mbps or more. It is a Warning
                // only for a relay whose host reports dynamic resolution.
                clarityItem = new DiagCheckItem(
                    CategoryKey: "clarity",
                    CategoryTitle: l10n.Get("diag.cat_clarity"),
                    Level: (isRelay && report.HostDynamicRes) ? DiagHealthLevel.Warning : DiagHealthLevel.Good,
                    Headline: isRelay ? l10n.Get("diag.clarity_pred_relay_ok_title") : l10n.Get("diag.clarity_pred_hd_title"),
                    PlainExplanation: isRelay ? l10n.Get("diag.clarity_pred_relay_ok_desc") : l10n.Get("diag.clarity_pred_hd_desc")
                );
            }
            else
            {
                // Reached only with a supported probe below 3 Mbps on a non-LAN path, e.g. 2.0
                // Mbps gives a Warning with "2.0" in the headline.
                clarityItem = new DiagCheckItem(
                    CategoryKey: "clarity",
                    CategoryTitle: l10n.Get("diag.cat_clarity"),
                    Level: DiagHealthLevel.Warning,
                    Headline: l10n.Format("diag.clarity_pred_low_title", $"{mbps:F1}"),
                    PlainExplanation: l10n.Get("diag.clarity_pred_low_desc")
                );
            }

            // Missing screen or input permission is judged only when the probe is supported, so
            // hosts without probe support never show a permission problem.
            bool missingPerm = report.ProbeSupported && (!report.HostScreenPermOk || !report.HostInputPermOk);
            DiagCheckItem deviceItem;
            if (missingPerm)
            {
                deviceItem = new DiagCheckItem(
                    CategoryKey: "device",
                    CategoryTitle: l10n.Get("diag.cat_device"),
                    Level: DiagHealthLevel.Critical,
                    Headline: l10n.Get("diag.dev_perm_missing_title"),
                    PlainExplanation: l10n.Get("diag.dev_perm_missing_desc")
                );
            }
            else if (!report.ProbeSupported)
            {
                deviceItem = new DiagCheckItem(
                    CategoryKey: "device",
                    CategoryTitle: l10n.Get("diag.cat_device"),
                    Level: DiagHealthLevel.Good,
                    Headline: l10n.Get("diag.dev_legacy_host_title"),
                    PlainExplanation: l10n.Get("diag.dev_legacy_host_desc")
                );
            }
            else
            {
                // A host target FPS of 0 shows 45 in the headline instead.
                uint dispFps = report.HostTargetFps > 0 ? report.HostTargetFps : 45u;
                deviceItem = new DiagCheckItem(
                    CategoryKey: "device",
                    CategoryTitle: l10n.Get("diag.cat_device"),
                    Level: DiagHealthLevel.Good,
                    Headline: l10n.Format("diag.dev_good_title", dispFps),
                    PlainExplanation: l10n.Get("diag.dev_good_desc")
                );
            }

            var items = new[] { pathItem, lagItem, clarityItem, deviceItem };

            // The overall level is the worst item level: the first Critical ends the scan, and
            // otherwise any Warning raises Good to Warning.
            DiagHealthLevel overall = DiagHealthLevel.Good;
            foreach (var it in items)
            {
                if (it.Level == DiagHealthLevel.Critical)
                {
                    overall = DiagHealthLevel.Critical;
                    break;
                }
                if (it.Level == DiagHealthLevel.Warning)
                    overall = DiagHealthLevel.Warning;
            }

            // The hero text follows its own priority, separate from the overall level:
            // permissions, then a missed same-LAN subnet, jitter, low bandwidth or relay, high
            // RTT, and finally the excellent message. So a relay with high RTT headlines the
            // relay, not the RTT.
            string heroTitle;
            string heroBody;
            if (missingPerm)
            {
                heroTitle = l10n.Get("diag.hero_perm_title");
                heroBody = l10n.Get("diag.dev_perm_missing_desc");
            }
            else if (report.SameLanSubnetMissed)
            {
                heroTitle = l10n.Get("diag.hero_missed_lan_title");
                heroBody = l10n.Get("diag.path_missed_lan_desc");
            }
            else if (highJitter)
            {
                heroTitle = l10n.Get("diag.hero_jitter_title");
                heroBody = lagItem.PlainExplanation;
            }
            else if (lowBw || isRelay)
            {
                // For both low bandwidth and relay, the body reuses the path item's explanation.
                heroTitle = l10n.Get("diag.hero_relay_title");
                heroBody = pathItem.PlainExplanation;
            }
            else if (highRtt)
            {
                heroTitle = l10n.Get("diag.hero_high_rtt_title");
                heroBody = lagItem.PlainExplanation;
            }
            else
            {
                heroTitle = l10n.Get("diag.hero_excellent_title");
                heroBody = l10n.Get("diag.hero_excellent_desc");
            }

            // The proxy card is shown for relayed links, or whenever a local TUN interface or
            // proxy was detected.
            bool showProxy = isRelay || report.LocalTunDetected || report.LocalProxyDetected;
            return new EvaluatedLinkDiagnosis(
                OverallLevel: overall,
                HeroTitle: heroTitle,
                HeroSummary: heroBody,
                PunchFailureSummary: punchDetail,
                LocalEnvBadge: localEnv,
                RemoteEnvBadge: remoteEnv,
                ActiveProxyBadge: proxyCtx,
                ShowProxyConfigCard: showProxy,
                Items: items
            );
        }

        /// <summary>
        /// Explains why a direct connection was not used and returns an explanation, tips and a
        /// level. A missed same-LAN subnet returns first as Critical; every other case returns
        /// Warning.
        /// </summary>
        private static (string Explanation, string Tips, DiagHealthLevel Level) DiagnoseHolePunchFailure(LinkDiagReport report)
        {
            var l10n = L10nService.Instance;

            if (report.SameLanSubnetMissed)
            {
                return (
                    l10n.Get("diag.path_missed_lan_title"),
                    l10n.Get("diag.path_missed_lan_desc"),
                    DiagHealthLevel.Critical
                );
            }

            // The note is computed once. It is appended in the TUN case or passed as a format
            // argument in the NAT cases; the both-IPv6 branch does not use it.
            string ipv6Note = Ipv6Note(report.LocalHasIpv6, report.RemoteHasIpv6);

            string expl;
            string tips;

            // Cause order: TUN first, then IPv6 present on both sides, then UDP blocked on either
            // side, then symmetric NAT on both sides, remote only, local only, and otherwise the
            // cgnat key.
            if (report.LocalTunDetected)
            {
                expl = l10n.Get("diag.path_relay_tun_title");
                tips = l10n.Format("diag.path_relay_tun_desc", report.LocalTunInterface);
                // In the TUN case the IPv6 note is added only when at least one side lacks IPv6.
                if (!report.LocalHasIpv6 || !report.RemoteHasIpv6)
                {
                    tips += " " + ipv6Note;
                }
            }
            else if (report.LocalHasIpv6 && report.RemoteHasIpv6)
            {
                expl = l10n.Get("diag.punch_v6_blocked_title");
                tips = l10n.Get("diag.punch_v6_blocked_desc");
            }
            else if (report.LocalNatType == "udp_blocked" || report.RemoteNatType == "udp_blocked")
            {
                // The NAT codes here are matched exactly as given, without the lowercasing that
                // NatLabel applies.
                expl = l10n.Get("diag.punch_udp_blocked_title");
                tips = l10n.Format("diag.punch_udp_blocked_desc", ipv6Note);
            }
            else if (report.LocalNatType == "symmetric" && report.RemoteNatType == "symmetric")
            {
                expl = l10n.Get("diag.punch_both_sym_title");
                tips = l10n.Format("diag.punch_both_sym_desc", ipv6Note);
            }
            else if (report.RemoteNatType == "symmetric")
            {
                expl = l10n.Get("diag.punch_remote_sym_title");
                tips = l10n.Format("diag.punch_remote_sym_desc", ipv6Note);
            }
            else if (report.LocalNatType == "symmetric")
            {
                expl = l10n.Get("diag.punch_local_sym_title");
                tips = l10n.Format("diag.punch_local_sym_desc", ipv6Note);
            }
            else
            {
                expl = l10n.Get("diag.punch_cgnat_title");
                tips = l10n.Format("diag.punch_cgnat_desc", ipv6Note);
            }

            // The proxy detour note is added to any non-TUN cause when a system proxy is detected,
            // so TUN-based tips never carry it.
            if (!report.LocalTunDetected && report.LocalProxyDetected)
            {
                tips += " " + l10n.Format("diag.proxy_relay_detour_note", report.LocalProxyDetail);
            }

            return (expl, tips, DiagHealthLevel.Warning);
        }

        /// <summary>
        /// Builds a rule list of DIRECT entries: fixed process-name rules, a relay-host.example
        /// suffix rule, an optional public fallback suffix, one rule per coordinator or relay host
        /// outside that suffix, and four STUN hostnames.
        /// </summary>
        public static string BuildProxyDirectRulesSnippet(string coordUrl, string relayUrl, bool enablePublicFallback)
        {
            var lines = new List<string>
            {
                "# Tally Direct Rules (Clash / Mihomo / Surge)",
                "- PROCESS-NAME,RalnoTix.exe,DIRECT",
                "- PROCESS-NAME,RalnoTixService.exe,DIRECT",
                "- PROCESS-NAME,Tally,DIRECT",
                "- PROCESS-NAME,Tally.exe,DIRECT",
                "- PROCESS-NAME,RalnoTix,DIRECT",
                "- DOMAIN-SUFFIX,relay-host.example,DIRECT"
            };

            var endpointHosts = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Both URL arguments are joined and split on commas, semicolons, spaces, tabs and
            // newlines, so each can hold several URLs, and a null argument concatenates as empty.
            // Entries that do not parse as absolute URIs are skipped.
            foreach (var entry in (coordUrl + "," + relayUrl).Split(new[] { ',', ';', ' ', '\t', '\n' }, StringSplitOptions.RemoveEmptyEntries))
            {
                if (Uri.TryCreate(entry.Trim(), UriKind.Absolute, out var uri) && !string.IsNullOrEmpty(uri.Host))
                {
                    // Hosts are normalized by dropping a trailing dot and lowercasing. Hosts
                    // already covered by the relay-host.example suffix rule are left out, and the
                    // case-insensitive set drops duplicates.
                    var host = uri.Host.TrimEnd('.').ToLowerInvariant();
                    if (host != "relay-host.example" && !host.EndsWith(".relay-host.example", StringComparison.Ordinal))
                    {
                        endpointHosts.Add(host);
                    }
                }
            }

            if (enablePublicFallback)
            {
                lines.Add("- DOMAIN-SUFFIX,iroh.link,DIRECT");
            }

            foreach (var host in endpointHosts)
            {
                lines.Add(Uri.CheckHostName(host) == UriHostNameType.IPv4
                    ? $"- IP-CIDR,{host}/32,DIRECT,no-resolve"
                    : $"- DOMAIN,{host},DIRECT");
            }

            string[] stuns = new[] { "stun.miwifi.com", "stun.qq.com", "stun.chat.bilibili.com", "stun.cloudflare.com" };
            foreach (var st in stuns)
            {
                lines.Add($"- DOMAIN,{st},DIRECT");
            }

            // Lines are joined with bare newlines, with no trailing newline.
            return string.Join("\n", lines);
        }

        /// <summary>
        /// Fills the router prompt template with each side's IPv6 and NAT labels, the host OS
        /// ("Desktop" when blank) and the failure text. That text is the punch failure summary when
        /// present, otherwise the hero summary.
        /// </summary>
        public static string BuildRouterAiPrompt(LinkDiagReport report, EvaluatedLinkDiagnosis eval)
        {
            var l10n = L10nService.Instance;

            string localV6Label = report.LocalHasIpv6 ? l10n.Get("diag.v6_yes") : l10n.Get("diag.v6_no");
            string remoteV6Label = report.RemoteHasIpv6 ? l10n.Get("diag.v6_yes") : l10n.Get("diag.v6_no");

            string localP = $"{localV6Label}, {LinkDiagnosticsService.NatLabel(report.LocalNatType)}";
            string remoteP = $"{remoteV6Label}, {LinkDiagnosticsService.NatLabel(report.RemoteNatType)}";

            string failDescription = string.IsNullOrWhiteSpace(eval.PunchFailureSummary) ? eval.HeroSummary : eval.PunchFailureSummary;
            string osType = string.IsNullOrWhiteSpace(report.HostOs) ? "Desktop" : report.HostOs;

            return l10n.Format("diag.router_ai_prompt_tpl", localP, osType, remoteP, failDescription);
        }

        /// <summary>
        /// The OS and process names are fixed. An empty active proxy badge is replaced with generic
        /// proxy text.
        /// </summary>
        public static string BuildProxyAiPrompt(EvaluatedLinkDiagnosis eval)
        {
            var l10n = L10nService.Instance;
            string osType = "Windows";
            string proxyCtx = string.IsNullOrWhiteSpace(eval.ActiveProxyBadge) ? "System Proxy / TUN" : eval.ActiveProxyBadge;
            return l10n.Format("diag.proxy_ai_prompt_tpl", osType, proxyCtx, "Tally.exe (macOS: Tally)", "*.relay-host.example");
        }

        /// <summary>
        /// Writes a plain-text report: a header, an optional target label, the level and hero
        /// lines, both env badges, a blank line, then two lines per item. A failed report has no
        /// items, so only the header block appears, and raw metrics are appended only when the
        /// report is Ok.
        /// </summary>
        public static string BuildCopyableReport(string targetLabel, LinkDiagReport report, EvaluatedLinkDiagnosis eval)
        {
            var lines = new List<string>
            {
                $"=== Tally {L10nService.Instance.Get("tab.link_diagnostics")} ==="
            };

            if (!string.IsNullOrWhiteSpace(targetLabel))
            {
                lines.Add(targetLabel);
            }

            // OverallLevel prints by its enum name, e.g. "[Warning]".
            lines.Add($"[{eval.OverallLevel}] {eval.HeroTitle}");
            lines.Add(eval.HeroSummary);
            lines.Add($"{eval.LocalEnvBadge} | {eval.RemoteEnvBadge}");
            lines.Add("");

            foreach (var item in eval.Items)
            {
                lines.Add($"• [{item.CategoryTitle}] {item.Headline}");
                lines.Add($"  {item.PlainExplanation}");
            }

            if (report.Ok)
            {
                lines.Add("");
                lines.Add($"Mode: {report.LinkMode} | Proto: {report.TransportProtocol} | Remote: {report.RemoteAddr}");
                // RTT is shown as min/avg/max, and loss and downlink use one decimal place.
                lines.Add($"RTT: {report.RttMinMs}/{report.RttAvgMs}/{report.RttMaxMs} ms | Jitter: {report.JitterMs} ms | Loss: {report.LossPercent:F1}% | Downlink: {report.DownlinkMbps:F1} Mbps");
            }

            return string.Join("\n", lines);
        }
    }
}
