/*
 * Records system audio, or one window's process audio, plus an optional microphone, and feeds each
 * into its own segmenter, labeled Remote and Me. Segments go through Enqueue into a bounded
 * channel of 64, and a background task decodes them with the local recognizer and publishes the
 * text. Stop completes _stop, Fail keeps the first error and stops, and RunAsync polls until then.
 * Before returning, RunAsync flushes both segmenters, drains the decoder and rethrows any stored
 * error.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading.Channels;
using NAudio.CoreAudioApi;
using NAudio.Wave;

namespace RalnoTix.Windows.Services;

internal sealed class LocalSpeechCapture
{
    readonly TaskCompletionSource _stop = new(TaskCreationOptions.RunContinuationsAsynchronously);
    readonly Channel<SpeechSegment> _queue = Channel.CreateBounded<SpeechSegment>(64);
    readonly Stopwatch _clock = new();
    /// <summary>
    /// Counts segments written to the queue but not yet handled by the decode task.
    /// </summary>
    int _pending;
    Exception? _error;

    public void Stop() => _stop.TrySetResult();

    void Fail(Exception error)
    {
        Interlocked.CompareExchange(ref _error, error, null);
        Stop();
    }

    void Enqueue(SpeechSegment segment)
    {
        // Partial segments are dropped while anything is pending. A full queue matters only for a
        // final segment, and losing one ends the session with an error.
        if (!segment.IsFinal && Volatile.Read(ref _pending) != 0) return;
        Interlocked.Increment(ref _pending);
        if (_queue.Writer.TryWrite(segment)) return;
        Interlocked.Decrement(ref _pending);
        if (segment.IsFinal) Fail(new InvalidOperationException("识别积压，已停止录音，末尾可能不完整。请改用轻量模型。"));
    }

    void Start(WasapiCapture source, SpeechSegmenter segmenter)
    {
        source.WaveFormat = new WaveFormat(SpeechSegmenter.Rate, 16, 1);
        source.DataAvailable += (_, e) =>
        {
            if (e.BytesRecorded == 0) return;
            // Feed runs on the capture callback thread while RunAsync calls CheckGap on the same
            // segmenter, so both take its lock.
            lock (segmenter)
                segmenter.Feed(MemoryMarshal.Cast<byte, short>(e.Buffer.AsSpan(0, e.BytesRecorded)), _clock.Elapsed.TotalSeconds);
        };
        source.RecordingStopped += (_, e) =>
        {
            // A stop not requested through Stop counts as a failure, such as the device
            // disconnecting.
            if (!_stop.Task.IsCompleted) Fail(e.Exception ?? new InvalidOperationException("音频设备已断开。"));
        };
        source.StartRecording();
    }

    public async Task<bool> RunAsync(LocalSpeechModel model, string terms, bool microphone, bool meeting, bool autoFinish, Action started, Action stopping, Action<SpeechSegment, string> publish, ulong? window = null)
    {
        using var recognizer = model.Open(terms);
        if (_stop.Task.IsCompleted) return false;
        var output = new SpeechSegmenter("Remote", meeting, Enqueue);
        var mic = new SpeechSegmenter("Me", meeting, Enqueue);
        var idle = false;
        var decode = Task.Run(async () =>
        {
            try
            {
                await foreach (var segment in _queue.Reader.ReadAllAsync())
                {
                    // A partial segment is decoded only when it is the sole pending item, so stale
                    // partials queued behind other work are skipped. Final segments always decode.
                    if (segment.IsFinal || Volatile.Read(ref _pending) == 1)
                    {
                        var text = segment.Samples.Length == 0 ? "" : LocalSpeechModel.Decode(recognizer, segment.Samples);
                        publish(segment, text);
                    }
                    Interlocked.Decrement(ref _pending);
                }
            }
            catch (Exception error)
            {
                Fail(error);
            }
        });
        try
        {
            using var samples = new AutoResetEvent(false);
            var pid = window.HasValue ? ApplicationAudio.Process(window.Value) : 0u;
            using var app = window != null ? await ApplicationAudio.OpenAsync(pid, samples) : null;
            using var systemAudio = window == null ? new WasapiLoopbackCapture() : null;
            using var microphoneAudio = microphone ? new WasapiCapture() : null;
            _clock.Start();
            if (_stop.Task.IsCompleted) return false;
            if (systemAudio != null) Start(systemAudio, output);
            else app?.Start();
            if (microphoneAudio != null) Start(microphoneAudio, mic);
            started();
            while (!_stop.Task.IsCompleted)
            {
                if (app != null)
                {
                    if (samples.WaitOne(100)) ApplicationAudio.Drain(app.AudioCaptureClient, output, _clock.Elapsed.TotalSeconds);
                    // The window's process id is re-read on each pass, and a different id ends the
                    // session.
                    if (ApplicationAudio.Process(window!.Value) != pid) throw new InvalidOperationException("音源窗口已关闭。");
                }
                else await Task.WhenAny(_stop.Task, Task.Delay(200));
                var now = _clock.Elapsed.TotalSeconds;
                double lastVoice;
                lock (output) { output.CheckGap(now); lastVoice = output.LastVoiceTime; }
                lock (mic) { mic.CheckGap(now); lastVoice = Math.Max(lastVoice, mic.LastVoiceTime); }
                // Auto-finish needs 900 s without voice on either side; e.g. now 1,000 and last
                // voice 95 gives 905, so the session stops and RunAsync returns true.
                if (autoFinish && now - lastVoice >= 900)
                {
                    idle = true;
                    Stop();
                }
            }
            app?.Stop();
            await Task.Delay(60);
        }
        finally
        {
            stopping();
            output.Flush(false);
            mic.Flush(false);
            // Completing the writer lets ReadAllAsync end after the flushed segments, so awaiting
            // decode waits for every queued final. This also runs on the early return above.
            _queue.Writer.Complete();
            await decode;
        }

        if (_error != null) throw _error;
        return idle;
    }
}
