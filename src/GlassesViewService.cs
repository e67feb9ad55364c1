#nullable enable

using System.Drawing;
using System.Drawing.Imaging;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Runtime.Intrinsics;
using System.Runtime.Versioning;
using System.Threading.Channels;
using Link.Core.Hosts;
using Link.Core.Localization;
using Link.Core.Logs;
using Link.Core.Runtime;
using StreamJsonRpc;

namespace Link.Backend.Services;

/// <summary>Mirrors the glasses picture to the PC as a local MJPEG stream and drives its recording:
/// the button that records it, its options and the file it saved.</summary>
[SupportedOSPlatform("windows")]
public sealed class GlassesViewService : IHubService, IDisposable
{
    public sealed record ScaleOptionDto(int Scale, string Label);

    public sealed record CameraModeDto(string Id, string Label);

    public sealed record RecordingDto(
        bool IsAvailable, bool IsRecording, string Elapsed, bool WaitingForPicture, string ButtonText,
        string Hint, bool ShowsSaved, string LastFile, bool CanToggle, bool OptionsLocked, bool CameraLocked,
        bool RecordMicrophone, bool RecordCamera, bool PcSoundOn, bool CanChoosePcSound, string Camera,
        IReadOnlyList<CameraModeDto> CameraModes, string? SelectedCameraMode, string TrayLabel, string Error,
        bool NothingRecorded, bool ErrorFatal, string Blocked);

    /// <param name="Aspect">width / height; <c>EyeWidth</c>/<c>EyeHeight</c> are the per-eye size.</param>
    /// <param name="ShowsCameraModes">The camera-mode selector belongs with the camera: shown while the camera is on.</param>
    /// <param name="CameraModesPending">No choice yet because no camera mode is known: camera on, list empty.</param>
    public sealed record ViewDto(
        string State, int EyeWidth, int EyeHeight, double Aspect, int Scale,
        IReadOnlyList<ScaleOptionDto> ScaleOptions, string StreamUrl, bool WindowOpen, string Caption,
        string StatusText, string NavStatus, string? NavDot, bool ShowsCameraModes, bool CameraModesPending,
        string RecordNotice);

    public sealed record StateDto(ViewDto View, RecordingDto Recording);

    private sealed record CameraModeOption(CameraMode Mode, string? Tier);

    private readonly GlassesViewReader _reader = new("Local\\dorvivia-glasses-view");
    private readonly RecordingControl _control = new("Local\\dorvivia-recording");
    private readonly HubState _state;
    private readonly List<Channel<byte[]>> _clients = new();
    private readonly object _gate = new();

    private HttpListener? _http;
    private int _port;
    private int _streamGeneration;
    private DateTime _streamRenewedAt;
    private CancellationTokenSource? _loopCts;
    private Timer? _poll;
    private int _polling;

    private GlassesViewState _viewState;
    private int _eyeWidth, _eyeHeight;
    private int _frameWidth, _frameHeight;
    private string _lastJson = "";
    private bool _windowOpen;
    private bool _pageVisible;

    // Per-client tokens: a client superseded waiting at the gate must not move a setting it couldn't see;
    // the last one clicked wins, not the first to arrive. 0 is the CLI, which is trusted.
    private long _windowOpenSeq;

    private static readonly TimeSpan Interval = TimeSpan.FromMilliseconds(5);

    private static readonly ImageCodecInfo? s_jpeg =
        ImageCodecInfo.GetImageEncoders().FirstOrDefault(c => c.FormatID == ImageFormat.Jpeg.Guid);
    private static readonly EncoderParameters s_quality = new(1)
    {
        Param = { [0] = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, 92L) },
    };

    // The 1 ms timer resolution the picture loop switches to while it runs.
    [DllImport("winmm.dll")] private static extern uint timeBeginPeriod(uint period);
    [DllImport("winmm.dll")] private static extern uint timeEndPeriod(uint period);

    // Kept apart from the view: an unreachable runtime must not hide a running recording. Null means the
    // system's answer failed, not the runtime answered no.
    private RecordingStatus? _status;
    private bool _isRecording;
    private bool _isAvailable;
    private bool _pcSoundOptional;
    private bool _isPreviewSupported;
    private bool _waitingForPicture;
    private bool _nothingRecorded;
    private bool _optionsLocked;
    private long _startPendingUntil;      // Environment.TickCount64 up to which the start click isn't re-sent
    private long _firstFrameAt;           // when the first frame arrived, for an elapsed that matches
    private const long PreviewGraceMs = 5000;
    private long _sessionSeenAt;          // Environment.TickCount64 of the last sighting; 0 = unseen since boot
    private bool _glassesPresent;
    private bool _inXr;
    private string _elapsed = "";
    private RecordingCamera _camera;

    private bool _recordMicrophone;
    private bool _recordCamera;
    private bool _recordPcSound = true;
    private CameraMode? _cameraModeChoice;    // the user's pick; null → the camera's current frame
    private CameraModeOption? _selectedCameraMode;
    private string _lastFile = "";
    private string _error = "";
    private string _recordSource = "other";

    public GlassesViewService(HubState state)
    {
        _state = state;
        _reader.Scale = Math.Clamp(state.Settings.GlassesViewScale, 1, MaxScale);
        _recordMicrophone = state.Settings.RecordMicrophone;
        _recordCamera = state.Settings.UseCamera;
        _recordPcSound = state.Settings.RecordPcSound;
    }

    /// <summary>The state changed: the capture page lists files, and the tray must follow a running
    /// recording.</summary>
    internal event Action? RecordingChanged;
    public bool IsRecording { get { lock (_gate) { return _isRecording; } } }

    [JsonRpcMethod("glassesView.state")]
    public StateDto GetState() { lock (_gate) return Build(); }

    [JsonRpcMethod("glassesView.setWindowOpen")]
    public StateDto SetWindowOpen(bool open, long seq = 0)
    {
        lock (_gate)
        {
            // A superseded call waiting at the gate must not undo a newer one.
            if (seq != 0 && seq < _windowOpenSeq) return Build();
            if (seq != 0) _windowOpenSeq = seq;
            _windowOpen = open;
        }
        // Poll before Push(): the answer has to describe the click that was just made.
        PollRecording();
        Push();
        lock (_gate) return Build();
    }

    /// <summary>Whether someone is actually looking at the stream.</summary>
    [JsonRpcMethod("glassesView.setPageVisible")]
    public StateDto SetPageVisible(bool visible)
    {
        lock (_gate) _pageVisible = visible;
        PollRecording();
        Push();
        lock (_gate) return Build();
    }

    [JsonRpcMethod("glassesView.setScale")]
    public StateDto SetScale(int scale)
    {
        scale = Math.Clamp(scale, 1, MaxScale);
        lock (_gate) _reader.Scale = scale;
        if (_state.Settings.GlassesViewScale != scale)
        {
            _state.Settings.GlassesViewScale = scale;
            _state.SaveSettings();
        }
        lock (_gate) return Build();
    }

    // --- picture -------------------------------------------------------------------------------

    public void Start()
    {
        try
        {
            // The free port is found, released and then reopened by the listener; starting it can
            // still fail, which leaves the stream off while recording keeps polling.
            _port = FreePort();
            _http = new HttpListener();
            _http.Prefixes.Add($"http://127.0.0.1:{_port}/");
            _http.Start();
            _ = AcceptLoop(_http);
        }
        catch (Exception ex)
        {
            HubLog.Write("glassesView", $"stream server failed: {ex.Message}");
            _http = null;
        }
        // The recording poll starts even without a stream server, every 500 ms.
        _poll = new Timer(_ => PollRecording(), null, 0, 500);
        L.LanguageChanged += Push;
    }

    private static int FreePort()
    {
        // Lets the system pick a free loopback port.
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        var p = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return p;
    }

    private async Task AcceptLoop(HttpListener http)
    {
        while (http.IsListening)
        {
            HttpListenerContext ctx;
            try { ctx = await http.GetContextAsync(); }
            catch { break; }
            if (ctx.Request.Url?.AbsolutePath == "/glasses.mjpg")
                _ = Serve(ctx);
            else
            {
                ctx.Response.StatusCode = 404;
                ctx.Response.Close();
            }
        }
    }

    private async Task Serve(HttpListenerContext ctx)
    {
        // Capacity 1 with DropOldest: a slow client only ever gets the newest frame, and the
        // picture loop's TryWrite never waits on it.
        var client = Channel.CreateBounded<byte[]>(new BoundedChannelOptions(1)
        {
            FullMode = BoundedChannelFullMode.DropOldest,
        });
        HttpListenerResponse res;
        // The client is registered and the loop started under the gate, so a finishing loop cannot
        // see an empty list and stop while this client joins.
        lock (_gate)
        {
            _clients.Add(client);
            EnsureLoop();
        }
        res = ctx.Response;
        try
        {
            res.StatusCode = 200;
            res.ContentType = "multipart/x-mixed-replace; boundary=frame";
            res.SendChunked = true;
            res.Headers["Cache-Control"] = "no-cache";
            var body = res.OutputStream;

            await foreach (var jpeg in client.Reader.ReadAllAsync())
            {
                var head = System.Text.Encoding.ASCII.GetBytes(
                    $"--frame\r\nContent-Type: image/jpeg\r\nContent-Length: {jpeg.Length}\r\n\r\n");
                await body.WriteAsync(head);
                await body.WriteAsync(jpeg);
                await body.WriteAsync("\r\n"u8.ToArray());
                await body.FlushAsync();
            }
        }
        catch { /* the client went away mid-frame */ }
        finally
        {
            bool renew;
            lock (_gate)
            {
                _clients.Remove(client);
                if (_clients.Count == 0) StopLoop();
                // Someone is still watching but the last stream dropped (e.g. a page reload): ask the page
                // to reconnect. With nobody watching, ending the stream is the point.
                renew = _clients.Count == 0 && Watching;
            }
            // Abort, not Close: the connection is dropped without finishing the chunked body.
            try { res.Abort(); } catch { }
            // Run after the lock is released, since RenewStream takes the gate itself and then
            // awaits.
            if (renew) _ = RenewStream();
        }
    }

    /// <summary>Points the watcher at a fresh stream, at most once a second.</summary>
    private async Task RenewStream()
    {
        TimeSpan wait;
        // The next renewal is allowed one second after the last one; a negative wait means it is
        // already allowed.
        lock (_gate) wait = _streamRenewedAt.AddSeconds(1) - DateTime.UtcNow;
        if (wait > TimeSpan.Zero) await Task.Delay(wait);
        lock (_gate)
        {
            // Someone reconnected meanwhile, or nobody is watching any more.
            if (_clients.Count > 0 || !Watching) return;
            // The generation goes into the stream URL's query string, so the page gets a new URL
            // and reconnects even though the path stays the same.
            ++_streamGeneration;
            _streamRenewedAt = DateTime.UtcNow;
        }
        HubLog.Write("glassesView", "the picture stream dropped with someone watching: asking the page to reconnect");
        Push();
    }

    private void EnsureLoop()
    {
        // At most one picture loop: a second client reuses the running one.
        if (_loopCts != null) return;
        _loopCts = new CancellationTokenSource();
        var token = _loopCts.Token;
        _ = Task.Run(() => LoopAsync(token));
    }

    /// <summary>
    /// The token is cancelled and dropped under the caller's gate; the loop notices at its next
    /// tick and runs its own cleanup.
    /// </summary>
    private void StopLoop() { _loopCts?.Cancel(); _loopCts = null; }

    private async Task LoopAsync(CancellationToken token)
    {
        using var tick = new PeriodicTimer(Interval);
        timeBeginPeriod(1); // 5 ms ticks need a finer timer than the default 15.6 ms
        try
        {
            // WaitForNextTickAsync throws once the token is cancelled, which the catch below
            // absorbs.
            while (!token.IsCancellationRequested && await tick.WaitForNextTickAsync(token))
                Tick();
        }
        catch (OperationCanceledException) { }
        finally
        {
            // Paired with timeBeginPeriod above, on every way out of the loop.
            timeEndPeriod(1);
            lock (_gate)
                if (_clients.Count == 0 && _viewState != GlassesViewState.Unavailable)
                    // The loop owned the state while it ran; with nobody left it must not stay forever.
                    _viewState = GlassesViewState.Paused;
            Push();
        }
    }

    private void Tick()
    {
        GlassesViewState state;
        GlassesViewFrame? frame;
        bool eyeChanged;
        try
        {
            // A throwing reader counts as an unavailable runtime for this tick rather than ending
            // the loop.
            state = _reader.Poll(out frame);
            eyeChanged = _reader.EyeWidth != _eyeWidth || _reader.EyeHeight != _eyeHeight;
            if (eyeChanged) { _eyeWidth = _reader.EyeWidth; _eyeHeight = _reader.EyeHeight; }
        }
        catch { state = GlassesViewState.Unavailable; frame = null; eyeChanged = false; }

        if (frame != null)
        {
            byte[] jpeg;
            try { jpeg = Encode(frame); }
            catch (Exception ex) { HubLog.Write("glassesView", $"encode failed: {ex.Message}"); jpeg = []; }
            // An empty array means encoding failed, and the frame is skipped for every client.
            if (jpeg.Length > 0) lock (_gate)
            {
                // The frame's own size can change while the per-eye size stays the same; either
                // change alters the aspect, so both trigger a push.
                if (_frameWidth != frame.Width || _frameHeight != frame.Height)
                { _frameWidth = frame.Width; _frameHeight = frame.Height; eyeChanged = true; }
                foreach (var c in _clients) c.Writer.TryWrite(jpeg);
            }
        }

        bool changed;
        lock (_gate)
        {
            // Push is called only on a change, and outside the gate, since Push takes the gate
            // itself.
            changed = state != _viewState || eyeChanged;
            _viewState = state;
        }
        if (changed) Push();
    }

    private const int MaxScale = 3;

    private static byte[] Encode(GlassesViewFrame f)
    {
        using var bmp = new Bitmap(f.Width, f.Height, PixelFormat.Format32bppRgb);
        var bits = bmp.LockBits(new Rectangle(0, 0, f.Width, f.Height), ImageLockMode.WriteOnly,
            PixelFormat.Format32bppRgb);
        try
        {
            // R8G8B8A8 → B8G8R8A8, 4 pixels per instruction. Rows are converted one at a time, each at
            // its own stride.
            var shuffle = Vector128.Create((byte)2, 1, 0, 3, 6, 5, 4, 7, 10, 9, 8, 11, 14, 13, 12, 15);
            var opaque = Vector128.Create(0xFF000000u).AsByte();
            unsafe
            {
                fixed (byte* src0 = f.Pixels)
                    for (var y = 0; y < f.Height; y++)
                    {
                        // The source row starts at its own stride, which can be wider than Width *
                        // 4; stepping by Width alone would shear the picture.
                        var src = src0 + (long)y * f.Stride;
                        var dst = (byte*)bits.Scan0 + (long)y * bits.Stride;
                        var x = 0;
                        // Four pixels are 16 bytes, one Vector128: the shuffle swaps bytes 0 and 2
                        // of each pixel, and OR-ing 0xFF000000 per pixel forces alpha opaque.
                        for (; x + 4 <= f.Width; x += 4, src += 16, dst += 16)
                            Vector128.Store(
                                Vector128.Shuffle(Vector128.Load(src), shuffle)
                                | opaque, dst);
                        // The leftover 0 to 3 pixels of a row whose width isn't a multiple of 4,
                        // done one at a time: a 1282-wide row runs 320 vector steps and then 2
                        // scalar pixels.
                        for (; x < f.Width; x++, src += 4, dst += 4)
                        {
                            dst[0] = src[2]; dst[1] = src[1]; dst[2] = src[0]; dst[3] = 0xFF;
                        }
                    }
            }
        }
        finally { bmp.UnlockBits(bits); }

        // Only a starting capacity for the stream: for 1920×1080 that is 518,400 bytes, and the
        // stream grows past it if the JPEG is larger.
        using var ms = new MemoryStream(f.Width * f.Height / 4);
        // With the JPEG encoder found, the picture is saved at quality 92; without it the
        // library's default JPEG settings apply.
        if (s_jpeg != null) bmp.Save(ms, s_jpeg, s_quality);
        else bmp.Save(ms, ImageFormat.Jpeg);
        return ms.ToArray();
    }

    // --- recording -------------------------------------------------------------------------------

    // Someone looks at the picture: the window is open or the page is visible.
    private bool Watching => _windowOpen || _pageVisible;

    /// <summary>
    /// An empty string means a start is allowed; "glasses" and "xr" name what is missing, with
    /// glasses checked first.
    /// </summary>
    private string RecordBlocked => _isRecording ? ""
        : !_glassesPresent ? "glasses" : _inXr ? "" : "xr";

    /// <summary>The camera is still opening: no recording starts until it has.</summary>
    private bool CameraOpening => _recordCamera && _camera == RecordingCamera.Opening;

    /// <summary>Camera options stay fixed while recording or while the camera opens.</summary>
    private bool CameraLocked => _optionsLocked || CameraOpening;
    /// <summary>
    /// A stop is always allowed while recording, but a start waits until the camera has finished
    /// opening.
    /// </summary>
    private bool CanToggle => _isAvailable && (_isRecording || !CameraOpening);

    /// <summary>The camera is wanted: on, and either recording or previewed.</summary>
    private bool WantsCamera => _recordCamera && (_isRecording || _isPreviewSupported);

    private bool ShowsCamera => WantsCamera &&
        (_camera == RecordingCamera.CaptureCard || !_isPreviewSupported);

    /// <summary>
    /// When the runtime doesn't let PC sound be left out, it is reported as on whatever the user
    /// set.
    /// </summary>
    private bool PcSoundOn => _recordPcSound || (_isAvailable && !_pcSoundOptional);
    private bool CanChoosePcSound => !_optionsLocked && (!_isAvailable || _pcSoundOptional);

    private static CameraModeOption[] OfferCameraModes(CameraMode[] modes, bool all)
    {
        static ulong Px(CameraMode m) => (ulong)m.Width * m.Height;
        static bool SixteenNine(CameraMode m) => (ulong)m.Width * 9 == (ulong)m.Height * 16;

        // A frame under 720p is out of the picker.
        var offer = modes.Where(m => m.Height >= 720).ToArray();
        // The 720-line cut only narrows the list when something meets it; with no modes at or
        // above 720 lines, all of them are offered.
        if (offer.Length == 0) offer = modes; // every mode is below it: offer what there is
        if (offer.Length == 0) return [];     // no modes at all

        // The recommendation is 1080p, else the largest 16:9 frame up to it, else the largest frame.
        var recommended = offer.FirstOrDefault(m => m.Width == 1920 && m.Height == 1080) ??
                          offer.Where(m => SixteenNine(m) && Px(m) <= 1920UL * 1080).MaxBy(Px) ??
                          offer.MaxBy(Px)!;
        var best = offer.MaxBy(Px)!; // the largest frame
        // The smooth tier is 1280×720 if offered, else the smallest frame offered.
        var smooth = offer.FirstOrDefault(m => m.Width == 1280 && m.Height == 720) ?? offer.MinBy(Px)!;

        // One mode can be more than one tier; the first match wins, so a 1080p mode that is also
        // the largest is labelled recommended.
        string? Tier(CameraMode m) =>
            m == recommended ? "glassesView.cameraMode.recommended" :
            m == best ? "glassesView.cameraMode.best" :
            m == smooth ? "glassesView.cameraMode.smooth" : null;

        // A developer sees every mode the device advertises; everyone else the three tiers.
        var shown = all
            ? modes
            : new[] { best, recommended, smooth }.Distinct().ToArray();
        return shown.OrderByDescending(Px)
            .Select(m => new CameraModeOption(m, Tier(m)))
            .ToArray();
    }

    /// <summary>The label shows the size, its shape when the ratio is small, and the tier.</summary>
    private static string ModeLabel(CameraModeOption o)
    {
        uint a = o.Mode.Width, b = o.Mode.Height;
        while (b != 0) (a, b) = (b, a % b);
        var (w, h) = (o.Mode.Width / a, o.Mode.Height / a);
        // The shape is shown only when it reduces to small numbers, e.g. 4:3 or 21:9; 1366×768
        // reduces to 683:384 and shows none.
        var shape = w <= 21 && h <= 21 ? $" · {w}:{h}" : "";
        var core = $"{o.Mode.Width}×{o.Mode.Height}{shape}";
        return o.Tier is null ? core : $"{core} · {L.T(o.Tier)}";
    }

    private CameraMode? RequestedCameraMode =>
        _cameraModeChoice is { } c && (_cameraModes.Length == 0 || _cameraModes.Any(o => o.Mode == c))
            ? c
            : null;

    private CameraMode[] _rawCameraModes = [];
    private CameraModeOption[] _cameraModes = [];
    private void UpdateCameraModes(CameraMode[]? modes, CameraMode? frame)
    {
        modes ??= [];
        _rawCameraModes = modes;
        _cameraModes = OfferCameraModes(modes, _state.IsDeveloper);
        var want = RequestedCameraMode ?? frame;
        // If neither the choice nor the current frame is offered, the previous selection stays.
        _selectedCameraMode = _cameraModes.FirstOrDefault(o => o.Mode == want) ?? _selectedCameraMode;
        // The options were rebuilt as new objects, so a kept selection is swapped for the new
        // option with the same mode, or dropped if none has it.
        if (_selectedCameraMode != null && !_cameraModes.Contains(_selectedCameraMode))
            _selectedCameraMode = _cameraModes.FirstOrDefault(o => o.Mode == _selectedCameraMode.Mode);
    }

    private void PollRecording()
    {
        // Polls come from the 500 ms timer and from every RPC call; one that overlaps a running
        // poll is dropped rather than queued.
        if (Interlocked.Exchange(ref _polling, 1) == 1) return;
        try
        {
            var now = Environment.TickCount64;
            // 0 means no session seen since boot, so inXr stays false until the first sighting.
            if (_state.Health.SessionActive) _sessionSeenAt = now;
            // Counts as in XR until the session has been gone for the grace period.
            var inXr = _sessionSeenAt > 0 && now - _sessionSeenAt < PreviewGraceMs;
            var glassesPresent = _state.Health.Glasses != null;

            lock (_gate)
            {
                (_glassesPresent, _inXr) = (glassesPresent, inXr);
                RecordingStatus? s;
                // The camera previews only while someone watches in XR; a recording needs no watcher.
                try { s = _control.Poll((_recordCamera && Watching) && inXr, RequestedCameraMode); _isPreviewSupported = s is not null && _control.PreviewSupported; _pcSoundOptional = s is not null && _control.PcSoundOptional; _camera = s?.Camera ?? RecordingCamera.None; UpdateCameraModes(s?.CameraModes, s?.CameraFrame); }
                catch { s = null; _isPreviewSupported = false; _pcSoundOptional = false; }
                _isAvailable = s != null;
                var wasRecording = _isRecording;
                _isRecording = s?.Recording == true;
                // Once the runtime reports recording, the start click is confirmed, and the 3 s
                // lock window from ToggleRecording is no longer needed.
                if (_isRecording) _startPendingUntil = 0;
                // Between the start click and the recording's own flag, the options stay locked.
                _optionsLocked = _isRecording || Environment.TickCount64 < _startPendingUntil;
                // Each new recording starts its timer afresh from its own first frame.
                if (_isRecording && !wasRecording) _firstFrameAt = 0;
                // The elapsed time counts from the first recorded frame, not from the click, so
                // the time waiting for a picture is left out.
                if (_isRecording && _firstFrameAt == 0 && s!.Frames > 0) _firstFrameAt = Environment.TickCount64;
                // Until the first frame arrives, the recording waits for a picture.
                _waitingForPicture = _isRecording && _firstFrameAt == 0;
                _elapsed = !_isRecording ? "" : _waitingForPicture
                    ? L.T("recording.waiting")
                    : Format(Environment.TickCount64 - _firstFrameAt);
                if (_isRecording) _nothingRecorded = false;
                // Judged when the recording ends: one that stopped without frames recorded nothing.
                else if (wasRecording && s != null) _nothingRecorded |= s.Frames == 0;
                if (s != null)
                {
                    _error = s.Error;
                    // The saved file is taken when a recording has just ended, or when the runtime
                    // reports a different path than last time; a path no longer on disk shows as
                    // none.
                    if (!s.Recording && (wasRecording || _status?.Path != s.Path))
                        _lastFile = File.Exists(s.Path) ? s.Path : "";
                }
                // Usage events for the start and the end of a recording.
                if (_isRecording && !wasRecording) TrackRecordingStart();
                else if (!_isRecording && wasRecording) TrackRecordingEnd(s);

                // Kept even when null, so the next poll's path comparison sees a failed answer as
                // a change.
                _status = s;
            }
            Push();
        }
        catch (Exception ex) { HubLog.Write("glassesView", $"recording poll failed: {ex.Message}"); }
        finally { Interlocked.Exchange(ref _polling, 0); }
    }

    private static string Format(long ms)
    {
        // Negative spans become 0; under an hour the text is m:ss padded, e.g. 754,000 ms gives
        // "12:34", and 3,723,000 ms gives "1:02:03".
        var t = TimeSpan.FromMilliseconds(Math.Max(0, ms));
        return t.TotalHours >= 1 ? t.ToString(@"h\:mm\:ss") : t.ToString(@"mm\:ss");
    }

    private void TrackRecordingStart()
    {
        _state.Analytics?.Event("capture:recording_start", new System.Text.Json.Nodes.JsonObject
        {
            ["source"] = _recordSource,
            ["has_mic"] = _recordMicrophone,
            ["has_pc_audio"] = PcSoundOn,
            ["is_mixed"] = _recordCamera,
        });
    }

    private void TrackRecordingEnd(RecordingStatus? s)
    {
        // The result is one of ok / error / nothing_recorded.
        string result;
        var code = "";
        // A null status means the runtime did not answer when the end was seen, reported as an
        // error.
        if (s is null) { result = "error"; code = "runtime_gone"; }
        else if (s.Frames == 0) result = "nothing_recorded";
        else if (!string.IsNullOrWhiteSpace(s.Error))
        {
            result = "error";
            code = s.Error.Contains("encoder stopped answering", StringComparison.OrdinalIgnoreCase)
                ? "encoder_hang"
                : s.Error.Contains("camera", StringComparison.OrdinalIgnoreCase) ? "camera_stopped" : "other";
        }
        else result = "ok";

        var props = new System.Text.Json.Nodes.JsonObject
        {
            ["duration_s"] = _firstFrameAt == 0 ? 0 : (int)((Environment.TickCount64 - _firstFrameAt) / 1000),
            ["result"] = result,
        };
        if (code.Length > 0) props["error_code"] = code;
        try { if (s != null && File.Exists(s.Path)) props["size_mb"] = Math.Round(new FileInfo(s.Path).Length / 1_048_576.0, 1); }
        catch (IOException) { }
        _state.Analytics?.Event("capture:recording_end", props, isError: result == "error");
    }

    [JsonRpcMethod("recording.toggle")]
    public StateDto ToggleRecording(string? source = null)
    {
        lock (_gate)
        {
            // The source is only taken on a start; a stop click keeps the source that started the
            // recording.
            if (!_isRecording) _recordSource = source ?? "capture_page";
            if (_isRecording)
                _control.Stop();
            else
            {
                if (RecordBlocked.Length > 0 || !CanToggle) return Build();
                // Until the runtime confirms a start, a repeated click is the same click.
                if (Environment.TickCount64 < _startPendingUntil) return Build();
                if (_control.Start(_recordMicrophone, _recordCamera, _recordPcSound))
                { _error = ""; _startPendingUntil = Environment.TickCount64 + 3000; }
            }
        }
        // The answer carries the runtime's reply to the click.
        PollRecording();
        lock (_gate) return Build();
    }

    /// <summary>One call sets any of the recording options; the settings are saved once.</summary>
    [JsonRpcMethod("recording.set")]
    public StateDto SetOptions(bool? microphone = null, bool? camera = null, bool? pcSound = null, string? cameraMode = null)
    {
        bool changed = false;
        lock (_gate)
        {
            // Microphone and PC sound lock while recording or a start is pending; the camera also
            // locks while it opens.
            if (microphone is { } m && !_optionsLocked && m != _recordMicrophone) { _recordMicrophone = m; _state.Settings.RecordMicrophone = m; changed = true; }
            if (camera is { } v && !CameraLocked && v != _recordCamera) { _recordCamera = v; _state.Settings.UseCamera = v; changed = true; }
            if (pcSound is { } p && !_optionsLocked && p != _recordPcSound) { _recordPcSound = p; _state.Settings.RecordPcSound = p; changed = true; }
            // A preference does not change a recording already running; the next one asks again.
            if (cameraMode != null && !CameraLocked && CameraMode.Parse(cameraMode) is { } mode) _cameraModeChoice = mode;
        }
        // Saved outside the gate, and only when at least one option really changed.
        if (changed) _state.SaveSettings();
        // The answer carries the runtime's reply to the change.
        PollRecording();
        lock (_gate) return Build();
    }

    [JsonRpcMethod("recording.lastFile")]
    public string? LastFile() { lock (_gate) return _lastFile.Length > 0 ? _lastFile : null; }

    // --- DTO → wire ----------------------------------------------------------------------------

    private StateDto Build()
    {
        // The per-eye size is divided by the scale, e.g. 1920×1080 at scale 3 gives 640×360; with
        // no size known yet, the label carries no numbers.
        string Label(int scale, string key) => _eyeWidth <= 0 ? L.T(key) : L.F($"{key}Px", _eyeWidth / scale, _eyeHeight / scale);

        var state = _viewState switch
        {
            GlassesViewState.Showing => "showing",
            GlassesViewState.Paused => "paused",
            GlassesViewState.NoImageRetrieved => "noPicture",
            _ => "noRuntime",
        };
        var hasOverlay = _viewState is GlassesViewState.Showing or GlassesViewState.Paused;

        var caption = L.T(_viewState == GlassesViewState.Paused ? "glassesView.captionPaused"
            : ShowsCamera ? "glassesView.captionFirstPerson"
            : !WantsCamera ? "glassesView.caption"
            : _camera == RecordingCamera.GlassesAvf ? "glassesView.captionNoCamera"
            : "glassesView.captionOpening");

        var empty = _viewState switch
        {
            GlassesViewState.Showing => "",
            GlassesViewState.Paused => "",
            _ => L.T("glassesView.empty"),
        };

        var navStatus = _isRecording ? L.F("recording.nav", _elapsed) : !Watching ? L.T("glassesView.nav.closed") : _viewState switch
        {
            GlassesViewState.Showing => L.T("glassesView.nav.showing"),
            GlassesViewState.Paused => L.T("glassesView.nav.paused"),
            GlassesViewState.NoImageRetrieved => L.T("glassesView.nav.noPicture"),
            _ => L.T("glassesView.nav.noRuntime"),
        };
        // The dot beside the nav entry: absent when nobody is watching.
        var navDot = _isRecording ? "recording"
            : !Watching ? null
            : _viewState == GlassesViewState.Showing ? "live"
            : "waiting";

        var status = !_isAvailable ? L.T("recording.unavailable")
            : _error.Length > 0 ? RecordingErrorText.Describe(_error)
            : _nothingRecorded && !_isRecording ? L.T("recording.nothing")
            : ShowsSaved ? L.F("recording.saved", Path.GetFileName(_lastFile))
            : "";
        // Both unavailable and without a picture, the view shows no status line, since the
        // empty-state text already covers it.
        var recordNotice = !_isAvailable && !hasOverlay ? "" : status;

        var aspect = _frameWidth > 0 && _frameHeight > 0
            ? (double)_frameWidth / _frameHeight
            : _eyeWidth > 0 && _eyeHeight > 0 ? (double)_eyeWidth / _eyeHeight : 1.6;

        var options = new List<ScaleOptionDto>
        {
            new(1, Label(1, "glassesView.scale.full")),
            new(2, Label(2, "glassesView.scale.half")),
            new(3, Label(3, "glassesView.scale.third")),
        };

        var buttonText = !_isRecording ? L.T("recording.start")
            : _waitingForPicture ? L.T("recording.stopWaiting")
            : L.F("recording.stop", _elapsed);

        return new StateDto(new ViewDto(state, _eyeWidth, _eyeHeight, aspect, _reader.Scale, options,
            _http != null ? $"http://127.0.0.1:{_port}/glasses.mjpg?g={_streamGeneration}" : "",
            _windowOpen, caption, empty, navStatus, navDot,
            _recordCamera, _recordCamera && _cameraModes.Length == 0, recordNotice),
            new RecordingDto(_isAvailable, _isRecording, _elapsed, _waitingForPicture, buttonText,
                status, ShowsSaved, _lastFile, CanToggle, _optionsLocked, CameraLocked, _recordMicrophone, _recordCamera,
                PcSoundOn, CanChoosePcSound, _camera.ToString().ToLowerInvariant(),
                _cameraModes.Select(o => new CameraModeDto(o.Mode.ToString(), ModeLabel(o))).ToList(),
                _selectedCameraMode?.Mode.ToString(),
                _isRecording ? L.F("recording.trayStop", _elapsed) : L.T("recording.trayStart"),
                _error.Length > 0 ? RecordingErrorText.Describe(_error) : "",
                _nothingRecorded && !_isRecording,
                RecordingErrorText.IsFatal(_error),
                RecordBlocked));
    }

    // --- wire ----------------------------------------------------------------------------------

    private void Push()
    {
        StateDto dto;
        lock (_gate)
        {
            dto = Build();
            // Only a changed state is sent.
            var json = System.Text.Json.JsonSerializer.Serialize(dto);
            // Serialized under the gate so that two pushes cannot both send the same state or step
            // over each other's last sent text.
            if (json == _lastJson) return;
            _lastJson = json;
        }
        // The notification and event are raised outside the gate, so handlers that call back into
        // this service don't deadlock.
        _state.Server.Notify("glassesView.changed", dto);
        RecordingChanged?.Invoke();
    }

    private bool ShowsSaved => _isAvailable && _error.Length == 0 && !_isRecording && _lastFile.Length > 0;

    public void Dispose()
    {
        L.LanguageChanged -= Push;
        _poll?.Dispose();
        // Stopping the loop also restores the system timer resolution in its finally block.
        lock (_gate) StopLoop();
        try { _http?.Stop(); } catch { }
        _reader.Dispose();
        _control.Dispose();
    }
}
