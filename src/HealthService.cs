using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Versioning;
using System.Threading;
using Link.Core.Glasses;
using Link.Core.Health;
using StreamJsonRpc;

namespace Link.Backend.Services;

/// <summary>
/// Bekämpa лупа здоровья:
///   - <b>health.get</b> — текущий снимок (то, что страница рисует на первом кадре);
///   - <b>health.refresh</b> — перемерить по запросу { "Нажмите „Сканировать" }` ($ 17.3 — вручную);
///   - события <b>health.changed</b> — сервер сам пушит при изменении,
///     а не ждет опроса.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class HealthService : IHubService, IDisposable
{
    private readonly HubState _state;
    System.Threading.Timer?                    _timer;
    HealthSnapshot?                   _last;
    int _pushing;

    public HealthService(HubState state) { _state = state; }

    // DTO — выключенный проброс Core- Что такого-то обещал Core.

    /// <summary>Одно состояние болезни на проводе.</summary>
    public sealed record HealthStateDto(
        string Code,                            // Показать, что страница показывает.
        string Level,                  // ok · info · warning · error — страница красится по этому.
        string Repair,
        DateTime Since,
        IReadOnlyList<string> Args,
        string Short,                  /* Короткое имя болезни — первая строчка и строка.*/
        string Message,                    /* Полное человеческое описание — раскрытие по клику.       */
        string? Action,                    // Короткий хвост под «исправляем сами», когда он понятен.
        bool IsProblem);                   /* Страница красит шесть по этому флагу.*/

    /// <summary>
    /// Level goes out in lower case, so Warning becomes "warning". Repair keeps its enum name
    /// unchanged.
    /// </summary>
    public static HealthStateDto Dto(HealthState s) => new(
        s.Code, s.Level.ToString().ToLowerInvariant(), s.Repair.ToString(),
        s.Since, s.Args, s.Short, s.Message, s.Action, s.IsProblem);

    /// <summary>Всё это, что страница рисует в разделе «Очки» — одним снимком.</summary>
    public sealed record GlassesDto(
        int Vid, int Pid, string? Name, string Driver, int? ErrorCode,
        // Что мы про очки знаем — `null`, если они не из нашего каталога (кроме Supported). (4.D.1/3)
        string? ModelName, bool? Supported, string? Note, string? Tracking);

    public sealed record HealthSnapshot(
        HealthStateDto State,                   // Главное — ровно одна строка, уже без дубля в статусе.      
        GlassesDto? Glasses,                  /* Очки — собираются из двух мест, их увязываем в одном снимке.*/
        bool FirmwareOld,
        bool NoDirectMode, bool DirectMode, bool HeadMounted,
        /* Whether some runtime client (OpenXR/OpenVR) is active. (4.A.3) */
        bool SessionActive,
        /*Если сейчас идёт предупреждение о переходе в 2D показывает, когда. (3.B.3)*/
        DateTime? FallbackTo2dAt,
        /*На каком панели запущены очки сейчас — чтобы говорить точно (4.D.3, knock-out #3).*/
        PanelModeDto? PanelMode,
        IntegratedPortDto? IntegratedPort,
        /* Так-же no-direct — но в этом момент это графический run (#4.). Разблокирует верификацию HAGS vs SDD.*/
        bool GpuNoDirectMode,
        /*Окно, которое сейчас активно — `null`, если `auto` его не видит (`#5.B.1/3`).*/
        string? ActiveApp,
        // We determined directly with the mode at least once since the start, but in this moment — no.  
        // Ставит страницу «Верификацию» без то, что вы увидите 'true' /и/ 'false' подряд. (4.C.3)        
        string? DirectModeProbe,
        string? Hags);

    /// <summary>Текущее окгам в очках (#4.8.3, крушение #3).</summary>
    public sealed record PanelModeDto(int Width, int Height, int Hz);

    /// <summary>Порт очков и дискретной видеосистемы (#5.B).</summary>
    public sealed record IntegratedPortDto(string? Glasses, string? Discrete);

    /// We collect a snapshot of everything the page is displayed. We think about how to do it right: 'Health' knows the diagnostics, 'GlassesRegistry' knows which glasses fell off.
    /// We tie them together by VID/PID — so that one «scan» and NEXT « scan » will give the same identified.
    public HealthSnapshot Snapshot()
    {
        var h = _state.Health;
        var usb = h.Glasses;

        GlassesDto? glasses = null;
        if (usb != null)
        {
            // Client by VID/PID from the catalogue. A catalogue is a dictionary of names, not an acceptance gate:
            // unknown glasses will still live on 3DOF.
            var model = GlassesCatalog.Lookup(usb.Pid);
            // Glasses stays null when Health reports no USB glasses, so the page gets no glasses
            // block at all.
            glasses = new GlassesDto(usb.Vid, usb.Pid, usb.Name, usb.Driver, usb.ErrorCode,
                model?.Name,
                // `supported` is not «Normal», but «Normal and allowed here and now». (#4.D.1, 5)
                // Such a string lets you explain the beta «do not fix the glass itself.»
                //
                // Only an explicit false means no; a missing model or missing knowledge is not a refusal. (#4.D.2)
                !(model?.Supported == false) && BetaGlassesSupport.Allows(usb.Pid),
                model?.Note,
                model?.Tracking switch
                {
                    /* Hands are glasses with 6DOF head and our camera tracking. It is found out about the model, and not about HMDHand: 
			 * the USB describer does not say "camera" to the hand controllers. */
                    GlassesTracking.SixDof      => "6dof-hands",
                    GlassesTracking.Rotational3 => "3dof-native",
                    GlassesTracking.Rotational0 => "3dof",
                    /* If the model is not known, we do not claim anything — the line is hidden on the page. */
                    _ => null,
                });
        }
        (int Width, int Height, int Hz)? panelMode = h.PanelMode;
        (string? Glasses, string? Discrete)? integratedPort = h.IntegratedPort;
        return new HealthSnapshot(
            Dto(_state.Recovery?.Present(h.Current) ?? h.Current),   // лечащаяся болезнь не врёт в подробностях
            glasses,
            h.FirmwareOld, h.NoDirectMode, h.DirectMode, h.HeadMounted,
            h.SessionActive, h.FallbackTo2dAt,
            panelMode is null ? null : new PanelModeDto(panelMode.Value.Width, panelMode.Value.Height, panelMode.Value.Hz),
            integratedPort is null ? null : new IntegratedPortDto(integratedPort.Value.Glasses, integratedPort.Value.Discrete),
            h.GpuNoDirectMode,
            h.ActiveApplicationName,
            h.DirectModeProbe,
            h.HagsAdvice);
    }

    /// <summary>Что страница просит первым кадром.</summary>
    [JsonRpcMethod("health.get")]
    public HealthSnapshot Get() => Snapshot();

    /// <summary>"Нажмите „Сканировать"" — перемерить по запросу и вернуть уже новый снимок,
    /// чтобы страница всё-таки не дергала `get` отдельным запросом.</summary>
    [JsonRpcMethod("health.refresh")]
    public HealthSnapshot Refresh() { _state.Health.Refresh(); return Snapshot(); }

    /// <summary>Журнал переходов — для отладки и друзей, которых ведут по поверхности руками.
    /// (Ред. 1.3.)</summary>
    [JsonRpcMethod("health.history")]
    public IReadOnlyList<HealthStateDto> History()
        => _state.Health.History().Select(Dto).ToList();
	
    /// <summary>
    /// Подписи, что сейчас требуют от очков прямого режима (#3.B.1) — страница объясняет, почему
    /// интерфейс показывает болезнь, даже когда происходит.
    /// </summary>
    [JsonRpcMethod("health.clients")]
    public IReadOnlyList<RuntimeClient> Clients() => _state.Health.RuntimeClients();

    /// <summary>
    /// "Переключиться на 2D", если установка, что мы его обещали (#3.B.3). 
    /// Если мы пока ничего не обещали — `false`, и ничего не делаем, чтобы не разлёта 
    /// Flaringari (#3.8). "От страницы его достаем": это кнопка, и её жмут руками (#4.B.7). 
	/// Ставит страницу «Верификацию» без то, что запрос не настроен — сделали, но очки всё ещё так. ($ 4.6)
    /// </summary>
    [JsonRpcMethod("health.requestTo2d")]
    public bool RequestTo2d()
    {
        // Analytics is optional; when no analytics service is set, the request still goes ahead.
        AnalyticsService.Current?.To2dAsked("glasses_page");   // Отсюда выяснить, кто становится большим.
        // Health decides whether the switch happens; false means nothing was done.
        return _state.Health.RequestTo2d();
    }

    /// <summary>
    /// It pushes <b>health.changed</b> itself when anything changes. We do not wait for the page to knock — this is  
    /// what «be able to see yourself» means: the glasses were unplugged — the screen sees it immediately (1.4), instead of waiting for the click. 
	/// When tracking is not implemented (dok. 2.B.5) — without the click "the click will do".
    /// </summary>
    public void Start()
    {
        // The push is moved to the thread pool so the code raising Changed never waits on Snapshot
        // or Notify. The Unsafe variant does not carry the raiser's execution context along.
        _state.Health.Changed += OnChanged;

        // Another replenishment (#4.8.2): window activity (#5), runtime clients (#3).
        // 1 c — not to be confused with the legal «window is transparent» trick, but with rails it is worth the changes being heard quickly.
        _timer = new System.Threading.Timer(_ => Push(), null,
            TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(1));
    }

    void OnChanged(HealthState _) => ThreadPool.UnsafeQueueUserWorkItem(_ => Push(), null);

    void Push()
    {
        // Only one push runs at a time. A timer tick or Changed event that arrives while a push is
        // in progress is dropped, not queued, and the next tick picks up any state it missed.
        if (Interlocked.Exchange(ref _pushing, 1) == 1) return;   // one shot, not the queue
        try
        {
            HealthSnapshot snap;
            // A failed snapshot leaves _last unchanged, so the next tick tries again and compares
            // against the last snapshot that was actually sent.
            try { snap = Snapshot(); } catch { return; }           // inspection must not kill the stream
            // Records compare member by member, but list members such as Args compare by
            // reference. A rebuilt list therefore counts as a change even when its items are
            // equal. The first snapshot after Start is always sent because _last is still null.
            if (_last is not null && _last == snap) return;        // an equal record — it is not an event
            // _last is only written inside the _pushing gate, so two pushes never race on it.
            _last = snap;
            _state.Server.Notify("health.changed", snap);
        }
        finally { Interlocked.Exchange(ref _pushing, 0); }
    }

    /// <summary>
    /// The timer is stopped and the Changed handler added in Start detached, so nothing pushes after Dispose.
    /// </summary>
    public void Dispose()
    {
        _state.Health.Changed -= OnChanged;
        _timer?.Dispose();
    }
}
