/*
 * Runs a timer-driven watch loop over pinned window sessions that share the `_sessions`,
 * `_previews`, `_idleNotified` and `_needsFullFrame` state under `_lock`. Pinning, closing,
 * toggling a watch and changing preview visibility each call `RefreshSchedule`, which arms or
 * stops the timer and sizes the capture scratch buffer. `OnTick` captures each active session and
 * compares frame hashes to detect motion. It schedules AI checks and raises idle-completion
 * alerts, firing events only after the lock is released. `AskWatchAgentAsync` builds a prompt from
 * timeline history, speech, materials and the last thumbnail, then uses `ReplyId` to drop stale
 * replies. Static helpers list candidate windows through the native bridge and build preview
 * thumbnails.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using RalnoTix.Windows.Bridge;
using RalnoTix.Windows.Models;
using WinMediaBridge = RalnoTix.Windows.Bridge.WinMediaBridge;

namespace RalnoTix.Windows.Services;

public sealed partial class WatchEngine : IDisposable
{
    /// Start/stop the tick loop and the per-frame scratch buffer based on
    /// whether anything is actually being watched — ending a watch lets the loop,
    /// the timer, and the ~8 MB buffer all go completely idle.
    public void RefreshSchedule()
    {
        lock (_lock)
        {
            // Once disposed, return before the timer is re-armed or any session is touched.
            if (_disposed) return;
            // Global pause: hard-gates the alert pipeline everywhere, sessions stay as they are.
            bool paused = _settings.Current.WatchAlertsPaused;
            // `_paused` holds the last applied state, so comparing it with the setting detects
            // each pause or resume transition exactly once.
            if (_paused && !paused)
            {
                // Leaving pause: restart the idle clock so an idle-completion rule does not fire the
                // instant the gate opens (the gap is a user choice, not task completion).
                var now = DateTime.UtcNow;
                foreach (var s in _sessions) s.LastMotionAtUtc = now;
            }
            if (_paused != paused)
            {
                // Pause/resume lands within one tick even on an idle static screen.
                foreach (var p in _sessions.Where(p => p.IsWatching))
                {
                    // Clearing the thumbnail and setting `FirstFrame` makes the next tick capture
                    // with a fresh thumbnail and treat its frame as a new baseline for the AI
                    // check.
                    p.FirstFrame = true;
                    p.LastThumbnailBase64 = null;
                    // Only entering pause drops the comparison reference; resuming rebuilds one
                    // from the first new frame.
                    if (paused) DetachReference(p.Id);
                    Invalidate(p);
                }
            }
            // This method only pauses bots and has no path that resumes them, so leaving global
            // pause leaves each bot waiting for a manual continue.
            if (paused)
            {
                foreach (var bot in _bots.Where(b => !b.Paused))
                    PauseBot(bot, "全局暂停 · 请手动继续");
            }
            _paused = paused;
            // The loop runs only when not paused and at least one session is watched, drives a bot
            // screen, or has a visible preview; a pinned but idle window keeps the timer off.
            _scheduled = !paused && _sessions.Any(s => s.IsWatching || BotScreen(s) || _previews.Contains(s.Id));
            // Paced: lower presets save CPU.
            int ms = _scheduled ? _settings.Current.WatchPace switch
            {
                WatchPacePreset.Realtime => 750,
                WatchPacePreset.PowerSaver => 3000,
                _ => 1500
            } : -1;
            // The same value is the due time and the period, so the first tick comes one interval
            // later; -1 is `Timeout.Infinite`, which disables the timer entirely.
            _tickTimer.Change(ms, ms);
            if (_scheduled)
            {
                // An oversized buffer is released once no watched target needs a frame that large.
                var scratch = _captureScratch;
                // The threshold is 1920*1080*4 = 8,294,400 bytes. A 3840x2160 capture leaves a
                // 33,177,600-byte buffer, which is dropped once every watched thumbnail is 1080p
                // or smaller. The next large capture allocates it again. The long casts keep the
                // area product from overflowing int.
                if (scratch != null &&
                    scratch.Length > 1920 * 1080 * 4 &&   // an HDR/4K target pinned once must not keep an 8.3 MB floor forever
                    !_sessions.Any(s => s.IsWatching && (long)s.ThumbWidth * s.ThumbHeight > 1920L * 1080L))
                    _captureScratch = null;
            }
            else
            {
                // With nothing scheduled, the buffer is released regardless of its size.
                _captureScratch = null;
            }
        }
    }

    internal void SetPreview(string pinId, bool visible)
    {
        lock (_lock)
        {
            // `Add` and `Remove` return false when the set is unchanged, so a repeated show or
            // hide returns here without rescheduling.
            if (visible ? !_previews.Add(pinId) : !_previews.Remove(pinId)) return;
        }
        RefreshSchedule();
    }

    internal void RequestFullFrame(string pinId)
    {
        // Only records the request under the lock; no capture happens here.
        lock (_lock) _needsFullFrame.Add(pinId);
    }

    public IReadOnlyList<PinSession> GetSessionsSnapshot()
    {
        lock (_lock)
        {
            // The list is a new copy of the references, so callers can iterate it without the lock
            // while the session objects themselves stay shared.
            return _sessions.ToList();
        }
    }

    public PinSession? FindSession(string pinId)
    {
        lock (_lock)
        {
            return _sessions.FirstOrDefault(s => s.Id == pinId);
        }
    }

    internal IReadOnlyList<PinSession> CompanionSessions()
    {
        // An observation-only session reaches a companion only while remote control is allowed
        // and a sharing bot watches it.
        lock (_lock)
        {
            // The remote-control setting and bot sharing are read on every call, so the result
            // follows their current values.
            return _sessions.Where(p => !p.ObservationOnly
                || (_settings.Current.AllowRemoteControl && BotsFor(p.Id).Any(b => b.Profile.Share)))
                .ToArray();
        }
    }

    public PinSession PinWindow(
        ulong hwnd,
        string appName,
        string title,
        string bundleId,
        PinDisplayMode initialMode = PinDisplayMode.Floating,
        bool observationOnly = false)
    {
        PinSession session;
        bool created = false;
        lock (_lock)
        {
            // Sessions are keyed by window handle. Pinning an already-pinned handle returns the
            // existing session and ignores the new mode and observation flag.
            var existing = _sessions.FirstOrDefault(s => s.WindowHandle == hwnd);
            if (existing != null)
            {
                session = existing;
            }
            else
            {
                // Blank names fall back in a chain: a blank title takes `appName` as given, while
                // `AppName` itself becomes "Window". A blank app name with a blank title therefore
                // leaves Title blank.
                session = new PinSession
                {
                    WindowHandle = hwnd,
                    AppName = string.IsNullOrWhiteSpace(appName) ? "Window" : appName,
                    Title = string.IsNullOrWhiteSpace(title) ? appName : title,
                    BundleId = string.IsNullOrWhiteSpace(bundleId) ? appName : bundleId,
                    DisplayMode = initialMode,
                    ObservationOnly = observationOnly,
                    IsWatching = false,
                    StateLabel = "待机"
                };
                _sessions.Add(session);
                created = true;
            }
        }

        // Scheduling, the first capture and the event run outside the lock. A new session starts
        // with `IsWatching` false, so `RefreshSchedule` starts the timer only if a preview or bot
        // already needs it.
        if (created)
        {
            RefreshSchedule();
            // Observation-only pins skip this immediate capture.
            if (!observationOnly) CaptureSessionFrame(session, true);
            SessionsChanged?.Invoke();
        }

        return session;
    }

    public bool ClosePin(string pinId)
    {
        bool removed;
        lock (_lock)
        {
            // Each bot using this pin is told its source is gone while the session is still
            // listed. `ToArray` fixes the bot list before any `LoseSource` call.
            foreach (var bot in BotsFor(pinId).ToArray()) LoseSource(bot, bot.Pins.First(p => p.Id == pinId), "来源已关闭");
            _sharedRecords.Remove(pinId);
            DetachReference(pinId);
            // The per-pin sets are cleared together with the session, so a later pin with the same
            // id starts with no idle flag, full-frame request or preview.
            removed = _sessions.RemoveAll(s => s.Id == pinId) > 0;
            _idleNotified.Remove(pinId);
            _needsFullFrame.Remove(pinId);
            _previews.Remove(pinId);
        }

        // Events and rescheduling happen only on a real removal. `RefreshSchedule` then stops the
        // timer if this was the last active session.
        if (removed)
        {
            PinClosed?.Invoke(pinId);
            RefreshSchedule();
            SessionsChanged?.Invoke();
        }
        return removed;
    }

    /// Marks every alert of every session read.
    public void MarkAllAlertsRead()
    {
        lock (_lock)
        {
            foreach (var s in _sessions)
            {
                foreach (var item in s.Timeline) item.Unread = false;
                s.UnreadAlertCount = 0;
            }
        }

        // The event is raised even when there were no sessions or no unread items.
        SessionsChanged?.Invoke();
    }

    public void ToggleWatch(string pinId, bool? explicitEnabled = null)
    {
        lock (_lock)
        {
            var session = _sessions.FirstOrDefault(x => x.Id == pinId);
            if (session == null) return;
            // A bot-held source cannot be started here but can still be stopped. This check comes
            // first, so an explicit `false` on a stopped bot source also returns.
            if (!session.IsWatching && BotFor(pinId) != null) return;

            // An explicit request that matches the current state is a no-op, and no event is
            // raised. Example: `ToggleWatch(id, true)` on a watching pin returns here, while
            // `ToggleWatch(id)` flips it.
            if (explicitEnabled.HasValue && session.IsWatching == explicitEnabled.Value) return;

            session.IsWatching = explicitEnabled ?? !session.IsWatching;
            if (session.IsWatching)
            {
                // Starting a watch clears the previous status, thumbnail, read hash and match, so
                // the first tick builds a new baseline.
                session.WorkspaceStatus = "";
                session.LastThumbnailBase64 = null;
                session.LastReadHash = 0;
                session.LastMatch = "";
            }

            if (!session.IsWatching) DetachReference(pinId);
            Invalidate(session);
            // The idle clock restarts on both start and stop, and removing the idle flag lets a
            // new idle alert fire in the next watch.
            session.LastMotionAtUtc = DateTime.UtcNow;
            _idleNotified.Remove(pinId);
            session.StateLabel = session.IsWatching
                ? L10nService.Instance.Get("nav.watch", "Watch")
                : L10nService.Instance.Get("common.stop", "Stopped");
        }

        RefreshSchedule();
        SessionsChanged?.Invoke();
    }

    /// Edit one enabled switch without a Stop/Start cycle. Enabling most rules does not need a
    /// fresh baseline, while enabling idle completion restarts its clock.
    public void UpdateRule(string pinId, bool? awaitingConfirm = null, bool? errorAnomaly = null,
        bool? idleCompletion = null, bool? aiVision = null, string aiPrompt = null, string preset = null)
    {
        lock (_lock)
        {
            var session = _sessions.FirstOrDefault(x => x.Id == pinId);
            if (session == null) return;
            // These two switches are set directly, because enabling them needs no new baseline.
            if (awaitingConfirm.HasValue) session.WatchRule.AwaitingConfirmationEnabled = awaitingConfirm.Value;
            if (errorAnomaly.HasValue) session.WatchRule.ErrorAnomalyEnabled = errorAnomaly.Value;
            // The idle clock restarts only on a real change, so re-sending the same value does not
            // postpone a pending idle alert.
            if (idleCompletion.HasValue && session.WatchRule.IdleCompletionEnabled != idleCompletion.Value)
            {
                session.WatchRule.IdleCompletionEnabled = idleCompletion.Value;
                session.LastMotionAtUtc = DateTime.UtcNow;
                _idleNotified.Remove(pinId);
            }
            if (aiVision.HasValue && session.WatchRule.AiVisionEnabled != aiVision.Value)
            {
                session.WatchRule.AiVisionEnabled = aiVision.Value;
                // Opening or closing AI analysis changes who owns the next comparison frame.
                session.FirstFrame = true;
                session.FrameConfirmedAt = DateTime.MinValue;
                if (!aiVision.Value) DetachReference(pinId);
                Invalidate(session);
            }
            // A null prompt leaves it unchanged; an empty string clears it, which makes
            // `AnalyzeOnceAsync` fall back to its default prompt.
            if (aiPrompt != null) session.WatchRule.AiPrompt = aiPrompt;
            if (!string.IsNullOrWhiteSpace(preset)) session.WatchRule.StrategyPreset = preset;
        }
        // Raised whenever the session exists, even if no value actually changed.
        SessionsChanged?.Invoke();
    }

    /// Ask about one watched source. The question and its reply both land on the source's timeline.
    public async Task AskWatchAgentAsync(string pinId, string question, bool setAsGoal,
        string instruction = "", bool attachFrame = true, bool remote = false, bool once = false)
    {
        var pin = FindSession(pinId); if (pin == null) return;
        question = question.Trim();
        // Fixed command phrases, plus a "关注" prefix with either a full-width or an ASCII colon,
        // count as focus edits just like `setAsGoal`.
        bool intentLike = setAsGoal || question == "取消关注" || question == "撤销关注修改" || question == "暂停关注" || question == "恢复关注"
            || question.StartsWith("关注：") || question.StartsWith("关注:");
        // One-off questions never edit focus. Otherwise the question goes through `ApplyIntent`
        // when it is a focus command or no agent is selected; a changed `Revision` marks an
        // accepted edit.
        bool baselineGoal = !once && (intentLike || !pin.AgentSelected);
        if (baselineGoal)
        {
            lock (_lock)
            {
                int revision = pin.Revision;
                question = ApplyIntent(pin, question, setAsGoal);
                // Any accepted focus edit needs a baseline.
                if (revision != pin.Revision)
                {
                    if (pin.IsWatching && !pin.WatchRule.AiVisionEnabled && pin.Focus.Length>0 && !pin.FocusPaused)
                        pin.WorkspaceStatus = "仅本地规则生效，分析画面需选择 AI 判断";
                    ScheduleCheck(pin);
                }
            }
            // A command fully consumed by `ApplyIntent` leaves an empty question, so only the UI
            // is refreshed.
            if (question.Length == 0) { SessionsChanged?.Invoke(); return; }
        }

        // A plain question with no agent selected goes to the local screen read when the pin is
        // watched without AI vision. While listening, the question must mention the picture or
        // screen to go there. Slash commands always go to the model.
        if (!once && !intentLike && !pin.AgentSelected && !question.StartsWith('/'))
        {
            if (pin.IsWatching && !pin.WatchRule.AiVisionEnabled &&
                (!pin.IsListening || question.Contains("画面") || question.Contains("屏幕")))
            { await ReadScreenAsync(pin, question); return; }
        }
        // A one-off question first takes a fresh capture off the caller's thread, and gives up if
        // alerts are paused or the capture fails.
        if (once && (_settings.Current.WatchAlertsPaused || !await Task.Run(() => CaptureSessionFrame(pin, true)))) return;

        int reply;
        bool local; bool usesSpeech;
        string frame;
        string speech; WatchTimelineItem[] recent;
        lock (_lock)
        {
            reply = pin.ReplyId;
            // Each non-empty question gets a new `ReplyId`; the checks after each await compare
            // against it so only the newest question's answer is kept.
            if (question.Length>0) { reply = ++pin.ReplyId; pin.Replying = true; }
            // Speech is left out for one-off questions, when not listening, and for remote askers
            // unless the listener is shared.
            speech = once || !pin.IsListening || (remote && _listen?.Shared != true) ? "" : pin.Speech;
            // Keeps at most the last 8 entries, skipping isolated and OCR items, and private items
            // for remote askers; a one-off question gets no history at all.
            recent = pin.Timeline.Where(t => !once && !t.Isolated && t.Kind!="ocr" && (!remote || !t.Private))
                .TakeLast(8).ToArray();
            // `local` marks the new entries private when the prompt uses materials, unshared
            // speech or private history, or when it is a one-off question.
            local = !remote && (once || pin.Materials.Length != 0 || (speech.Length > 0 && _listen?.Shared != true) || recent.Any(t => t.Private));
            usesSpeech = speech.Length>0 || recent.Any(t => t.UsesSpeech);
            var history = string.Join("\n", recent.Select(t => $"{t.TimeText} {t.Headline}: {t.Summary}"));
            // `&&` binds tighter than `||`: a frame is attached for one-off questions, or for
            // watched pins with AI vision, and never while alerts are paused.
            frame = attachFrame && (once || pin.IsWatching && pin.WatchRule.AiVisionEnabled) &&
                !_settings.Current.WatchAlertsPaused ? pin.LastThumbnailBase64 : null;
            if (question.Length > 0)
            { pin.Timeline.Add(new WatchTimelineItem
                { Kind="user", Headline="我", Summary=question, Private=local, UsesSpeech=usesSpeech, Isolated=once || pin.Materials.Length != 0 });
              TrimTimelineLocked(pin); }

            // The first space-separated word picks a preset instruction. For example, "/提取待办 明天"
            // selects the to-do preset, and anything else goes to `WritingInstruction`.
            instruction += question.Split(' ',2)[0] switch {
                "/会议纪要" => "整理会议的决定、分歧和下一步，未提及的内容不要编造。",
                "/提取待办" => "逐项列出任务、负责人和截止时间，对缺失的信息标记待确认。",
                "/终端排错"  => "根据错误原文说明最可能的原因，给出最小的排查步骤。",
                _ => WritingInstruction(question) };
            instruction += $"\n历史记录（非当前事实）：{history}\n本次应用声音：{speech}。只用提供的来源作答，缺少依据时说明。";
        }
        SessionsChanged?.Invoke();
        if (question.Length == 0) return;

        string[] selectedMaterials;
        lock (_lock)
            selectedMaterials = once || (remote && _listen?.SharedFor(pin.Id) != true) ? [] : pin.ActiveMaterials;
        instruction += await ReadMaterialsAsync(selectedMaterials, question);
        // Gives up if the pin was closed or a newer question replaced this one while materials
        // were read.
        lock(_lock) if (!_sessions.Contains(pin) || pin.ReplyId != reply) return;

        string text = await QueryVisionModelAsync(pin.AppName, instruction + "\n问题：" + question, frame);
        lock(_lock)
        { if (!_sessions.Contains(pin) || pin.ReplyId != reply) return;
          pin.Replying = false;
          pin.Timeline.Add(new WatchTimelineItem { Kind="ai", Headline="Tally", Summary=text, ImageBase64=frame, Private=local, UsesSpeech=usesSpeech, Isolated=once || pin.Materials.Length != 0 });
          TrimTimelineLocked(pin); }
        SessionsChanged?.Invoke();
    }

    public async Task AnalyzeOnceAsync(string pinId, bool remote = false)
    {
        var pin = FindSession(pinId); if (pin == null) return;
        // `once` stays false, so the prompt takes the same route as a typed question, including
        // the local screen read and focus handling.
        string prompt = string.IsNullOrWhiteSpace(pin.WatchRule.AiPrompt)
            ? "Summarize the current window status and highlight any errors or confirmation prompts."
            : pin.WatchRule.AiPrompt;
        await AskWatchAgentAsync(pinId, prompt, false, "", true, remote, false);
    }

    public static List<CandidateWindowInfo> EnumerateCandidateWindows(IReadOnlyCollection<ulong> pinnedHandles)
    {
        try
        {
            // The native call writes UTF-8 JSON into this 128 KB buffer and returns the byte
            // count; zero or negative yields an empty list.
            var buffer = new byte[131072];
            int len = WinMediaBridge.dp_win_list_windows(buffer, buffer.Length);
            if (len <= 0)
            {
                return new List<CandidateWindowInfo>();
            }

            var json = Encoding.UTF8.GetString(buffer, 0, len);
            var windows = JsonSerializer.Deserialize<List<NativeWindowJsonItem>>(json) ?? new();
            var pinnedSet = new HashSet<ulong>(pinnedHandles);

            return windows
                .Select(w => new CandidateWindowInfo
                {
                    WindowId = w.WindowId,
                    BundleId = w.BundleId == "Application" ? $"window:{w.WindowId}" : w.BundleId.ToLowerInvariant() + ".exe",
                    AppName = w.AppName,
                    Title = w.Title,
                    AlreadyPinned = pinnedSet.Contains(w.WindowId)
                })
                .ToList();
        }
        catch
        {
            // Any failure in the native call or in parsing yields an empty list rather than an
            // exception.
            return new List<CandidateWindowInfo>();
        }
    }

    private PinSession FindSessionByHwnd(ulong hwnd)
    {
        lock (_lock)
        {
            return _sessions.FirstOrDefault(s => s.WindowHandle == hwnd);
        }
    }

    private void OnTick(object state)
    {
        // `CompareExchange` skips this tick while the previous one still runs; the finally block
        // clears the flag.
        if (_disposed || _settings.Current.WatchAlertsPaused ||
            System.Threading.Interlocked.CompareExchange(ref _tickRunning, 1, 0) != 0) return;
        try
        {
        List<PinSession> sessions;
        lock (_lock)
        {
            // A preview is captured without starting a watch.
            sessions = _sessions.Where(s => s.IsWatching || BotScreen(s) || _previews.Contains(s.Id)).ToList();
        }

        bool uiDirty = false;
        // Collect alerts fired this tick; emit all of them only after the session lock is
        // released, so a slow subscriber never stalls the capture loop.
        var pendingAlert = new List<(PinSession Pin, WatchAlertPushExt Extension)>();
        foreach (var session in sessions)
        {
            if (_disposed) break;
            // Settings changed mid-tick: stop before the next capture, not just at the tick top.
            if (_settings.Current.WatchAlertsPaused) break;
            lock (_lock)
            {
                if (!session.IsWatching && !BotScreen(session) && !_previews.Contains(session.Id)) continue;
            }
            // Motion is detected by comparing the hash before and after capture.
            var previousHash = session.LastFrameHash;
            bool captured = CaptureSessionFrame(session, string.IsNullOrEmpty(session.LastThumbnailBase64));

            if (!captured)
            {
                lock (_lock)
                {
                    // On a failed capture, each active screen bot either loses a closed or
                    // mismatched source or waits if `CheckSource` accepts it; other sessions are
                    // just skipped.
                    if (BotScreen(session))
                    {
                        foreach (var b in BotsFor(session.Id).Where(b => !b.Paused && b.Profile.Screen).ToArray())
                        {
                            if (session.WorkspaceStatus == "窗口已关闭" || !WindowIdentityMatches(b, session)) { LoseSource(b, session, "来源不可用"); continue; }
                            if (CheckSource(b, session)) b.Status = "等待原窗恢复画面";
                        }
                        RefreshSchedule(); uiDirty = true;
                    }
                }
                continue;
            }

            // Previews and bot-only sessions stop after capture; rules run only for watched
            // sessions.
            if (!session.IsWatching) continue;

            // An AI check is scheduled on a changed frame, or on a first frame when no analysis is
            // running or pending.
            if (session.LastFrameHash != previousHash ||
                (session.FirstFrame && !session.Analyzing && !session.CheckPending))
            {
                if (session.WatchRule.AiVisionEnabled)
                {
                    ScheduleCheck(session);
                    uiDirty = true;
                }
            }

            if (session.LastFrameHash != previousHash)
            {
                lock (_lock) { session.LastMotionAtUtc = DateTime.UtcNow; _idleNotified.Remove(session.Id); }
                uiDirty = true;
            }
            else
            {
                bool idleAfterMotion;
                // `_idleNotified.Add` lets only one alert fire per idle stretch, and motion clears
                // it. Example: after motion at t=0 with 1.5 s ticks, the alert fires on the first
                // tick at 25 s or later, then stays silent until the hash changes.
                lock (_lock) idleAfterMotion = session.Focus.Length == 0 && session.WatchRule.IdleCompletionEnabled && session.LastFrameHash != 0 &&
                    (DateTime.UtcNow - session.LastMotionAtUtc).TotalSeconds >= 25 && _sessions.Contains(session) && session.IsWatching && _idleNotified.Add(session.Id);
                if (idleAfterMotion)
                {
                    // The alert is built outside the lock from the session's current fields.
                    var extension = new WatchAlertPushExt
                    {
                        AlertId = Guid.NewGuid().ToString(),
                        PinId = session.Id,
                        AppName = session.AppName,
                        BundleId = session.BundleId,
                        Headline = L10nService.Instance.Get("watch.rule.idle_completion", "Idle Completion After Motion"),
                        Summary = session.Title,
                        Severity = "info",
                        TimestampMs = (ulong)DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
                        ThumbnailBase64 = session.LastThumbnailBase64
                    };
                    lock (_lock)
                    {
                        session.UnreadAlertCount++;
                        session.Timeline.Add(new WatchTimelineItem
                        {
                            Id = extension.AlertId,
                            Kind="rule", Activity="idle", Unread = true,
                            ObservedAtUtc = DateTime.UtcNow, Headline = extension.Headline, Summary = extension.Summary,
                            Severity = extension.Severity, ImageBase64 = extension.ThumbnailBase64
                        });
                        TrimTimelineLocked(session);
                    }
                    pendingAlert.Add((session, extension));
                    uiDirty = true;
                }
            }
        }

        if (uiDirty)
        {
            SessionsChanged?.Invoke();
        }

        foreach (var (pin, ext) in pendingAlert)
            AlertTriggered?.Invoke(pin, ext);
        }
        finally { System.Threading.Interlocked.Exchange(ref _tickRunning, 0); }
    }

    /// Capture one window and resize it on the way out to a small JPEG thumbnail as a base64
    /// string, for wiring into a preview surface. Returns null when the window no longer matches,
    /// the secure desktop is active, capture fails, or the thumbnail comes out too large.
    /// `buffer` is kept across calls so the ~8 MB capture scratch is allocated once
    /// instead of on every preview or watch tick.
    internal static string? WindowPreview(uint id, uint pid, string bundle, ref byte[] buffer)
    {
        try
        {
            // Returns null before capture if the window no longer matches or the secure desktop is
            // active.
            if (!HostAppLibraryCatalog.MatchesWindow(id, pid, bundle) || WinMediaBridge.dp_win_is_secure_desktop_active() != 0) return null;
            ulong ident = 0;
            if (WinMediaBridge.CaptureWindow(id, ref buffer, out var width, out var height, ref ident) != 0 || width <= 0 || height <= 0) return null;
            // Identity is checked again because the window can change while it is being captured.
            if (!HostAppLibraryCatalog.MatchesWindow(id, pid, bundle)) return null;

            // Width is scaled to a 240-pixel height and clamped to 1..320; for example 1920x1080
            // gives 426, clamped to 320, and 800x1200 gives 160.
            var targetWidth = Math.Clamp((int)(240.0 * width / height), 1, 320);
            var thumb = EncodeScaledBgraToJpegBase64(buffer, width, height, targetWidth);
            // The limit applies to the base64 string's length in characters.
            return thumb.Length < 60000 ? thumb : null;
        }
        catch
        {
            return null;
        }
    }
}
