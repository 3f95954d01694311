/*
 * Per-process loopback capture for listening to one window's application. Process resolves the
 * id of the process that owns a window handle (0 when the window is gone). OpenAsync activates a
 * Windows process-loopback audio client for that process tree (Windows 10 2004 or later) through
 * ActivateAudioInterfaceAsync, since NAudio keeps the activation parameters internal, then wraps
 * it in NAudio's AudioClient, initialised event-driven as 16 kHz 16-bit mono and signalling the
 * given event. Drain reads every packet that is ready from the capture client into a segmenter.
 */
using System.Runtime.InteropServices;
using NAudio.CoreAudioApi;
using NAudio.CoreAudioApi.Interfaces;
using NAudio.Wave;

namespace RalnoTix.Windows.Services;

internal static class ApplicationAudio
{
    const string ProcessLoopbackDevice = "VAD\\Process_Loopback";
    static readonly Guid IidAudioClient = new("1CB9AD4C-DBFA-4c32-B178-C2F568A703B2");
    const ushort VtBlob = 65;
    const int ActivationTypeProcessLoopback = 1;
    const int LoopbackModeIncludeTargetProcessTree = 0;
    const long BufferDuration = 2_000_000; // 200 ms in 100 ns units

    [DllImport("user32.dll")]
    static extern uint GetWindowThreadProcessId(IntPtr hwnd, out uint processId);

    [DllImport("Mmdevapi.dll", ExactSpelling = true, PreserveSig = false)]
    static extern void ActivateAudioInterfaceAsync(
        [MarshalAs(UnmanagedType.LPWStr)] string deviceInterfacePath,
        [MarshalAs(UnmanagedType.LPStruct)] Guid riid,
        IntPtr activationParams,
        IActivateCompletionHandler completionHandler,
        out IActivateOperation activationOperation);

    /// <summary>Id of the process owning the window, or 0 when the handle is no longer a window.</summary>
    public static uint Process(ulong hwnd)
    {
        GetWindowThreadProcessId((IntPtr)(long)hwnd, out var pid);
        return pid;
    }

    public static async Task<AudioClient> OpenAsync(uint pid, AutoResetEvent samples)
    {
        if (pid == 0) throw new InvalidOperationException("音源窗口已关闭。");
        // AUDIOCLIENT_ACTIVATION_PARAMS followed by the PROPVARIANT (VT_BLOB) that points to it;
        // both stay allocated until activation has completed.
        var paramsSize = Marshal.SizeOf<ActivationParams>();
        var memory = Marshal.AllocHGlobal(paramsSize);
        var variant = Marshal.AllocHGlobal(Marshal.SizeOf<BlobVariant>());
        try
        {
            Marshal.StructureToPtr(new ActivationParams
            {
                ActivationType = ActivationTypeProcessLoopback,
                TargetProcessId = pid,
                ProcessLoopbackMode = LoopbackModeIncludeTargetProcessTree,
            }, memory, false);
            Marshal.StructureToPtr(new BlobVariant { Type = VtBlob, Size = (uint)paramsSize, Data = memory }, variant, false);
            var handler = new CompletionHandler();
            ActivateAudioInterfaceAsync(ProcessLoopbackDevice, IidAudioClient, variant, handler, out var operation);
            var client = new AudioClient(await handler.Result.ConfigureAwait(false));
            GC.KeepAlive(operation);
            try
            {
                client.Initialize(AudioClientShareMode.Shared,
                    AudioClientStreamFlags.Loopback | AudioClientStreamFlags.EventCallback
                    | AudioClientStreamFlags.AutoConvertPcm | AudioClientStreamFlags.SrcDefaultQuality,
                    BufferDuration, 0, new WaveFormat(SpeechSegmenter.Rate, 16, 1), Guid.Empty);
                client.SetEventHandle(samples.SafeWaitHandle.DangerousGetHandle());
                return client;
            }
            catch
            {
                client.Dispose();
                throw;
            }
        }
        finally
        {
            Marshal.FreeHGlobal(variant);
            Marshal.FreeHGlobal(memory);
        }
    }

    /// <summary>Feeds every ready packet (16-bit mono samples) to the segmenter; silent packets feed zeros.</summary>
    public static void Drain(AudioCaptureClient capture, SpeechSegmenter output, double now)
    {
        while (capture.GetNextPacketSize() > 0)
        {
            var data = capture.GetBuffer(out var frames, out var flags);
            try
            {
                if (frames == 0) continue;
                var pcm = new short[frames];
                if ((flags & AudioClientBufferFlags.Silent) == 0) Marshal.Copy(data, pcm, 0, frames);
                lock (output) output.Feed(pcm, now);
            }
            finally
            {
                capture.ReleaseBuffer(frames);
            }
        }
    }

    [StructLayout(LayoutKind.Sequential)]
    struct ActivationParams
    {
        public int ActivationType;
        public uint TargetProcessId;
        public int ProcessLoopbackMode;
    }

    [StructLayout(LayoutKind.Sequential)]
    struct BlobVariant
    {
        public ushort Type;
        public ushort Reserved1, Reserved2, Reserved3;
        public uint Size;
        public IntPtr Data;
    }

    [ComImport, Guid("72A22D78-CDE4-431D-B8CC-843A71199B6D"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    interface IActivateOperation
    {
        void GetActivateResult(out int activateResult, [MarshalAs(UnmanagedType.IUnknown)] out object activatedInterface);
    }

    [ComImport, Guid("41D949AB-9862-444A-80F6-C261334DA5EB"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    interface IActivateCompletionHandler
    {
        void ActivateCompleted(IActivateOperation activateOperation);
    }

    /// <summary>Marks the handler as free-threaded, which ActivateAudioInterfaceAsync requires.</summary>
    [ComImport, Guid("94ea2b94-e9cc-49e0-c0ff-ee64ca8f5b90"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    interface IAgileObject { }

    sealed class CompletionHandler : IActivateCompletionHandler, IAgileObject
    {
        readonly TaskCompletionSource<IAudioClient> _result = new(TaskCreationOptions.RunContinuationsAsynchronously);

        public Task<IAudioClient> Result => _result.Task;

        public void ActivateCompleted(IActivateOperation activateOperation)
        {
            try
            {
                activateOperation.GetActivateResult(out var hr, out var activated);
                if (hr < 0) _result.TrySetException(Marshal.GetExceptionForHR(hr) ?? new InvalidOperationException("无法捕获应用音频。"));
                else _result.TrySetResult((IAudioClient)activated);
            }
            catch (Exception error)
            {
                _result.TrySetException(error);
            }
        }
    }
}
