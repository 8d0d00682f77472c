/*
 * Simulates a Wi-Fi receive-and-send session entirely in memory, raising Changed after each
 * visible state change so a UI can refresh. StartAsync awaits the preview port, then opens a
 * session with a fresh SessionId, one initial source and a profile with its credentials blanked,
 * but only if no Stop or newer start happened in between. StartAsync and Stop share a generation
 * counter, which lets a late-finishing start see that it was superseded and leave state alone.
 * Samples, sends and source edits are accepted only while a session is active. Session records are
 * cleared at each start, while history survives until ClearHistory or Reset.
 */
using Scanner.Application.Features.DataReceive;
using Scanner.Application.Shared;
using Scanner.Domain.DataReceive;
using Scanner.Domain.Wifi;

namespace Scanner.Application.Features.Wifi;

/// <summary>
/// Fictional Wi-Fi transfer workspace. No methods perform network I/O.
/// </summary>
public sealed class WifiWorkspace : IDisposable
{
    private readonly WorkspacePreferences preferences;
    private readonly OperationJournal journal;
    private readonly IReceivePreviewPort preview;
    /// <summary>
    /// Newest-first records of the current session; cleared by each successful start, ClearSession
    /// and Reset.
    /// </summary>
    private readonly List<ReceivedRecord> _session = [];
    /// <summary>
    /// Newest-first copies of samples kept only when preferences.SaveReceivedRecords is true;
    /// survives Stop and restarts.
    /// </summary>
    private readonly List<ReceivedRecord> _history = [];
    private readonly List<WifiSource> _sources = [];
    /// <summary>
    /// Newest-first send results, capped at 100 entries by Send.
    /// </summary>
    private readonly List<WifiSendResult> _sent = [];
    /// <summary>
    /// Token source of the start in flight; Stop cancels it.
    /// </summary>
    private CancellationTokenSource? _operation;
    /// <summary>
    /// Bumped by every StartAsync and every Stop; a start commits only if its captured value is
    /// still current.
    /// </summary>
    private int _generation;
    /// <summary>
    /// Never reset, not even by Reset, so sample labels keep counting across sessions.
    /// </summary>
    private int _sequence;

    public WifiWorkspace(WorkspacePreferences preferences, OperationJournal journal, IReceivePreviewPort previewPort)
    {
        this.preferences = preferences;
        this.journal = journal;
        preview = previewPort;
        // Stays empty until the first successful start.
        SessionId = "";
        Status = WorkspaceText.Get("尚未启动 · 选择接收方式并检查参数");
        HttpResponse = "{\"ply\":1,\"msg\":\"DEMO OK\"}";
        HttpResponseIsJson = true;
    }

    public event EventHandler? Changed;
    public IReadOnlyList<ReceivedRecord> SessionRecords => _session;
    public IReadOnlyList<ReceivedRecord> HistoryRecords => _history;
    public IReadOnlyList<WifiSource> Sources => _sources;
    public IReadOnlyList<WifiSendResult> Sent => _sent;
    public int Count => _session.Count;
    public int HistoryCount => _history.Count;
    public bool IsActive { get; private set; }
    public bool IsBusy { get; private set; }
    public WifiProfile? Profile { get; private set; }
    public string SessionId { get; private set; }
    public string Status { get; private set; }
    public string HttpResponse { get; private set; }
    public bool HttpResponseIsJson { get; private set; }

    /// <summary>True only when the active demo session has a non-retained record.</summary>
    public bool HasFreshEvidence => IsActive && _session.Any(record => record.SessionId == SessionId && !record.Retained);

    public async Task StartAsync(WifiProfile profile)
    {
        if (IsBusy) return;
        if (IsActive)
        {
            Status = WorkspaceText.Get("请先停止当前会话，再更改协议或连接参数。");
            Notify();
            return;
        }

        var errors = profile.Validate();
        if (errors.Count > 0)
        {
            Status = string.Join(Environment.NewLine, errors.Select(WorkspaceText.Get));
            Notify();
            return;
        }
        // Example: a start captures 3, and Stop runs during the await and bumps the counter to 4.
        // The check after WaitAsync then fails and no session state changes.
        var generation = ++_generation;
        var operation = new CancellationTokenSource();
        try
        {
            _operation = operation;
            IsBusy = true;
            Status = WorkspaceText.Get("正在准备演示接收…");
            Notify();
            try
            {
                await preview.WaitAsync(operation.Token);
                // A superseded or cancelled start returns here; the finally block still runs.
                if (generation != _generation || operation.IsCancellationRequested) return;
                _session.Clear();
                // The stored Profile has its credentials blanked, while the parameter keeps them;
                // only its Protocol and label are read below.
                Profile = profile with { Ssid = "", WifiPassword = "", Username = "", BrokerPassword = "" };
                SessionId = Guid.NewGuid().ToString("N");
                _sent.Clear();
                _sources.Clear();
                IsActive = true;
                // CreateSource reads Profile, so it must run after Profile is assigned.
                _sources.Add(CreateSource(1));
                Status = profile.Protocol switch
                {
                    WifiProtocol.TcpServer => WorkspaceText.Get("演示监听中 · 未打开真实 TCP 端口"),
                    WifiProtocol.TcpClient => WorkspaceText.Get("演示已连接 · 未连接真实 TCP 主机"),
                    WifiProtocol.HttpServer => WorkspaceText.Get("演示 HTTP 服务已就绪 · 未打开真实端口"),
                    _ => WorkspaceText.Get("演示已订阅 · 未连接真实 MQTT Broker")
                };
                journal.Add("Wi-Fi 接收", WorkspaceText.Get("启动会话"), profile.ProtocolLabel, "演示");
            }
            catch (OperationCanceledException) { if (generation == _generation) Status = WorkspaceText.Get("演示启动已取消"); }
            catch (Exception)
            {
                // Clears IsActive in case the exception came after it was set; a superseded start
                // reports nothing.
                if (generation == _generation)
                {
                    IsActive = false;
                    Status = WorkspaceText.Get("演示网络启动失败，检查参数后可重试。");
                    journal.Add("Wi-Fi 接收", WorkspaceText.Get("启动会话"), WorkspaceText.Get("演示端口失败"), "失败");
                }
            }
        }
        finally
        {
            // A superseded start leaves IsBusy and _operation to whoever replaced it; Stop has
            // already cleared them. The token source is disposed in every case.
            if (generation == _generation)
            {
                IsBusy = false;
                _operation = null;
                Notify();
            }
            operation.Dispose();
        }
    }

    public void Stop()
    {
        // Invalidates any pending StartAsync, so its result is discarded when its await finishes.
        _generation++;
        _operation?.Cancel();
        _operation = null;
        IsActive = false;
        IsBusy = false;
        Status = WorkspaceText.Get("演示网络会话已停止；已有记录保留");
        // Sources stay listed but disconnected, so ToggleSource and AddSample reject them until a
        // new start.
        for (var i = 0; i < _sources.Count; i++) _sources[i] = _sources[i] with { State = "已断开" };
        Notify();
    }

    public void SimulateFailure()
    {
        // Stop already notifies once; the status is then overwritten and Changed is raised again.
        Stop();
        Status = WorkspaceText.Get("演示连接失败：检查参数后可重新启动。记录和本机历史保留。");
        journal.Add("Wi-Fi 接收", WorkspaceText.Get("模拟连接失败"), WorkspaceText.Get("异常流程"), "失败演示");
        Notify();
    }

    public void AddSource()
    {
        if (!IsActive) { Status = WorkspaceText.Get("请先启动演示会话。"); Notify(); return; }
        // The index comes from the current count, e.g. three sources give "source-4".
        var index = _sources.Count + 1;
        _sources.Add(CreateSource(index));
        Status = WorkspaceText.Get("已加入独立示例来源；此标签不代表已认证的扫描枪身份。");
        Notify();
    }

    public void ToggleSource(string key)
    {
        var index = _sources.FindIndex(source => source.Key == key);
        // An unknown key or inactive session returns silently, without Notify.
        if (index < 0 || !IsActive) return;
        // Reconnecting issues a new ConnectionId; disconnecting keeps the old one.
        var connect = _sources[index].State == "已断开";
        // Reconnect creates a new connection epoch without changing the source's
        // opaque backend identity across stop/start cycles.
        _sources[index] = _sources[index] with { State = connect ? "演示已连接" : "已断开", ConnectionId = connect ? Guid.NewGuid().ToString("N") : _sources[index].ConnectionId };
        Status = WorkspaceText.Get("示例来源连接状态已更新");
        Notify();
    }

    public void AddSample(string sourceKey, bool retained = false)
    {
        if (!IsActive || IsBusy || Profile is null)
        {
            Status = WorkspaceText.Get("请先启动演示会话。");
            Notify();
            return;
        }
        // An unknown key falls back to the first source (-1 becomes 0). An active session always
        // holds the source added at start.
        var index = Math.Max(0, _sources.FindIndex(source => source.Key == sourceKey));
        if (_sources[index].State == "已断开")
        {
            Status = WorkspaceText.Get("所选示例来源已断开，请先重连。");
            Notify();
            return;
        }
        if (retained && Profile.Protocol != WifiProtocol.MqttSubscriber)
        {
            Status = WorkspaceText.Get("保留消息仅用于 MQTT 示例。");
            Notify();
            return;
        }
        var source = _sources[index];
        // _sequence is pre-incremented and formatted to four digits, so the seventh sample is
        // "DEMO-WIFI-0007". The record carries the SessionId, a session-scoped key and the
        // source's current ConnectionId.
        var record = new ReceivedRecord(Guid.NewGuid().ToString("N"), $"DEMO-WIFI-{++_sequence:0000}", source.Label + WorkspaceText.Get("（示例来源）"), Profile.ProtocolLabel, DateTimeOffset.Now, retained, SessionId, RecordSourceKey(source.Key), source.ConnectionId, source.Endpoint, IsPreview: true);
        _session.Insert(0, record);
        // The same record instance is shared by both lists.
        if (preferences.SaveReceivedRecords) _history.Insert(0, record);
        _sources[index] = source with { Count = source.Count + 1, LastReceived = record.ReceivedAt };
        Status = retained ? WorkspaceText.Get("已加入 MQTT 保留消息示例；不计入本次新数据验证。") : WorkspaceText.Get("已收到虚构网络数据；仅验证演示流程。");
        Notify();
    }

    public void Send(string sourceKey, string text, string ending, string downlinkTopic, bool simulateFailure = false)
    {
        if (!IsActive || Profile is null) { Status = WorkspaceText.Get("请先启动演示会话。"); Notify(); return; }
        // Use protocol capability, not string labels, to decide whether the
        // source key is a routable destination. MQTT intentionally allows an
        // empty source_id; everything else must name a connected source.
        if (Profile.Protocol == WifiProtocol.HttpServer) { Status = WorkspaceText.Get("HTTP 使用响应策略，不提供定向发送。"); Notify(); return; }
        // May be null; only MQTT tolerates that.
        var source = _sources.FirstOrDefault(item => item.Key == sourceKey);
        var mqtt = Profile.Protocol == WifiProtocol.MqttSubscriber;
        if (!mqtt && (source is null || source.State == "已断开")) { Status = WorkspaceText.Get("请选择已连接的示例来源。"); Notify(); return; }
        // Null marks an unsupported ending; MQTT ignores the ending entirely.
        var suffix = mqtt ? "" : ending switch { "无" => "", "CR" => "\r", "LF" => "\n", "CRLF" => "\r\n", _ => null };
        if (suffix is null) { Status = WorkspaceText.Get("请选择支持的发送结束符。"); Notify(); return; }
        // The count includes the suffix: "ABC" with CRLF is 5 bytes. Empty text is rejected even
        // when a suffix exists.
        var bytes = System.Text.Encoding.UTF8.GetByteCount(text + suffix);
        if (string.IsNullOrEmpty(text) || bytes > 65536)
        {
            Status = WorkspaceText.Get("发送内容必须为 1–65536 个 UTF-8 字节。");
            Notify();
            return;
        }
        if (mqtt && !WifiProfile.ValidTopic(downlinkTopic, false))
        {
            Status = WorkspaceText.Get("下行主题不能包含通配符。");
            Notify();
            return;
        }
        // source is non-null here, because non-MQTT calls with a null source returned earlier.
        var destination = mqtt ? downlinkTopic : source!.Label;
        // Failed sends are recorded too, with the success flag false. The timestamp is UTC, while
        // received records use local time.
        _sent.Insert(0, new WifiSendResult(DateTimeOffset.UtcNow, destination, bytes, !simulateFailure));
        // The new entry goes in front, so removing index 100 drops the oldest.
        if (_sent.Count > 100) _sent.RemoveAt(100);
        Status = simulateFailure
            ? WorkspaceText.Get("模拟发送失败，可检查目标后重试；未确认提交。")
            : WorkspaceText.Format($"已模拟提交到 {destination}（{bytes} UTF-8 bytes）；这不是设备执行确认。");
        // The journal gets only the outcome, not the text, topic or destination.
        journal.Add("Wi-Fi 接收", WorkspaceText.Get("定向发送"), WorkspaceText.Get("只记录字节数与演示结果，不记录内容或主题"), simulateFailure ? "失败" : "演示");
        Notify();
    }

    public void SetHttpResponse(string body, bool json)
    {
        // On a validation error the existing response and JSON flag stay unchanged.
        var error = WifiResponseRules.Validate(body, json);
        if (error is not null)
        {
            Status = WorkspaceText.Get(error);
            Notify();
            return;
        }
        HttpResponse = body;
        HttpResponseIsJson = json;
        Status = WorkspaceText.Get("HTTP 演示响应策略已更新；服务端响应不代表扫描枪执行确认。");
        Notify();
    }

    /// <summary>
    /// Prefixes the SessionId, e.g. "abc/source-1", so the same source key yields different record
    /// keys in different sessions.
    /// </summary>
    public string RecordSourceKey(string key) => SessionId + "/" + key;

    public void ReplaceTarget(string key, string host, int port)
    {
        // Only an active TCP Client session accepts target edits.
        if (!IsActive || Profile?.Protocol != WifiProtocol.TcpClient) { Status = WorkspaceText.Get("编辑目标仅用于运行中的 TCP Client 演示。"); Notify(); return; }
        var index = _sources.FindIndex(item => item.Key == key);
        if (index < 0) { Status = WorkspaceText.Get("请先选择示例来源。"); Notify(); return; }
        // A temporary profile used only to validate the trimmed host and the port; its other
        // fields are fixed.
        var profile = new WifiProfile(WifiProtocol.TcpClient, host.Trim(), port, "/scan", "demo/scanner/upload", "demo/scanner/+", "demo/scanner/command");
        var errors = profile.Validate();
        if (errors.Count > 0) { Status = string.Join(Environment.NewLine, errors.Select(WorkspaceText.Get)); Notify(); return; }
        // A target replacement is a new connection epoch. This prevents data
        // observed at the old endpoint from satisfying a send/receive return path
        // after the user changes where Scanner connects.
        _sources[index] = _sources[index] with { Host = profile.Host, Port = port, State = WorkspaceText.Get("演示已连接"), ConnectionId = Guid.NewGuid().ToString("N") };
        Status = WorkspaceText.Get("演示目标已更新并建立新的连接代次；旧接收记录保留。未连接真实主机。");
        Notify();
    }

    private WifiSource CreateSource(int index)
    {
        // A TCP Client uses the profile host; other protocols get 192.0.2.(10+index), e.g. index 1
        // gives 192.0.2.11.
        var host = Profile?.Protocol is WifiProtocol.TcpClient ? Profile.Host : $"192.0.2.{10 + index}";
        // For MQTT the first source's host is the upload topic; later sources get synthetic topic
        // names.
        if (Profile?.Protocol is WifiProtocol.MqttSubscriber) host = index == 1 ? Profile.UploadTopic : $"demo/scanner/source-{index}";
        // Port 0 for MQTT, otherwise the profile port, or 9000 when there is no profile.
        var port = Profile?.Protocol is WifiProtocol.MqttSubscriber ? 0 : Profile?.Port ?? 9000;
        // Each source starts connected with count 0, no last-received time and its own
        // ConnectionId.
        return new WifiSource($"source-{index}", $"DEMO-SOURCE-{index:00}", WorkspaceText.Get("演示已连接"), 0, host, port, null, Guid.NewGuid().ToString("N"));
    }

    /// <summary>
    /// Not journaled; history is untouched.
    /// </summary>
    public void ClearSession() { _session.Clear(); Status = WorkspaceText.Get("已清空 Wi-Fi 当前列表；本机历史未删除。"); Notify(); }

    public void ClearHistory()
    {
        _history.Clear();
        Status = WorkspaceText.Get("Wi-Fi 本机历史已清空；设备接收历史保持独立。");
        journal.Add("Wi-Fi 接收", WorkspaceText.Get("清空本机历史"), WorkspaceText.Get("仅 Wi-Fi 历史"), "演示");
        Notify();
    }

    /// <summary>
    /// Stop raises Changed once before the clearing; _sequence, SessionId and the HTTP response are
    /// kept.
    /// </summary>
    public void Reset()
    {
        Stop();
        _session.Clear();
        _history.Clear();
        _sources.Clear();
        _sent.Clear();
        Profile = null;
        Notify();
    }

    private void Notify() => Changed?.Invoke(this, EventArgs.Empty);
    /// <summary>
    /// Disposal only stops the session, which still raises Changed.
    /// </summary>
    public void Dispose() => Stop();
}
