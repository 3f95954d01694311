/*
 * Runs and displays link quality checks through a `RemoteHostController` supplied by `Bind`, and
 * copies material built from the last result. Until `Bind` is called, both start handlers return
 * early. Each start handler records a label, switches the UI to its running state, and passes
 * `OnDiagProgress` and `OnDiagResult` as callbacks; if starting fails, it restores the idle state.
 * The callbacks queue their work onto the UI thread. The result JSON is deserialized, evaluated,
 * cached in `_lastReport` and `_lastEval`, and rendered. The prompt and report copy buttons read
 * that cached pair, so they do nothing until a result has been parsed.
 */
using System;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using RalnoTix.Windows.Services;
using RalnoTix.Windows.Services.Diagnostics;

namespace RalnoTix.Windows.UI.Controls;

public partial class LinkDiagnosticsCard : UserControl
{
    /// <summary>
    /// Stays null until `Bind`; `UpdateConnectionState` treats null as not connected.
    /// </summary>
    private RemoteHostController? _remoteHost;
    /// <summary>
    /// Used as the target name in the copied report: the trimmed target code for a target check, or
    /// the localized live-session tag for a live check. It keeps its value after the run ends.
    /// </summary>
    private string _lastTargetLabel = string.Empty;
    /// <summary>
    /// Set together with `_lastEval` only after a result deserializes to a non-null report; a later
    /// null result or parse error leaves the previous pair in place.
    /// </summary>
    private LinkDiagReport? _lastReport;
    private EvaluatedLinkDiagnosis? _lastEval;

    public LinkDiagnosticsCard()
    {
        InitializeComponent();
        RefreshLocalizedText();
    }

    public void Bind(RemoteHostController remoteHost)
    {
        _remoteHost = remoteHost;
        // Refreshes the live-check controls right away, so they match the connection state of the
        // new controller.
        UpdateConnectionState();
    }

    public void RefreshLocalizedText()
    {
        var l10n = RalnoTix.Windows.Services.L10nService.Instance;
        TitleText!.Text = l10n.Get("tab.link_diagnostics", "Link Diagnostics");
        ModeDescText!.Text = l10n.Get("diag.mode_probe_desc", "Runs a ~4-second encrypted speed & jitter check without disrupting active sessions.");
        StartTargetBtn!.Content = l10n.Get("diag.start_btn", "Start Check");
        StartLiveBtn!.Content = l10n.Get("diag.start_live_btn", "Check Live Link");
        CancelDiagBtn!.Content = l10n.Get("btn.cancel", "Cancel");
        CopyRulesBtn!.Content = l10n.Get("diag.btn_copy_proxy_rules", "Copy Direct Rules");
        CopyProxyAiBtn!.Content = l10n.Get("diag.btn_copy_proxy_ai", "Copy Proxy AI Prompt");
        CopyRouterAiBtn!.Content = l10n.Get("diag.btn_copy_router_ai", "Copy Router AI Prompt");
        CopyReportBtn!.Content = l10n.Get("diag.copy_report_btn", "Copy Report");
    }

    public void UpdateConnectionState()
    {
        // A missing controller counts as disconnected, so the live tag and live button stay
        // collapsed before `Bind`.
        var connected = _remoteHost?.IsClientConnected ?? false;
        LiveTagText!.Text = RalnoTix.Windows.Services.L10nService.Instance.Get("diag.live_session_tag", "Connected · Live Check");
        LiveTagText!.Visibility = connected ? Visibility.Visible : Visibility.Collapsed;
        StartLiveBtn!.Visibility = connected ? Visibility.Visible : Visibility.Collapsed;
    }

    private void SetRunningUi(bool running)
    {
        // Both start buttons are disabled while running, so a second check cannot start until
        // `SetRunningUi(false)` runs.
        StartTargetBtn!.IsEnabled = !running;
        StartLiveBtn!.IsEnabled = !running;
        CancelDiagBtn!.Visibility = running ? Visibility.Visible : Visibility.Collapsed;
        ProgressStatusText!.Visibility = running ? Visibility.Visible : Visibility.Collapsed;
        if (running)
        {
            ProgressStatusText!.Text = RalnoTix.Windows.Services.L10nService.Instance.Get("diag.stage_handshake", "Opening encrypted diagnostic channel...");
        }
    }

    private void OnStartLiveDiagClicked(object sender, RoutedEventArgs e)
    {
        if (_remoteHost == null) return;
        _lastTargetLabel = RalnoTix.Windows.Services.L10nService.Instance.Get("diag.live_session_tag", "Live Session");
        SetRunningUi(true);
        var ok = _remoteHost.StartActiveLinkDiagnosis(OnDiagProgress, OnDiagResult);
        // On false, the running state is undone here, because otherwise only the result callback
        // or Cancel clears it.
        if (!ok) SetRunningUi(false);
    }

    private void OnStartTargetDiagClicked(object sender, RoutedEventArgs e)
    {
        if (_remoteHost == null) return;
        var code = TargetCodeBox!.Text.Trim();
        // An empty or whitespace-only code returns before any UI state changes.
        if (string.IsNullOrEmpty(code)) return;

        _lastTargetLabel = code;
        SetRunningUi(true);
        var ok = _remoteHost.StartTargetLinkDiagnosis(code, TargetPinBox!.Password.Trim(), OnDiagProgress, OnDiagResult);
        if (!ok) SetRunningUi(false);
    }

    /// <summary>
    /// The UI goes idle at once, without waiting for the controller; any result that still arrives
    /// is rendered like any other.
    /// </summary>
    private void OnCancelDiagClicked(object sender, RoutedEventArgs e)
    {
        _remoteHost?.CancelLinkDiagnosis();
        SetRunningUi(false);
    }

    private void OnDiagProgress(string step)
    {
        // `BeginInvoke` queues the update onto the control's dispatcher thread, so the callback
        // can be invoked from any thread.
        Dispatcher.BeginInvoke(() =>
        {
            var l10n = RalnoTix.Windows.Services.L10nService.Instance;
            // Known stage keys map to localized text, with the raw key as the fallback; unknown
            // steps are shown verbatim. For example, "bandwidth" looks up `diag.stage_bandwidth`.
            ProgressStatusText!.Text = step switch
            {
                "handshake" => l10n.Get("diag.stage_handshake", step),
                "path" => l10n.Get("diag.stage_path", step),
                "latency" => l10n.Get("diag.stage_latency", step),
                "bandwidth" => l10n.Get("diag.stage_bandwidth", step),
                "summary" => l10n.Get("diag.stage_summary", step),
                _ => step
            };
        });
    }

    private void OnDiagResult(string json)
    {
        Dispatcher.BeginInvoke(() =>
        {
            // Cleared before parsing, so the UI returns to idle even when the JSON is malformed
            // and the catch swallows the error.
            SetRunningUi(false);
            try
            {
                var report = JsonSerializer.Deserialize<LinkDiagReport>(json);
                // A JSON literal null deserializes to null and returns here, leaving the previous
                // result visible.
                if (report == null) return;

                var eval = LinkDiagnosticsService.Evaluate(report);
                _lastReport = report;
                _lastEval = eval;

                ResultPanel!.Visibility = Visibility.Visible;
                HeroTitleText!.Text = eval.HeroTitle;
                HeroSummaryText!.Text = eval.HeroSummary;

                // The proxy badge is appended only when it is non-empty, giving "local  |  remote"
                // or "local  |  remote  |  proxy".
                EnvBadgesText!.Text = string.IsNullOrEmpty(eval.ActiveProxyBadge)
                    ? $"{eval.LocalEnvBadge}  |  {eval.RemoteEnvBadge}"
                    : $"{eval.LocalEnvBadge}  |  {eval.RemoteEnvBadge}  |  {eval.ActiveProxyBadge}";

                ChecksList!.ItemsSource = eval.Items;
                
                // The address suffix is dropped for "wan_relay" links or an empty address;
                // otherwise it becomes " · " plus the address.
                var rem = report.LinkMode == "wan_relay" || string.IsNullOrEmpty(report.RemoteAddr) ? "" : $" · {report.RemoteAddr}";
                // On success, RTT is shown as min/avg/max, and loss and downlink use one decimal
                // (a loss of 2.46 prints as "2.5%"). On failure, the report's `Error` text is
                // shown instead.
                TechMetricsText!.Text = report.Ok 
                    ? $"{report.LinkMode} · {report.TransportProtocol}{rem} | RTT {report.RttMinMs}/{report.RttAvgMs}/{report.RttMaxMs} ms · Jitter {report.JitterMs} ms · Loss {report.LossPercent:F1}% · {report.DownlinkMbps:F1} Mbps" 
                    : report.Error;
            }
            catch
            {
            }
        });
    }

    private void OnCopyRulesClicked(object sender, RoutedEventArgs e)
    {
        // Built from fixed arguments rather than the cached result, so this button works before
        // any check has run.
        var snippet = LinkDiagnosticsService.BuildProxyDirectRulesSnippet("", "", false);
        CopyWithHint(snippet);
    }

    private void OnCopyProxyAiClicked(object sender, RoutedEventArgs e)
    {
        if (_lastEval == null) return;
        var prompt = LinkDiagnosticsService.BuildProxyAiPrompt(_lastEval);
        CopyWithHint(prompt);
    }

    private void OnCopyRouterAiClicked(object sender, RoutedEventArgs e)
    {
        if (_lastReport == null || _lastEval == null) return;
        var prompt = LinkDiagnosticsService.BuildRouterAiPrompt(_lastReport, _lastEval);
        CopyWithHint(prompt);
    }

    /// <summary>
    /// Returns an empty string until a report has been parsed; afterwards it gives a single line
    /// with the average RTT, jitter, loss and downlink.
    /// </summary>
    internal string ExportMetrics()
    {
        var r = _lastReport;
        if (r == null) return "";
        return $"diagnosis ok={r.Ok} rtt={r.RttAvgMs}ms jitter={r.JitterMs}ms " +
               $"loss={r.LossPercent:F1}% downlink={r.DownlinkMbps:F1}Mbps";
    }

    private void OnCopyReportClicked(object sender, RoutedEventArgs e)
    {
        if (_lastReport == null || _lastEval == null) return;
        var report = LinkDiagnosticsService.BuildCopyableReport(_lastTargetLabel, _lastReport, _lastEval);
        CopyWithHint(report);
    }

    private void CopyWithHint(string text)
    {
        try
        {
            // `Clipboard.SetText` can throw, for example when another process holds the clipboard;
            // the hint text then stays as it was.
            Clipboard.SetText(text);
            CopiedHintText!.Text = RalnoTix.Windows.Services.L10nService.Instance.Get("diag.copied_btn", "Copied");
        }
        catch
        {
        }
    }
}
