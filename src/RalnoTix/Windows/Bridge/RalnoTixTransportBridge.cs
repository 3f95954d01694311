/*
 * Wraps a native transport library: the constructor prepares config and cache folders, registers
 * them with the library and creates a runtime handle, and the instance methods forward calls on
 * that handle. Every instance method returns early, or returns null or false, while the handle is
 * zero. The static methods reach the library without a runtime to read or save network endpoint
 * settings, request licences, find Tailscale addresses and check for updates. Managed strings
 * cross as short-lived UTF-8 buffers from WithUtf8. Each string the library returns is copied and
 * then released with openuu_free_string. Native callbacks come back through delegates held in
 * fields and are raised as events or passed to the current diagnosis handlers.
 */
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text;
using System.IO;
using System.Security.Cryptography;
using RalnoTix.Windows.Models;

namespace RalnoTix.Windows.Bridge;

public sealed class RalnoTixTransportBridge : IDisposable
{
    /// <summary>
    /// Raised from inside the native control callback with the event's JSON text, so handlers run
    /// on whatever thread the library calls back on; null or empty payloads are dropped before this
    /// fires.
    /// </summary>
    public event Action<string>? ControlEventReceived;

    /// <summary>
    /// Raised from the native status callback with non-empty status text, on the library's callback
    /// thread.
    /// </summary>
    public event Action<string>? StatusChanged;

    /// <summary>
    /// Cdecl matches the imports below; the pointer is read as a null-terminated UTF-8 string and
    /// is not freed by this class.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void ControlCallback(nint userCtx, nint eventJsonPtr);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void VideoCallback(nint userCtx, byte codec, byte flags, uint windowId, ulong timestampUs, ushort width, ushort height, nint dataPtr, nuint dataLen);

    /// <summary>
    /// One signature serves three roles: host status, diagnosis progress and diagnosis result, each
    /// bound to its own handler field.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void StatusCallback(nint userCtx, nint statusPtr);

    /// <summary>
    /// Resolved at the first P/Invoke, so a missing file shows up then as DllNotFoundException,
    /// which the constructor and the static helpers catch.
    /// </summary>
    private const string NativeDll = "ralnotix_transport.dll";

    /// <summary>
    /// String results returned as nint are owned by the library and must go back through
    /// openuu_free_string; the wrappers treat 0 as success for the send and diagnose calls, and 1
    /// as success for the encode budget.
    /// </summary>
    private static class Native
    {
        [DllImport(NativeDll, CallingConvention = CallingConvention.Cdecl)]
        internal static extern int openuu_set_app_dirs(nint configDir, nint cacheDir);

        [DllImport(NativeDll, CallingConvention = CallingConvention.Cdecl)]
        internal static extern nint openuu_runtime_create_with_dir(nint deviceName, nint configDir);

        [DllImport(NativeDll, CallingConvention = CallingConvention.Cdecl)]
        internal static extern void openuu_runtime_destroy(nint rt);

        /// <summary>
        /// outPinBuf carries the preferred pin in and the host's actual pin out as zero-terminated
        /// UTF-8; the return value is the bound port, with 0 read as failure.
        /// </summary>
        [DllImport(NativeDll, CallingConvention = CallingConvention.Cdecl)]
        internal static extern ushort openuu_start_host_with_modes(
            nint rt,
            ushort bindPort,
            [MarshalAs(UnmanagedType.I1)] bool allowRalnoTix,
            [MarshalAs(UnmanagedType.I1)] bool allowTailscale,
            byte[] outPinBuf,
            nuint outPinBufLen,
            ControlCallback onControl,
            VideoCallback onVideo,
            StatusCallback onStatus,
            nint userCtx);

        [DllImport(NativeDll, CallingConvention = CallingConvention.Cdecl)]
        internal static extern void openuu_stop_host(nint rt);

        [DllImport(NativeDll, CallingConvention = CallingConvention.Cdecl)]
        internal static extern void openuu_disconnect(nint rt);

        [DllImport(NativeDll, CallingConvention = CallingConvention.Cdecl)]
        internal static extern nint openuu_get_identity_json(nint rt);

        [DllImport(NativeDll, CallingConvention = CallingConvention.Cdecl)]
        internal static extern nint openuu_get_managed_wan_config_json();

        [DllImport(NativeDll, CallingConvention = CallingConvention.Cdecl)]
        internal static extern nint openuu_license_request_json(nint configDir, nint action, nint code);

        [DllImport(NativeDll, CallingConvention = CallingConvention.Cdecl)]
        internal static extern nint openuu_get_network_override_json(nint configDir);

        [DllImport(NativeDll, CallingConvention = CallingConvention.Cdecl)]
        internal static extern int openuu_set_network_override_json(nint configDir, nint json);

        [DllImport(NativeDll, CallingConvention = CallingConvention.Cdecl)]
        internal static extern int openuu_check_network_endpoints(nint json);

        [DllImport(NativeDll, CallingConvention = CallingConvention.Cdecl)]
        internal static extern nint openuu_get_tailscale_addresses_json();

        [DllImport(NativeDll, CallingConvention = CallingConvention.Cdecl)]
        internal static extern nint openuu_check_app_update_json(nint request);

        [DllImport(NativeDll, CallingConvention = CallingConvention.Cdecl)]
        internal static extern void openuu_notify_network_change(nint rt);

        [DllImport(NativeDll, CallingConvention = CallingConvention.Cdecl)]
        internal static extern nint openuu_generate_access_code([MarshalAs(UnmanagedType.I1)] bool strongAlphanumeric);

        [DllImport(NativeDll, CallingConvention = CallingConvention.Cdecl)]
        internal static extern int openuu_video_encode_budget(nint rt, uint windowId, out uint maxKbps);

        [DllImport(NativeDll, CallingConvention = CallingConvention.Cdecl)]
        internal static extern int openuu_send_video_frame(
            nint rt,
            byte codec,
            byte flags,
            uint windowId,
            ulong timestampUs,
            ushort width,
            ushort height,
            byte[] data,
            nuint dataLen);

        [DllImport(NativeDll, CallingConvention = CallingConvention.Cdecl)]
        internal static extern int openuu_send_audio_frame(
            nint rt,
            byte codec,
            byte flags,
            byte channels,
            uint sampleRate,
            ulong timestampUs,
            byte[] data,
            nuint dataLen);

        [DllImport(NativeDll, CallingConvention = CallingConvention.Cdecl)]
        internal static extern int openuu_send_cursor_update(
            nint rt,
            nint kind,
            nint pngData,
            nuint pngLen,
            float hotspotX,
            float hotspotY);

        [DllImport(NativeDll, CallingConvention = CallingConvention.Cdecl)]
        internal static extern int openuu_send_window_topology_json(
            nint rt,
            nint windowsJson);

        [DllImport(NativeDll, CallingConvention = CallingConvention.Cdecl)]
        internal static extern int openuu_send_clipboard_text(
            nint rt,
            nint contentHash,
            nint utf8Text);

        [DllImport(NativeDll, CallingConvention = CallingConvention.Cdecl)]
        internal static extern int openuu_send_notification(
            nint rt,
            nint appBundleId,
            nint title,
            nint subtitle,
            nint body,
            ulong timestampMs);

        [DllImport(NativeDll, CallingConvention = CallingConvention.Cdecl)]
        internal static extern int openuu_send_ralnotix_ext(
            nint rt,
            nint kind,
            nint payloadJson);

        [DllImport(NativeDll, CallingConvention = CallingConvention.Cdecl)]
        internal static extern int openuu_send_app_list_json(nint rt, nint appsJson);

        [DllImport(NativeDll, CallingConvention = CallingConvention.Cdecl)]
        internal static extern void openuu_free_string(nint ptr);

        [DllImport(NativeDll, CallingConvention = CallingConvention.Cdecl)]
        internal static extern int openuu_update_host_diag_state(
            nint rt,
            uint activeStreams,
            uint targetFps,
            [MarshalAs(UnmanagedType.I1)] bool dynamicResEnabled,
            [MarshalAs(UnmanagedType.I1)] bool hasScreenPermission,
            [MarshalAs(UnmanagedType.I1)] bool hasInputPermission);

        [DllImport(NativeDll, CallingConvention = CallingConvention.Cdecl)]
        internal static extern int openuu_diagnose_active_session(
            nint rt,
            StatusCallback onProgress,
            StatusCallback onResult,
            nint userCtx);

        [DllImport(NativeDll, CallingConvention = CallingConvention.Cdecl)]
        internal static extern int openuu_diagnose_target(
            nint rt,
            nint target,
            ushort defaultPort,
            nint pin,
            StatusCallback onProgress,
            StatusCallback onResult,
            nint userCtx);

        [DllImport(NativeDll, CallingConvention = CallingConvention.Cdecl)]
        internal static extern void openuu_cancel_diagnosis(nint rt);

        [DllImport(NativeDll, CallingConvention = CallingConvention.Cdecl)]
        internal static extern int openuu_send_scroll_event_phased(
            nint rt,
            uint windowId,
            float x,
            float y,
            float deltaX,
            float deltaY,
            [MarshalAs(UnmanagedType.I1)] bool isContinuous,
            uint modifiers,
            uint scrollPhase,
            uint momentumPhase);

        [DllImport(NativeDll, CallingConvention = CallingConvention.Cdecl)]
        internal static extern int openuu_send_mobile_viewport(
            nint rt,
            [MarshalAs(UnmanagedType.I1)] bool enabled,
            float canvasWidthPt,
            float canvasHeightPt,
            float devicePixelRatio,
            uint preferredBaseWidth,
            nint deviceKind,
            uint targetWindowId,
            int fontZoomDelta,
            [MarshalAs(UnmanagedType.I1)] bool hasDefaultZoomOverride,
            int defaultZoomSteps,
            uint heightOverflowPolicy,
            [MarshalAs(UnmanagedType.I1)] bool deferRestoreUntilDisconnect,
            [MarshalAs(UnmanagedType.I1)] bool hasDisconnectGraceOverride,
            uint disconnectGraceSecs,
            [MarshalAs(UnmanagedType.I1)] bool forceRestoreAll);
    }

    /// <summary>
    /// True only when the library loaded and returned a non-zero runtime; NotifyNetworkChange and
    /// GenerateAccessCode check this flag rather than the handle alone.
    /// </summary>
    public bool IsNativeAvailable { get; private set; }

    /// <summary>
    /// Opaque runtime handle; zero means the library was unavailable or the bridge has been
    /// disposed, and every instance method tests it first.
    /// </summary>
    private nint _runtime;
    /// <summary>
    /// The callback delegates are kept in fields for the bridge's lifetime so they stay reachable
    /// while the library holds their function pointers; a delegate made inline per call could be
    /// collected while native code still calls it.
    /// </summary>
    private readonly ControlCallback _pinnedControlCb;
    private readonly VideoCallback _pinnedVideoCb;
    private readonly StatusCallback _pinnedStatusCb;
    private readonly StatusCallback _pinnedDiagProgressCb;
    private readonly StatusCallback _pinnedDiagResultCb;
    /// <summary>
    /// Each new diagnosis replaces both handlers, so any late callback from an earlier run goes to
    /// the latest caller's handlers.
    /// </summary>
    private Action<string>? _activeDiagProgressHandler;
    private Action<string>? _activeDiagResultHandler;
    private bool _disposed;
    /// <summary>
    /// Latched to false the first time the budget export is missing, so later calls skip the
    /// P/Invoke and the exception.
    /// </summary>
    private bool _hasVideoBudget = true;

    public RalnoTixTransportBridge(string? deviceName = null)
    {
        // The delegates are created before any native call so they exist when StartHost and the
        // diagnosis calls pass them.
        _pinnedControlCb = OnNativeControl;
        _pinnedVideoCb = OnNativeVideo;
        _pinnedStatusCb = OnNativeStatus;
        _pinnedDiagProgressCb = OnNativeDiagProgress;
        _pinnedDiagResultCb = OnNativeDiagResult;

        try
        {
            var dataRoot = RalnoTix.Windows.Services.Service.ServicePathsAndConfig.ResolveTransportDataDir();
            var cfgDir = Path.Combine(dataRoot, "config");
            var cacheDir = Path.Combine(dataRoot, "cache");
            // CreateDirectory does nothing if the folder already exists, so repeated construction
            // is harmless.
            Directory.CreateDirectory(cfgDir);
            Directory.CreateDirectory(cacheDir);

            // A blank or whitespace-only name falls back to the machine name; otherwise
            // surrounding spaces are trimmed.
            var name = string.IsNullOrWhiteSpace(deviceName)
                ? Environment.MachineName
                : deviceName.Trim();

            // The folders are registered before the runtime is created; the status code is
            // ignored, and the inner lambda returns 0 only to satisfy WithUtf8's generic result.
            WithUtf8(cfgDir, cfgPtr =>
            {
                return WithUtf8(cacheDir, cachePtr =>
                {
                    Native.openuu_set_app_dirs(cfgPtr, cachePtr);
                    return 0;
                });
            });

            // The nested WithUtf8 calls keep both UTF-8 buffers alive until the create call
            // returns, then free them in reverse order.
            _runtime = WithUtf8(name, namePtr => WithUtf8(cfgDir, cfgPtr =>
                Native.openuu_runtime_create_with_dir(namePtr, cfgPtr)));
            IsNativeAvailable = _runtime != IntPtr.Zero;
        }
        catch (DllNotFoundException)
        {
            // A missing library or export leaves the bridge in a fallback state where instance
            // methods return early. Other failures, such as BadImageFormatException or path
            // errors, are not caught and reach the caller.
            IsNativeAvailable = false;
            _runtime = IntPtr.Zero;
        }
        catch (EntryPointNotFoundException)
        {
            IsNativeAvailable = false;
            _runtime = IntPtr.Zero;
        }
    }

    public (ushort BoundPort, string Pin)? StartHost(ushort preferredPort, string? preferredPin, bool allowRalnoTix, bool allowTailscale)
    {
        if (_runtime == IntPtr.Zero)
            return null;

        // Sized to at least 16 bytes and one byte longer than the pin, so the zeroed array always
        // keeps a terminator after it: "1234" needs 5 bytes and gets 16, a 20-byte pin gets 21. A
        // null pin leaves the buffer all zeros.
        var pinBuf = new byte[Math.Max(16, Encoding.UTF8.GetByteCount(preferredPin ?? string.Empty) + 1)];
        Encoding.UTF8.GetBytes((preferredPin ?? string.Empty).AsSpan(), pinBuf.AsSpan());

        // The user context is zero because the handlers ignore it and reach this instance through
        // their bound delegates.
        var boundPort = Native.openuu_start_host_with_modes(
            _runtime,
            preferredPort,
            allowRalnoTix,
            allowTailscale,
            pinBuf,
            (nuint)pinBuf.Length,
            _pinnedControlCb,
            _pinnedVideoCb,
            _pinnedStatusCb,
            IntPtr.Zero);

        if (boundPort == 0) return null;

        // The pin is read up to the first zero byte; if the library filled the whole buffer with
        // no terminator, the full buffer length is used.
        var nullIdx = Array.IndexOf(pinBuf, (byte)0);
        var hostPin = Encoding.UTF8.GetString(pinBuf, 0, nullIdx >= 0 ? nullIdx : pinBuf.Length);
        return (boundPort, hostPin);
    }

    public void StopHost()
    {
        if (_runtime == IntPtr.Zero)
            return;

        Native.openuu_stop_host(_runtime);
    }

    public void Disconnect()
    {
        if (_runtime == IntPtr.Zero)
            return;
        Native.openuu_disconnect(_runtime);
    }

    public string? GetIdentityJson()
    {
        if (_runtime == IntPtr.Zero)
            return null;
        // The string is copied in the try and freed in the finally, so the native memory is
        // released even if the conversion throws.
        var ptr = Native.openuu_get_identity_json(_runtime);
        if (ptr == IntPtr.Zero)
            return null;
        try
        {
            return Marshal.PtrToStringUTF8(ptr);
        }
        finally
        {
            Native.openuu_free_string(ptr);
        }
    }

    /// <summary>
    /// Needs no runtime, so it works before construction or after disposal; only load failures are
    /// turned into null.
    /// </summary>
    public static string? GetManagedNetworkEndpointsJson()
    {
        try
        {
            var ptr = Native.openuu_get_managed_wan_config_json();
            if (ptr == IntPtr.Zero)
                return null;
            try
            {
                return Marshal.PtrToStringUTF8(ptr);
            }
            finally
            {
                Native.openuu_free_string(ptr);
            }
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException or BadImageFormatException)
        {
            return null;
        }
    }

    /// <summary>
    /// Seeds settings from the library's managed coordinator and relay URLs and leaves the third
    /// field empty; with no managed JSON all three fields are empty strings. Malformed JSON throws
    /// JsonException to the caller.
    /// </summary>
    internal static NetworkOperationsSettings GetDefaultNetworkOperations()
    {
        var json = GetManagedNetworkEndpointsJson();
        var managed = json is null
            ? null
            : JsonSerializer.Deserialize<ManagedNetworkEndpoints>(json);
        return new NetworkOperationsSettings(
            managed?.CoordUrl ?? "",
            managed?.RelayUrl ?? "",
            "");
    }

    /// <summary>
    /// Recomputed on each access and matching the config folder the constructor creates; the static
    /// methods do not create it themselves.
    /// </summary>
    private static string NetworkConfigDirectory =>
        Path.Combine(RalnoTix.Windows.Services.Service.ServicePathsAndConfig.ResolveTransportDataDir(), "config");

    internal static string? RequestRemoteLicense(string action, string code)
    {
        try
        {
            // Three nested UTF-8 buffers stay valid for the single licence call and are freed as
            // each lambda unwinds.
            var ptr = WithUtf8(NetworkConfigDirectory, dir => WithUtf8(action, verb => WithUtf8(code, card =>
                Native.openuu_license_request_json(
                    dir,
                    verb,
                    card))));
            if (ptr == IntPtr.Zero) return null;
            try
            {
                return Marshal.PtrToStringUTF8(ptr);
            }
            finally
            {
                Native.openuu_free_string(ptr);
            }
        }
        catch (Exception ex) when (IsOperationsInteropError(ex))
        {
            return null;
        }
    }

    /// <summary>
    /// Prefers the saved override and falls back to the managed defaults when the pointer is zero,
    /// the text is null, or the JSON is the literal null.
    /// </summary>
    internal static NetworkOperationsSettings LoadNetworkOperations()
    {
        try
        {
            var ptr = WithUtf8(
                NetworkConfigDirectory,
                Native.openuu_get_network_override_json);
            if (ptr != IntPtr.Zero)
            {
                try
                {
                    var json = Marshal.PtrToStringUTF8(ptr);
                    if (json is not null)
                    {
                        var saved = JsonSerializer.Deserialize<NetworkOperationsSettings>(json);
                        if (saved is not null)
                            return saved;
                    }
                }
                finally
                {
                    // The native string is freed before a saved result is returned, because the
                    // finally runs first.
                    Native.openuu_free_string(ptr);
                }
            }
        }
        catch (Exception ex) when (IsOperationsInteropError(ex))
        {
        }

        // Also reached after a swallowed interop or JSON error. The defaults call sits outside the
        // try, so its own JsonException is not caught here.
        return GetDefaultNetworkOperations();
    }

    /// <summary>
    /// Returns the library's status code unchanged, or -4 when the library cannot be loaded or the
    /// settings cannot be serialized.
    /// </summary>
    internal static int SaveNetworkOperations(NetworkOperationsSettings settings)
    {
        try
        {
            return WithUtf8(
                NetworkConfigDirectory,
                dir => WithUtf8(JsonSerializer.Serialize(settings), json =>
                    Native.openuu_set_network_override_json(dir, json)));
        }
        catch (Exception ex) when (IsOperationsInteropError(ex))
        {
            return -4;
        }
    }

    /// <summary>
    /// Passes the serialized settings to the endpoint check as a method group, using the same -4
    /// fallback as saving.
    /// </summary>
    internal static int CheckNetworkOperations(NetworkOperationsSettings settings)
    {
        try
        {
            return WithUtf8(
                JsonSerializer.Serialize(settings),
                Native.openuu_check_network_endpoints);
        }
        catch (Exception ex) when (IsOperationsInteropError(ex))
        {
            return -4;
        }
    }

    /// <summary>
    /// JsonException is grouped with the loader errors so that bad JSON and a missing library take
    /// the same fallback path.
    /// </summary>
    private static bool IsOperationsInteropError(Exception error) =>
        error is DllNotFoundException or EntryPointNotFoundException or BadImageFormatException or JsonException;

    /// <summary>
    /// Returns only the first address of the returned JSON array, so an array of two yields the
    /// first and an empty array yields an empty string.
    /// </summary>
    public static string GetTailscaleAddress()
    {
        try
        {
            var ptr = Native.openuu_get_tailscale_addresses_json();
            if (ptr == IntPtr.Zero)
                return string.Empty;

            try
            {
                var json = Marshal.PtrToStringUTF8(ptr);
                if (json is null) return string.Empty;
                var addresses = JsonSerializer.Deserialize<string[]>(json);
                return addresses?.FirstOrDefault() ?? string.Empty;
            }
            finally
            {
                Native.openuu_free_string(ptr);
            }
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException or BadImageFormatException)
        {
            return string.Empty;
        }
    }

    /// <summary>
    /// Unlike the other static queries, this one does not catch loader exceptions, so a missing
    /// library reaches the caller.
    /// </summary>
    public static string? CheckAppUpdateJson(string request)
    {
        return WithUtf8(request, encoded =>
        {
            var ptr = Native.openuu_check_app_update_json(encoded);
            if (ptr == IntPtr.Zero)
                return null;

            try
            {
                return Marshal.PtrToStringUTF8(ptr);
            }
            finally
            {
                Native.openuu_free_string(ptr);
            }
        });
    }

    public void NotifyNetworkChange()
    {
        // Checks both the availability flag and the handle, so it also returns early after
        // disposal.
        if (!IsNativeAvailable || _runtime == IntPtr.Zero)
            return;
        Native.openuu_notify_network_change(_runtime);
    }

    public string GenerateAccessCode(bool strong = false)
    {
        // The fallback is a six-digit code from a cryptographic RNG; the upper bound is exclusive,
        // so it falls between 100000 and 999998. The same fallback covers a zero pointer or a null
        // string from the library.
        if (!IsNativeAvailable)
            return RandomNumberGenerator.GetInt32(100000, 999999).ToString();

        // This export takes no runtime, which is why the check above uses the availability flag.
        var ptr = Native.openuu_generate_access_code(strong);
        if (ptr == IntPtr.Zero)
            return RandomNumberGenerator.GetInt32(100000, 999999).ToString();

        try
        {
            return Marshal.PtrToStringUTF8(ptr) ?? RandomNumberGenerator.GetInt32(100000, 999999).ToString();
        }
        finally
        {
            Native.openuu_free_string(ptr);
        }
    }

    public (bool Ok, int MaxKbps) VideoEncodeBudget(uint windowId)
    {
        // The default result is (false, 0), which is returned with no runtime or once the export
        // is known to be missing.
        if (_runtime == IntPtr.Zero || !_hasVideoBudget)
            return default;

        try
        {
            var rc = Native.openuu_video_encode_budget(_runtime, windowId, out var maxKbps);
            // Ok is true only for return code 1. A budget above int.MaxValue turns negative after
            // the cast.
            return (rc == 1, (int)maxKbps);
        }
        catch (EntryPointNotFoundException)
        {
            _hasVideoBudget = false;
            return default;
        }
    }

    public bool SendVideoFrame(
        byte codec,
        byte flags,
        uint windowId,
        ulong timestampUs,
        ushort width,
        ushort height,
        byte[] annexBData,
        int length)
    {
        // length, not the array length, is sent as the byte count, so it must not exceed
        // annexBData.Length; zero or a negative length returns false without calling the library.
        if (_runtime == IntPtr.Zero || length <= 0)
            return false;

        // The marshaller pins the array only for this call, so the library must copy the frame
        // before returning.
        var rc = Native.openuu_send_video_frame(
            _runtime,
            codec,
            flags,
            windowId,
            timestampUs,
            width,
            height,
            annexBData,
            (nuint)length);
        return rc == 0;
    }

    public bool SendAudioFrame(
        byte codec,
        byte flags,
        byte channels,
        uint sampleRate,
        ulong timestampUs,
        byte[] data,
        int length)
    {
        // Follows the same length and return-code rules as SendVideoFrame, with channel count and
        // sample rate passed through unchanged.
        if (_runtime == IntPtr.Zero || length <= 0)
            return false;

        var rc = Native.openuu_send_audio_frame(
            _runtime,
            codec,
            flags,
            channels,
            sampleRate,
            timestampUs,
            data,
            (nuint)length);
        return rc == 0;
    }

    public void SendWindowTopologyJson(string json)
    {
        if (_runtime == IntPtr.Zero)
            return;
        // The native return code is discarded, so callers get no signal of failure.
        WithUtf8(json, ptr => Native.openuu_send_window_topology_json(_runtime, ptr));
    }

    public void SendAppListJson(string json)
    {
        if (_runtime == IntPtr.Zero)
            return;
        WithUtf8(json, ptr => Native.openuu_send_app_list_json(_runtime, ptr));
    }

    public bool SendRalnoTixExt(string kind, string payloadJson)
    {
        if (_runtime == IntPtr.Zero)
            return false;
        // Both buffers stay valid across the call; true only when the library returns 0.
        return WithUtf8(kind, kPtr => WithUtf8(payloadJson, pPtr =>
            Native.openuu_send_ralnotix_ext(_runtime, kPtr, pPtr) == 0));
    }

    public void SendNotification(
        string bundleId,
        string title,
        string subtitle,
        string body,
        ulong timestampMs)
    {
        if (_runtime == IntPtr.Zero)
            return;
        // All four text buffers stay allocated until the innermost call returns; the status code
        // is dropped.
        WithUtf8(bundleId, bPtr => WithUtf8(title, tPtr => WithUtf8(subtitle, sPtr =>
            WithUtf8(body, bodyPtr => Native.openuu_send_notification(
                _runtime,
                bPtr,
                tPtr,
                sPtr,
                bodyPtr,
                timestampMs)))));
    }

    public void SendClipboardText(string hash, string text)
    {
        if (_runtime == IntPtr.Zero)
            return;
        // The hash is sent as text alongside the clipboard string; no result is reported.
        WithUtf8(hash, hPtr => WithUtf8(text, tPtr => Native.openuu_send_clipboard_text(_runtime, hPtr, tPtr)));
    }

    public void UpdateHostDiagState(
        uint activeStreams,
        uint targetFps,
        bool dynamicResEnabled,
        bool hasScreenPermission,
        bool hasInputPermission)
    {
        if (_runtime == IntPtr.Zero)
            return;
        // A library without this export is tolerated silently, and the call's return code is
        // ignored.
        try
        {
            Native.openuu_update_host_diag_state(
                _runtime,
                activeStreams,
                targetFps,
                dynamicResEnabled,
                hasScreenPermission,
                hasInputPermission);
        }
        catch (EntryPointNotFoundException) { }
    }

    public bool DiagnoseActiveSession(Action<string> onProgress, Action<string> onResult)
    {
        if (_runtime == IntPtr.Zero)
            return false;

        // The handlers are stored before the native call so any callback fired during or after it
        // finds them.
        _activeDiagProgressHandler = onProgress;
        _activeDiagResultHandler = onResult;
        try
        {
            return Native.openuu_diagnose_active_session(
                _runtime,
                _pinnedDiagProgressCb,
                _pinnedDiagResultCb,
                IntPtr.Zero) == 0;
        }
        catch (EntryPointNotFoundException)
        {
            // A missing export reports false, like a non-zero start code; the stored handlers stay
            // in place.
            return false;
        }
    }

    public bool DiagnoseTarget(string target, ushort defaultPort, string? pin, Action<string> onProgress, Action<string> onResult)
    {
        if (_runtime == IntPtr.Zero)
            return false;

        _activeDiagProgressHandler = onProgress;
        _activeDiagResultHandler = onResult;
        try
        {
            // A null pin becomes a zero pointer, which StringToCoTaskMemUTF8 produces for null and
            // FreeCoTaskMem accepts.
            return WithUtf8(target, tPtr => WithUtf8(pin, pPtr =>
                Native.openuu_diagnose_target(
                    _runtime,
                    tPtr,
                    defaultPort,
                    pPtr,
                    _pinnedDiagProgressCb,
                    _pinnedDiagResultCb,
                    IntPtr.Zero) == 0));
        }
        catch (EntryPointNotFoundException)
        {
            return false;
        }
    }

    public void CancelDiagnosis()
    {
        if (_runtime == IntPtr.Zero)
            return;
        try
        {
            // Cancelling leaves the stored handlers in place, so any callbacks still delivered
            // keep reaching them.
            Native.openuu_cancel_diagnosis(_runtime);
        }
        catch (EntryPointNotFoundException) { }
    }

    private void OnNativeDiagProgress(nint userCtx, nint msgPtr)
    {
        // PtrToStringUTF8 returns null for a zero pointer, so a null or empty message never
        // reaches the handler.
        var message = Marshal.PtrToStringUTF8(msgPtr);
        if (!string.IsNullOrEmpty(message))
            _activeDiagProgressHandler?.Invoke(message);
    }

    private void OnNativeDiagResult(nint userCtx, nint jsonPtr)
    {
        var json = Marshal.PtrToStringUTF8(jsonPtr);
        if (!string.IsNullOrEmpty(json))
            _activeDiagResultHandler?.Invoke(json);
    }

    private void OnNativeControl(nint userCtx, nint eventJsonPtr)
    {
        // Only non-empty JSON is forwarded; the string is copied and the native pointer is left to
        // the library.
        var json = Marshal.PtrToStringUTF8(eventJsonPtr);
        if (!string.IsNullOrEmpty(json))
            ControlEventReceived?.Invoke(json);
    }

    private void OnNativeVideo(nint userCtx, byte codec, byte flags, uint windowId, ulong timestampUs, ushort width, ushort height, nint dataPtr, nuint dataLen)
    {
    }

    private void OnNativeStatus(nint userCtx, nint statusPtr)
    {
        // The status text is copied before the event fires, and empty messages are dropped.
        var message = Marshal.PtrToStringUTF8(statusPtr);
        if (!string.IsNullOrEmpty(message))
            StatusChanged?.Invoke(message);
    }

    /// <summary>
    /// Allocates a null-terminated UTF-8 copy, runs fn, and frees it in the finally even if fn
    /// throws; the pointer must not be kept beyond fn, because it is invalid once fn returns.
    /// </summary>
    private static T WithUtf8<T>(string? value, Func<nint, T> fn)
    {
        var ptr = Marshal.StringToCoTaskMemUTF8(value);
        try
        {
            return fn(ptr);
        }
        finally
        {
            Marshal.FreeCoTaskMem(ptr);
        }
    }

    public void Dispose()
    {
        // Repeated calls do nothing after the first.
        if (_disposed) return;
        _disposed = true;

        if (_runtime != IntPtr.Zero)
        {
            // The host is stopped before the runtime is destroyed, and the handle is zeroed so
            // every later instance call returns early. Event subscribers are not cleared.
            Native.openuu_stop_host(_runtime);
            Native.openuu_runtime_destroy(_runtime);
            _runtime = IntPtr.Zero;
        }

        GC.SuppressFinalize(this);
    }
}
