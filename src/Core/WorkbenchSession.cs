/*
 * Holds the state of one serial Modbus session and puts all bus traffic through it. A single
 * background poll loop reads the realtime block, raises Realtime and feeds the recorder. Every
 * one-shot command is bracketed by EnterOperation/ExitOperation, and the loop yields to those
 * commands before each of its reads. Disconnect runs once through BeginDisconnect, whether a
 * caller requests it or the loop gives up after repeated failures. It stops the loop first, then
 * detaches, drains and disposes the device, then clears the shared state. _gate guards the
 * connection fields, _pollLock makes starting a poll an atomic check-and-start, and
 * _monitoringSwitch orders pause and resume. Cached channel parameters, the sampling-rate service
 * and the snapshot mode carry over between calls and feed the recorder and the precheck paths.
 */
using System.Diagnostics;
using LANSARIA.Protocol;
using LANSARIA.Transport;
using LANSARIA.Rs485;

namespace LANSARIA.Core;

/// <summary>
/// Workbench-wide mutable session state. Methods are invoked by the WinForms UI or validation code;
/// the polling loop marshals display updates through the UI synchronisation context owned by Program.
/// </summary>
public sealed class WorkbenchSession : IDisposable
{
    /// <summary>断开时等待轮询循环安全退出的宽限上限。</summary>
    public const int PollStopTimeoutMs = 3000;

    /// <summary>轮询间隔 150ms。</summary>
    private const int PollIntervalMs = 150;

    /// <summary>非完全权限账号的轮询间隔（降低链路负担）。</summary>
    private const int ReadOnlyPollIntervalMs = 1000;

    /// <summary>轮询连续失败达到该次数才判定链路失效：瞬时超时/坏帧只记 WARN，
    /// 不断开（瞬时问题自动重试恢复）。</summary>
    private const int MaxConsecutivePollFailures = 2;

    /// <summary>
    /// Guards _state, _device, _identity, _pollTask, _pollCts, _disconnectTask and _lastDisconnect.
    /// Properties read these under it so that a combined check such as IsConnected sees state,
    /// device and identity from the same moment.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// Turns port settings into a transport; the parameterless constructor supplies the Win32
    /// serial transport here.
    /// </summary>
    private readonly Func<SerialPortSettings, IModbusTransport> _transportFactory;
    /// <summary>
    /// Port probe, defaulting to SerialPortProbe.Probe when the constructor receives none.
    /// </summary>
    private readonly Func<string, PortProbeResult> _portProbe;

    /// <summary>命令门：读写/动作等一次性命令与轮询串行化（任一时刻仅一个事务在总线上进行）。
    /// 轮询让出控制权后才执行命令。</summary>
    private readonly SemaphoreSlim _commandGate = new(1, 1);

    /// <summary>命令流水线深度：入队/出队即时计数（>1 表示有多条命令在等门）。
    /// 仅作并发安全的深度观测（前端可用）；严格串行由 _commandGate 保证。</summary>
    private int _commandPending;

    /// <summary>Diagnostic transaction-timeout override (null = none).</summary>
    private int? _transactionTimeoutOverrideMs;

    /// <summary>Diagnostic transaction-timeout override (null = none).</summary>
    public int? TransactionTimeoutOverrideMs
    {
        // Reads only the field; the device copy is kept in step by the setter below.
        get => _transactionTimeoutOverrideMs;
        set
        {
            // The field is always updated, so the value is kept even when no device is attached at
            // this moment.
            _transactionTimeoutOverrideMs = value;
            lock (_gate)
            {
                // Pushed only into the device attached right now; with no device only the field
                // changes.
                if (_device is not null) _device.TimeoutOverrideMs = value;
            }
        }
    }

    /// <summary>
    /// Null whenever no port is held. DetachDevice swaps it to null under _gate, so only the caller
    /// that received the old reference disposes it.
    /// </summary>
    private ModbusDevice? _device;
    /// <summary>
    /// Cancels the current poll loop; replaced on every StartPolling and disposed by pause,
    /// disconnect and reset.
    /// </summary>
    private CancellationTokenSource? _pollCts;
    /// <summary>
    /// The one poll loop task. StartPolling refuses to start another while this one is not
    /// completed.
    /// </summary>
    private Task? _pollTask;
    private DeviceIdentity? _identity;
    private SessionConnectionState _state = SessionConnectionState.Disconnected;
    /// <summary>
    /// The disconnect currently in flight; while it is incomplete, every further disconnect request
    /// returns this same task.
    /// </summary>
    private Task<DisconnectRecord>? _disconnectTask;
    /// <summary>
    /// The record of the last completed disconnect, returned again when a disconnect is requested
    /// on an already idle session.
    /// </summary>
    private DisconnectRecord? _lastDisconnect;
    /// <summary>
    /// Volatile because the poll loop reads it without a lock to decide whether to yield; it is
    /// true only between EnterOperation and ExitOperation.
    /// </summary>
    private volatile bool _operationInProgress;
    /// <summary>
    /// Written only by the poll loop. A successful read sets it back to zero; at
    /// MaxConsecutivePollFailures a full-access session disconnects.
    /// </summary>
    private int _consecutiveFailures;
    /// <summary>
    /// Advances once per successful poll read; TryStartRecording resets it to 0 so each recording
    /// starts its row sequence afresh.
    /// </summary>
    private long _readSequence;

    /// <summary>本次回合累计读失败次数（读成功不清零累计）。</summary>
    private long _totalPollFailures;

    /// <summary>本次回合累计读成功次数。</summary>
    private long _totalPollSuccesses;

    /// <summary>本次进程内 PollLoopAsync 累计启动次数（每次启动时递增一次）。</summary>
    private long _pollTaskStarts;

    /// <summary>本次进程内当前并存的 PollLoopAsync 数量（进入时 +1、退出时 -1）。
    /// 正常情况只允许 ≤1；&gt;1 即轮询双实例，为严重事件。</summary>
    private int _activePollLoops;

    /// <summary>本次进程内：<see cref="StartPolling"/> 调用且轮询任务尚存活而被忽略的次数
    ///（用于定位是否有后续调用试图开第二个轮询任务）。
    /// 注：<see cref="PollLoopAsync"/> 的入口单例闸是开第二个轮询的唯一闸门，
    /// 这里只是观测另一条调用路径（如手工再次点连接）。</summary>
    private long _duplicatePollStarts;

    /// <summary>本次进程内：<see cref="PollLoopAsync"/> 入口单例闸校验到的重复轮询启动次数：
    /// 任何代码路径绕过 <see cref="StartPolling"/> 的串行闸而尝试再起一个轮询任务时，
    /// 闸当场抓到并停止多余实例。正常应为 0。</summary>
    private long _duplicatePollLoopsDetected;

    /// <summary>轮询累计失败次数（只增不减）。</summary>
    public long TotalPollFailures => Interlocked.Read(ref _totalPollFailures);

    /// <summary>轮询累计成功次数（只增不减）。</summary>
    public long TotalPollSuccesses => Interlocked.Read(ref _totalPollSuccesses);

    /// <summary>轮询任务累计启动次数（只增不减；正常应在每次连接/恢复监控时各 +1）。</summary>
    public long PollTaskStarts => Interlocked.Read(ref _pollTaskStarts);

    /// <summary>当前并存的轮询循环数量（观测项；应恒 ≤1）。</summary>
    public int ActivePollLoops => Volatile.Read(ref _activePollLoops);

    /// <summary>
    /// 重复轮询启动被忽略次数（<see cref="StartPolling"/> 在轮询任务尚存活时被调用）。
    /// 正常应为 0；非 0 意味着有路径试图开第二个轮询线程。
    /// </summary>
    public long DuplicatePollStarts => Interlocked.Read(ref _duplicatePollStarts);

    /// <summary>
    /// 入口闸累计拦到的重复轮询启动次数：<see cref="PollLoopAsync"/> 启动时
    /// 若发现已有活着的轮询循环，就当场停止多余实例，此计数随之 +1。
    /// 正常应为 0；非 0 即证明「有路径试图开第二个轮询线程」被抓到。
    /// </summary>
    public long DuplicatePollLoopsDetected => Interlocked.Read(ref _duplicatePollLoopsDetected);

    /// <summary>轮询是否暂停（UI「监控已暂停」与设备页「暂停监控」读取此状态）。</summary>
    public bool IsMonitoringPaused => _monitoringPaused;

    /// <summary>累计读请求次数（客户端侧，每次发送请求帧 +1）。</summary>
    public long ReadRequestTotal => TransportMetrics.ReadRequestTotal;

    /// <summary>最后一次读请求发送时间（null=尚无读请求）。</summary>
    public DateTimeOffset? LastReadAt => TransportMetrics.LastReadAt;

    /// <summary>当前连续失败次数。</summary>
    public int ConsecutiveFaults => _consecutiveFailures;

    /// <summary>当前命令队列深度（含正在执行的命令）。</summary>
    public int CommandQueueDepth => Volatile.Read(ref _commandPending);

    /// <summary>
    /// The recorder holds at most 200000 rows; Append reports Full at that limit and recording
    /// stops.
    /// </summary>
    private readonly SessionRecorder _recorder = new(SessionRecorder.DefaultMaxRows);
    /// <summary>
    /// Parameter cache for channels 0–7. It is filled by Connect, ReadSnapshot, WriteParameters,
    /// RestoreChannelDefaults, the calibration precheck and the sanity check. The recorder skips
    /// any channel whose entry is still null, because it needs the unit and decimals.
    /// </summary>
    private readonly ChannelParameters?[] _parameters = new ChannelParameters?[8];
    /// <summary>
    /// Starts at 9 and is only exposed read-only; the sampling-rate service is also built with
    /// register 9.
    /// </summary>
    private int _samplingRateAddress = RegisterMap.AddressSamplingRate;

    /// <summary>
    /// Set by PauseMonitoringCoreAsync and cleared by StartPolling, a successful resume and both
    /// disconnect paths.
    /// </summary>
    private volatile bool _monitoringPaused;
    /// <summary>
    /// Makes StartPolling's check of _pollTask and its start of a new loop one atomic step.
    /// ResumeMonitoring takes it too, and the re-entry into StartPolling is allowed because Monitor
    /// locks are reentrant on the same thread.
    /// </summary>
    private readonly object _pollLock = new();
    /// <summary>
    /// Allows only one pause or resume at a time; both wait for it for up to five seconds.
    /// </summary>
    private readonly SemaphoreSlim _monitoringSwitch = new(1, 1);
    private bool _disposed;
    /// <summary>
    /// Passed to every ChannelService built through CreateChannelService; nothing in this class
    /// changes it from true.
    /// </summary>
    private bool _filterV4Supported = true;

    /// <summary>实时快照区可用性。0=未判定、1=已验证可用、2=钉住不可用（回退逐通道轮询）。</summary>
    private int _snapshotMode;

    /// <summary>
    /// Creates a workbench session that talks to the device through the Win32 serial transport.
    /// </summary>
    public WorkbenchSession() : this(static settings => new Win32SerialTransport(settings))
    {
    }

    /// <summary>
    /// Main constructor. It throws ArgumentNullException on a null transport factory and falls back
    /// to SerialPortProbe.Probe when no probe is given.
    /// </summary>
    public WorkbenchSession(Func<SerialPortSettings, IModbusTransport> transportFactory,
        Func<string, PortProbeResult>? portProbe = null)
    {
        ArgumentNullException.ThrowIfNull(transportFactory);
        _transportFactory = transportFactory;
        _portProbe = portProbe ?? (port => SerialPortProbe.Probe(port));
    }

    /// <summary>日志消息（通信/动作/断开），由 Program 分发到 UI 线程。</summary>
    public event Action<string>? LogMessage;

    /// <summary>每条帧事件（TX/RX/TIMEOUT/CRC/EXC/ERR）。</summary>
    public event Action<string>? FrameLogged;

    /// <summary>连接状态事件（null 表示已断开）。</summary>
    public event Action<DeviceIdentity?>? StateChanged;

    /// <summary>实时数据快照。监听者在多个批次事件间可能看到同一 ReadSequence。</summary>
    public event Action<WorkbenchRealtime>? Realtime;

    /// <summary>断开完成事件。</summary>
    public event Action<DisconnectRecord>? Disconnected;

    /// <summary>诊断日志事件（关闭顺序、轮询取消等）。</summary>
    public event Action<string>? DiagnosticLog;

    public SessionConnectionState ConnectionState
    {
        get { lock (_gate) return _state; }
    }

    /// <summary>
    /// Taken from the static TransportMetrics on each read, not from the attached device.
    /// </summary>
    public BusMetrics Metrics => TransportMetrics.Snapshot();

    public bool IsConnected
    {
        // All three conditions must hold. The property is false while connecting, from the moment
        // BeginDisconnect sets Disconnecting, and once DetachDevice has cleared the handle.
        get { lock (_gate) return _state == SessionConnectionState.Connected && _device is not null && _identity is not null; }
    }

    public bool IsConnecting
    {
        get { lock (_gate) return _state == SessionConnectionState.Connecting; }
    }

    public bool IsDisconnecting
    {
        get { lock (_gate) return _state == SessionConnectionState.Disconnecting; }
    }

    public bool HasDeviceHandle
    {
        get { lock (_gate) return _device is not null; }
    }

    public bool PollTaskAlive
    {
        // Stays true after a StopPollingAsync timeout, because _pollTask is cleared only once the
        // loop has actually finished.
        get { lock (_gate) return _pollTask is { IsCompleted: false }; }
    }

    public DisconnectRecord? LastDisconnect
    {
        get { lock (_gate) return _lastDisconnect; }
    }

    public DeviceIdentity? Identity
    {
        get { lock (_gate) return _identity; }
    }

    /// <summary>
    /// With no identity the access level is IdentityOnly, so every write-permission check fails on
    /// a disconnected session.
    /// </summary>
    public BusinessAccess Access => Identity?.Access ?? BusinessAccess.IdentityOnly;

    public SerialPortSettings? Settings
    {
        get { lock (_gate) return _device?.Settings; }
    }

    public SessionRecorder Recorder => _recorder;

    public ushort? SamplingRateCode { get; private set; }

    /// <summary>采样率设置寄存器地址。</summary>
    public int SamplingRateAddress => _samplingRateAddress;

    /// <summary>采样率目录（默认目录）。</summary>
    public SamplingRateCatalog SamplingRateCatalog => SamplingRateCatalog.Default;

    /// <summary>最近一次动作的前置检查与执行轨迹。</summary>
    public string? LastActionTrace { get; private set; }

    /// <summary>Last cached parameter image for a live channel panel, or null before first read.</summary>
    public ChannelParameters? GetParameters(int channel) =>
        channel is >= 0 and < 8 ? _parameters[channel] : null;

    /// <summary>
    /// Starts the single poll loop, or only clears the pause flag if a loop is still alive;
    /// _pollLock makes the check and the start one atomic step.
    /// </summary>
    public void StartPolling()
    {
        CancellationTokenSource cts;
        lock (_pollLock)
        {
            // The check and the later assignment of _pollTask sit under the same _pollLock, so two
            // concurrent callers cannot both see that no loop is alive.
            var existing = _pollTask;
            if (existing is { IsCompleted: false })
            {
                // 轮询仍存活则忽略本次启动并计数
                Interlocked.Increment(ref _duplicatePollStarts);
                DiagnosticLog?.Invoke($"通信调度：检测到重复轮询启动请求，已有轮询任务存活，"
                    + $"本次忽略（保持唯一轮询）");
                // Even an ignored start clears the pause flag, so a resume that races with a live
                // loop still leaves monitoring unpaused.
                _monitoringPaused = false;
                return;
            }

            // A fresh CTS for every loop, because pause and disconnect dispose the previous one.
            cts = new CancellationTokenSource();
            lock (_gate)
            {
                _pollCts = cts;
            }

            // The loop starts on a pool thread. It checks for Connected at the top of every
            // iteration, so a loop started in any other state exits at once.
            var pollTask = Task.Run(() => PollLoopAsync(cts.Token));
            lock (_gate)
            {
                _pollTask = pollTask;
            }

            // Counted only when a loop was actually started; ignored starts go to
            // _duplicatePollStarts instead.
            Interlocked.Increment(ref _pollTaskStarts);
            _monitoringPaused = false;
        }
    }

    /// <summary>
    /// 单线程轮询状态机：同一时刻至多一个 Modbus 事务在途，发送与接收不重叠。
    /// 每轮事务结束后间隔 150ms；读超时/CRC 错误都不叠加第二个主动请求。
    /// 命令（读写/动作）通过 <see cref="_commandGate"/> 与本循环串行化——轮询帧不会与写命令交错。
    /// </summary>
    private async Task PollLoopAsync(CancellationToken cancellationToken)
    {
        // The counter is incremented before the check, so it also works as a singleton latch. A
        // second loop that enters while one runs sees 2, puts the count back to 1 and returns
        // without ever touching the bus.
        var activeLoops = Interlocked.Increment(ref _activePollLoops);
        // 单例闸：并存已经发生时绝不继续
        if (activeLoops > 1)
        {
            Interlocked.Decrement(ref _activePollLoops);
            Interlocked.Increment(ref _duplicatePollLoopsDetected);
            var alert = $"严重：检测到多个轮询任务并存（当前 {activeLoops} 个），已立即停止多余轮询任务";
            DiagnosticLog?.Invoke(alert);
            LogMessage?.Invoke(alert);
            return;
        }

        // Set only when this loop decides the link has failed. It is acted on in finally, after
        // this loop has released its singleton slot.
        DisconnectRecord? pendingFault = null;
        try
        {
            // Each pass takes the state, identity and device under _gate. Any state other than
            // Connected, such as the Disconnecting set by BeginDisconnect, ends the loop.
            while (!cancellationToken.IsCancellationRequested)
            {
                DeviceIdentity? identity;
                ModbusDevice? device;
                lock (_gate)
                {
                    if (_state != SessionConnectionState.Connected)
                    {
                        break;
                    }

                    identity = _identity;
                    device = _device;
                }

                // Without both an identity and a device there is nothing to poll, so the loop ends
                // instead of waiting for them.
                if (identity is null || device is null)
                {
                    break;
                }

                // 命令事务在途时让出（短暂等待后重新检查）；正常情况下门空闲、零等待
                if (_operationInProgress || Volatile.Read(ref _commandPending) > 0)
                {
                    // It waits in 30 ms slices while any command is queued or running. A command
                    // that starts after this check waits for the read below, which holds
                    // _commandGate.
                    await DelaySafeAsync(30, cancellationToken).ConfigureAwait(false);
                    continue;
                }

                // Any access level other than Full selects the 1000 ms interval and turns off
                // automatic disconnect on repeated failures.
                var readOnlyUser = identity.Access != BusinessAccess.Full;
                try
                {
                    // 事务承载段离开 UI 线程：串口读是阻塞调用，不得长霸主线程消息循环。
                    var block = await Task.Run(
                            () =>
                            {
                                _commandGate.Wait(cancellationToken);
                                try
                                {
                                    return ReadRealtimeBlock(device, identity, cancellationToken, TransactionKind.Poll);
                                }
                                finally
                                {
                                    _commandGate.Release();
                                }
                            },
                            cancellationToken)
                        .ConfigureAwait(false);

                    // The flags are built from the same block that is recorded and published, so
                    // Realtime listeners get both from one read.
                    var batchFlags = BuildBatchFlags(block);

                    // A cancellation that arrives during the read discards the block: counters,
                    // the sequence and the event are all left unchanged.
                    if (cancellationToken.IsCancellationRequested)
                    {
                        break;
                    }

                    // 读成功 ⇒ 连续失败计数复位
                    if (_consecutiveFailures > 0)
                    {
                        // 恢复时一次性落一行 INFO 行，把之前的 WARN 行关成闭合区间
                        LogMessage?.Invoke(PollFailureLog.Recovered(DateTime.Now, _consecutiveFailures));
                    }
                    // Cleared after the recovery line is logged, because that line reports how
                    // many failures came before it.
                    _consecutiveFailures = 0;
                    Interlocked.Increment(ref _totalPollSuccesses);
                    // The sequence advances only on a successful poll. ReadRealtimeOnce reuses the
                    // current value without incrementing it.
                    var sequence = ++_readSequence;
                    var timestamp = DateTimeOffset.Now;
                    // The frame goes to the recorder before Realtime is raised, so a listener that
                    // stops recording cannot drop the row that belongs to this event.
                    AppendRecordingFrame(timestamp, block);
                    Realtime?.Invoke(new WorkbenchRealtime(sequence, timestamp, block, batchFlags));
                }
                catch (OperationCanceledException)
                {
                    break;
                }
                catch (Exception ex)
                {
                    // Example with full access: the first timeout makes the count 1 and logs a
                    // WARN only; if the next read also fails, the count reaches 2, a fault record
                    // is built and the loop breaks.
                    _consecutiveFailures++;
                    Interlocked.Increment(ref _totalPollFailures);
                    // 瞬时超时/坏帧只记 WARN，不断开
                    LogMessage?.Invoke(PollFailureLog.Failure(DateTime.Now, _consecutiveFailures, ex));
                    // Read-only sessions keep retrying no matter how many failures pile up; they
                    // log every failure but never disconnect on their own.
                    if (!readOnlyUser && _consecutiveFailures >= MaxConsecutivePollFailures)
                    {
                        // 达到阈值由轮询循环自己判定断开（循环退出后执行断开）
                        pendingFault = DisconnectRecord.FromException("轮询连续失败，自动断开", _consecutiveFailures, ex);
                        break;
                    }
                }

                // The interval is counted from the end of the transaction and follows both
                // successes and failures below the limit. A cancelled delay returns quietly, and
                // the while condition then ends the loop.
                await DelaySafeAsync(
                        readOnlyUser ? ReadOnlyPollIntervalMs : PollIntervalMs,
                        cancellationToken)
                    .ConfigureAwait(false);
            }
        }
        finally
        {
            // Released in finally so that a break, a cancellation or an unexpected exception all
            // free the singleton slot before any disconnect begins.
            Interlocked.Decrement(ref _activePollLoops);
            // 轮询自动断开仅在管理中（用户未触发断开）时启动；disposing 期间收尾交给 Dispose
            if (pendingFault is not null && !_disposed)
            {
                bool noDisconnectInFlight;
                lock (_gate)
                {
                    // True when no disconnect is in flight. If a manual disconnect is already
                    // running, it does the teardown and this fault record is dropped.
                    noDisconnectInFlight = _disconnectTask is not { IsCompleted: false };
                }

                if (noDisconnectInFlight)
                {
                    // fromPollLoop makes RunDisconnectAsync skip StopPollingAsync, because this
                    // loop is already on its way out.
                    BeginDisconnect(pendingFault, fromPollLoop: true, PollStopTimeoutMs);
                }
            }
        }
    }

    /// <summary>
    /// Stops polling and waits up to <paramref name="timeoutMs"/> for the loop to exit.
    /// Returns true when the poll task has ended (no further serial I/O). The caller must only
    /// release the serial port after this returns true — or after its own timeout budget is spent.
    /// </summary>
    public async Task<bool> StopPollingAsync(int timeoutMs = PollStopTimeoutMs)
    {
        // Task and CTS are taken under _gate so that both come from the same loop.
        Task? task;
        CancellationTokenSource? cts;
        lock (_gate)
        {
            task = _pollTask;
            cts = _pollCts;
        }

        // With no recorded task there is nothing to stop, so the method reports success without
        // cancelling anything.
        if (task is null)
        {
            return true;
        }

        try
        {
            // Another path may have disposed this CTS already; the ObjectDisposedException is
            // swallowed because the loop is then stopping or stopped anyway.
            cts?.Cancel();
        }
        catch (ObjectDisposedException)
        {
        }

        var stopwatch = Stopwatch.StartNew();
        // The timeout only ends the wait; it does not abort the loop. Example: with a 3000 ms
        // budget and a loop that exits after 180 ms, the method logs 180 ms and returns true.
        var completed = await Task.WhenAny(task, Task.Delay(timeoutMs)).ConfigureAwait(false);
        stopwatch.Stop();
        // IsCompleted covers a task that finished at the same moment the delay won the race.
        var stopped = ReferenceEquals(completed, task) || task.IsCompleted;

        if (stopped)
        {
            lock (_gate)
            {
                // _pollTask is cleared only if it is still the task that was waited on, so a loop
                // started meanwhile by StartPolling is left alone.
                if (ReferenceEquals(_pollTask, task))
                {
                    _pollTask = null;
                }
            }

            LogMessage?.Invoke($"轮询已停止（{stopwatch.ElapsedMilliseconds} ms 内循环退出）");
        }
        else
        {
            // On timeout _pollTask stays set, so PollTaskAlive stays true and StartPolling keeps
            // ignoring starts until that loop finishes.
            LogMessage?.Invoke($"停止轮询超时（{timeoutMs} ms 内未退出），继续强制释放串口以停止发帧");
        }

        return stopped;
    }

    /// <summary>
    /// 连接：检测端口占用 → 打开串口 → 读设备身份 → 读各通道参数 → 启动轮询。失败时释放端口并回到断开状态。
    /// </summary>
    public void Connect(SerialPortSettings settings, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(settings);
        lock (_gate)
        {
            if (_state != SessionConnectionState.Disconnected || _device is not null)
            {
                throw new SessionConflictException("会话未空闲，不能重复连接", BridgeCodes.ConnectBusy);
            }

            _state = SessionConnectionState.Connecting;
        }

        ModbusDevice? device = null;
        try
        {
            var probe = _portProbe(settings.PortName);
            if (probe.Status == PortAvailability.Occupied) throw new PortOccupiedException(probe.Message);
            if (probe.Status != PortAvailability.Available) throw new IOException(probe.Message);

            device = new ModbusDevice(settings, _transportFactory) { TimeoutOverrideMs = _transactionTimeoutOverrideMs };
            device.FrameLogged += OnFrameLogged;
            device.Open();
            var identity = DeviceIdentity.Read(device, cancellationToken);
            Array.Clear(_parameters, 0, _parameters.Length);
            if (identity.CanWriteBusiness)
            {
                // 与原生窗口连接时相同：逐通道读参数块入缓存（录制、部分写入与基准测试依赖它）。
                var channelService = CreateChannelService(device, identity.Channels);
                for (var channel = 0; channel < identity.Channels; channel++)
                    _parameters[channel] = channelService.ReadParameters(channel, cancellationToken);
            }
            lock (_gate)
            {
                _device = device;
                _identity = identity;
                _state = SessionConnectionState.Connected;
                _consecutiveFailures = 0;
                _snapshotMode = 0;
            }

            LogMessage?.Invoke($"已连接：{settings}；{identity.ModelName}，{identity.Channels} 路");
            StateChanged?.Invoke(identity);
            StartPolling();
        }
        catch
        {
            device?.Dispose();
            lock (_gate)
            {
                _device = null;
                _identity = null;
                _state = SessionConnectionState.Disconnected;
            }

            throw;
        }
    }

    /// <summary>
    /// Manual/validation disconnect. Idempotent: a concurrent or repeated call joins the
    /// disconnect already in flight (or returns the last record once everything is gone).
    /// </summary>
    public Task<DisconnectRecord> DisconnectAsync(string reason, int timeoutMs = PollStopTimeoutMs) =>
        BeginDisconnect(DisconnectRecord.Manual(reason), fromPollLoop: false, timeoutMs);

    /// <summary>
    /// The single entry point for tearing down the session, shared by manual calls and the poll
    /// loop; at most one teardown runs at a time.
    /// </summary>
    private Task<DisconnectRecord> BeginDisconnect(DisconnectRecord record, bool fromPollLoop, int timeoutMs)
    {
        TaskCompletionSource<DisconnectRecord> completion;
        lock (_gate)
        {
            // 唯一断开权：已有断开在途时的重入调用复用同一任务，绝不二次释放句柄
            if (_disconnectTask is { IsCompleted: false })
            {
                // A second caller gets the same task back and shares its result or exception.
                return _disconnectTask;
            }

            // A session that is already fully idle completes at once. The first record is kept if
            // one exists; otherwise this record becomes the last one.
            if (_state == SessionConnectionState.Disconnected && _pollTask is null && _device is null)
            {
                _lastDisconnect ??= record;
                return Task.FromResult(_lastDisconnect);
            }

            // Disconnecting is set under the same lock that creates the task. IsConnected turns
            // false at once, and the poll loop leaves at its next state check.
            _state = SessionConnectionState.Disconnecting;
            // RunContinuationsAsynchronously keeps awaiting callers from running their
            // continuations inside TrySetResult on the teardown thread.
            completion = new TaskCompletionSource<DisconnectRecord>(TaskCreationOptions.RunContinuationsAsynchronously);
            _disconnectTask = completion.Task;
            // The teardown runs on a pool thread, outside _gate and off the caller's thread; the
            // caller only receives the task.
            _ = Task.Run(() => RunDisconnectAsync(record, fromPollLoop, timeoutMs, completion));
        }

        return completion.Task;
    }

    /// <summary>
    /// Teardown order: stop the loop (unless the loop itself asked for this), detach the device,
    /// drain it, dispose it, clear the shared fields, raise events, then complete the task.
    /// </summary>
    private async Task RunDisconnectAsync(
        DisconnectRecord record,
        bool fromPollLoop,
        int timeoutMs,
        TaskCompletionSource<DisconnectRecord> completion)
    {
        try
        {
            if (!fromPollLoop)
            {
                // The result is ignored: the device is released even if the loop did not exit
                // within timeoutMs.
                await StopPollingAsync(timeoutMs).ConfigureAwait(false);
            }
            else
            {
                LogMessage?.Invoke("轮询循环已退出（自动断开）");
            }

            // Detaching also unsubscribes the frame log, so frames from the port being closed no
            // longer reach FrameLogged.
            var detached = DetachDevice();
            if (detached is not null)
            {
                // 清掉在途半帧与未处理垃圾，下一次连接从干净接收缓冲开始；
                // 放在 Dispose 之前（句柄释放后不可用）。
                try
                {
                    // The drain must happen before Dispose because the handle cannot be used
                    // afterwards; a drain failure is only logged and does not stop the release.
                    detached.DrainReceiveBuffer();
                }
                catch (Exception drainEx)
                {
                    DiagnosticLog?.Invoke($"断开前清缓冲异常：{drainEx.Message}");
                }

                // Dispose is reached only through the reference returned by DetachDevice, so the
                // handle is released once.
                detached.Dispose();
                LogMessage?.Invoke($"串口已释放：{detached.Settings.PortName}");
            }

            CancellationTokenSource? ctsDisposable;
            lock (_gate)
            {
                // All session fields are reset in one lock so observers never see a half-cleared
                // session.
                ctsDisposable = _pollCts;
                _pollCts = null;
                _pollTask = null;
                _identity = null;
                _lastDisconnect = record;
                _state = SessionConnectionState.Disconnected;
                // 断开即复位：下次连接直接回到实时监控（无需再次手工恢复）
                _monitoringPaused = false;
                // The sampling-rate service is bound to the old device, so it is dropped here and
                // rebuilt lazily on the next sampling-rate call.
                _samplingRateService = null;
                SamplingRateCode = null;
                // Recording stops with the connection; the rows collected so far remain available
                // for export.
                _recorder.Stop();
            }

            // Disposed outside the lock, after the field has been cleared, so no other path can
            // pick this CTS up again.
            ctsDisposable?.Dispose();
            LogMessage?.Invoke(record.ToLogLine());
            // StateChanged(null) comes before Disconnected, and the task completes last, so
            // awaiters resume only after both events have run.
            StateChanged?.Invoke(null);
            Disconnected?.Invoke(record);
            completion.TrySetResult(record);
        }
        catch (Exception ex)
        {
            // Any exception falls back to ForceResetCore and faults the task. On this path
            // _lastDisconnect keeps its earlier value.
            LogMessage?.Invoke($"断开过程异常，执行强制复位：{ex.Message}");
            ForceResetCore();
            completion.TrySetException(ex);
        }
    }

    /// <summary>Best-effort reset when normal shutdown threw (e.g. port likely closed). Clears all state.</summary>
    public void ForceReset()
    {
        // ForceReset adds the StateChanged(null) notification on top of the core reset.
        ForceResetCore();
        StateChanged?.Invoke(null);
    }

    /// <summary>
    /// Cancels the loop and releases the device without waiting or draining, then clears the same
    /// fields as a normal disconnect; _disconnectTask is not touched.
    /// </summary>
    private void ForceResetCore()
    {
        try
        {
            // Only cancels. The loop sees either the cancellation or the Disconnected state set
            // below and exits on its own.
            _pollCts?.Cancel();
        }
        catch (ObjectDisposedException)
        {
        }

        var device = DetachDevice();
        try
        {
            // A failure while releasing the port is logged, and the reset continues.
            device?.Dispose();
        }
        catch (Exception ex)
        {
            LogMessage?.Invoke($"强制释放串口异常：{ex.Message}");
        }

        CancellationTokenSource? ctsDisposable;
        lock (_gate)
        {
            ctsDisposable = _pollCts;
            _pollCts = null;
            _pollTask = null;
            _identity = null;
            _recorder.Stop();
            _samplingRateService = null;
            SamplingRateCode = null;
            _state = SessionConnectionState.Disconnected;
            _monitoringPaused = false;
        }

        ctsDisposable?.Dispose();
    }

    public void Dispose()
    {
        // _disposed is set once under _gate; a second Dispose returns at once. The poll loop
        // checks this flag so it starts no automatic disconnect during disposal.
        lock (_gate)
        {
            if (_disposed)
            {
                return;
            }

            _disposed = true;
        }

        try
        {
            // Dispose cancels the loop but does not wait for it.
            _pollCts?.Cancel();
        }
        catch (ObjectDisposedException)
        {
        }

        var device = DetachDevice();
        try
        {
            // A failure while releasing the port is logged, and the remaining fields are still
            // cleared.
            device?.Dispose();
        }
        catch (Exception ex)
        {
            LogMessage?.Invoke($"释放串口异常：{ex.Message}");
        }

        CancellationTokenSource? ctsDisposable;
        lock (_gate)
        {
            ctsDisposable = _pollCts;
            _pollCts = null;
            _pollTask = null;
            _identity = null;
            _recorder.Stop();
            _state = SessionConnectionState.Disconnected;
        }

        ctsDisposable?.Dispose();
    }

    /// <summary>
    /// Throws IOException when not connected and AccessDeniedException when the role cannot write.
    /// Callers run it before EnterOperation, so a rejected request never joins the command queue.
    /// </summary>
    public void RequireWriteAccess()
    {
        if (!IsConnected)
        {
            throw new IOException("尚未连接设备");
        }

        if (!UiPermissions.CanWriteParameters(Access))
        {
            throw new AccessDeniedException(Access);
        }
    }

    /// <summary>
    /// Reads the identification registers of the attached device; throws IOException when none is
    /// attached.
    /// </summary>
    public DeviceIdentity ReadIdentity(CancellationToken cancellationToken) =>
        DeviceIdentity.Read(RequireDevice(), cancellationToken);

    /// <summary>
    /// One single-register read per installed channel. The slots after identity.Channels are filled
    /// with 0x9000 without a read; for example, a 4-channel device gets 4 reads and words[4..7] are
    /// all 0x9000.
    /// </summary>
    public ushort[] ReadChannelStatusWords(CancellationToken cancellationToken)
    {
        var device = RequireDevice();
        var identity = RequireIdentity();
        var words = new ushort[8];
        for (var channel = 0; channel < 8; channel++)
        {
            words[channel] = channel < identity.Channels
                ? device.Read(RegisterMap.ChannelStatusAddress(channel), 1, cancellationToken, TransactionKind.Command)[0]
                : ChannelStatus.NotInstalledStatus;
        }

        return words;
    }

    /// <summary>
    /// The pattern used by the command methods: check access, take the command gate, build a
    /// short-lived service, and release the gate in finally even when the read throws.
    /// </summary>
    public ChannelSnapshot ReadSnapshot(int channel, CancellationToken cancellationToken)
    {
        RequireWriteAccess();
        EnterOperation();
        try
        {
            var service = new ChannelService(RequireDevice(), RequireIdentity().Channels);
            var snapshot = service.ReadSnapshot(channel, cancellationToken);
            _parameters[channel] = snapshot.Parameters;
            return snapshot;
        }
        finally
        {
            ExitOperation();
        }
    }

    /// <summary>
    /// The service writes the parameters and checks them by reading them back, as the log line
    /// states.
    /// </summary>
    public ParameterWriteResult WriteParameters(int channel, ChannelParameters target, CancellationToken cancellationToken)
    {
        RequireWriteAccess();
        EnterOperation();
        try
        {
            var service = new ChannelService(RequireDevice(), RequireIdentity().Channels);
            var result = service.WriteParameters(channel, target, cancellationToken);
            // The cache takes the read-back image, so the recorder and the sanity checks use what
            // the device actually reports.
            _parameters[channel] = result.Current;
            LogMessage?.Invoke($"CH{channel} 参数已写入并回读一致；{result.Summary}"
                + (result.ChangedFields.Count == 0 ? "" : "；变更：" + string.Join("、", result.ChangedFields)));
            return result;
        }
        finally
        {
            ExitOperation();
        }
    }

    /// <summary>
    /// Returns the service's result and logs the tare value that was requested.
    /// </summary>
    public int SetPresetTare(int channel, int tareRaw, CancellationToken cancellationToken)
    {
        RequireWriteAccess();
        EnterOperation();
        try
        {
            var service = new ChannelService(RequireDevice(), RequireIdentity().Channels);
            var result = service.SetPresetTare(channel, tareRaw, cancellationToken);
            // The cache takes the new tare, so a later partial parameter write keeps it.
            if (_parameters[channel] is { } cached)
            {
                _parameters[channel] = cached with { PresetTare = result };
            }
            LogMessage?.Invoke($"CH{channel} 预置皮重已写入并回读运行皮重一致：{tareRaw}");
            return result;
        }
        finally
        {
            ExitOperation();
        }
    }

    /// <summary>
    /// 执行标定类动作：先读实时块做前置检查，通过才派发；
    /// 执行后读取操作状态，**不自动重发**。
    /// </summary>
    public ActionResult ExecuteAction(int channel, ChannelAction action, CancellationToken cancellationToken)
    {
        // Holds the command gate for the whole sequence: precheck read, dispatch, status read and
        // autosave wait, so no poll frame is sent in between.
        RequireWriteAccess();
        EnterOperation();
        try
        {
            var device = RequireDevice();
            var identity = RequireIdentity();

            // 前置检查：动作派发前必读（超时则拒绝动作，绝不盲发）
            RealtimeBlock pre;
            try
            {
                // The precheck read is a Command transaction, so it counts against the gate like
                // any other command.
                pre = ReadRealtimeBlock(device, identity, cancellationToken, TransactionKind.Command);
            }
            catch (Exception ex) when (ex is ModbusTimeoutException or TimeoutException)
            {
                var abort = $"CH{channel} {ChannelActionText.Describe(action)}前置检查失败："
                          + $"读取状态字/数据年龄无应答（{ex.Message}），未发送动作命令";
                DiagnosticLog?.Invoke(abort);
                throw new ChannelActionException(abort);
            }

            // The gate is evaluated on the block just read, so stale Realtime data cannot approve
            // an action.
            var gate = ActionPrecheck.Evaluate(channel, pre, action);
            var trace = $"动作前置检查：{gate.Trace} action={(ushort)action}（{ChannelActionText.Describe(action)}） -> "
                      + (gate.Allowed ? "允许" : "拒绝：" + gate.ReasonZh);
            // The trace is stored before the dispatch decision, so a refused action still leaves
            // its reasoning in LastActionTrace.
            LastActionTrace = trace;
            LogMessage?.Invoke(trace);
            DiagnosticLog?.Invoke(trace);
            if (!gate.Allowed)
            {
                // 结构化拒绝：UI 侧据此区分拒绝原因
                throw new ActionPrecheckException(gate);
            }

            // ActionService gets the channel count from identity; the status and parameter reads
            // after it go through CreateChannelService.
            var service = new ActionService(device, identity.Channels);
            ActionResult result;
            try
            {
                result = service.Execute(channel, action, cancellationToken);
            }
            catch (ChannelActionException ex)
            {
                // The failure message adds a fresh status read from DescribeLiveChannelState and
                // the base address from the gate; the action is not sent again.
                var message = $"CH{channel}（基址 0x{gate.BaseAddress:X4}）{ChannelActionText.Describe(action)}失败：{ex.Message}；{DescribeLiveChannelState(device, identity, channel, gate)}；未自动重发";
                LastActionTrace = trace + " -> 失败：" + message;
                DiagnosticLog?.Invoke(LastActionTrace);
                throw new ChannelActionException(message);
            }
            catch (Exception ex) when (ex is TimeoutException)
            {
                // A timeout while waiting for the result is reported the same way, asking the
                // operator to check before confirming.
                var message = $"CH{channel}（基址 0x{gate.BaseAddress:X4}）{ChannelActionText.Describe(action)}等待结果超时；"
                    + $"{DescribeLiveChannelState(device, identity, channel, gate)}；"
                    + $"原因：{ex.Message}；未自动重发，请检查采样状态后确认";
                LastActionTrace = trace + " -> 超时：" + message;
                DiagnosticLog?.Invoke(LastActionTrace);
                throw new ChannelActionException(message);
            }

            // A successful action is followed by an operation-status read; its text goes into the
            // log and the trace.
            var status = CreateChannelService(device, identity.Channels)
                .ReadOperationStatus(channel, cancellationToken);
            if (action == ChannelAction.RestoreChannelDefaults)
            {
                // Restoring defaults changes the device parameters, so the cache is refreshed
                // instead of keeping the old image.
                _parameters[channel] = CreateChannelService(device, identity.Channels).ReadParameters(channel, cancellationToken);
            }

            var successMessage = $"CH{channel} {result.Message}；操作状态 {status.StatusText}";

            // 标定类动作在设备内部生效后，等待自动保存确认写入 Flash（H0007 未保存掩码清零）。
            SaveResult? autoSave = null;
            string? autoSaveError = null;
            // Only these three calibration actions wait for the autosave to flash; every other
            // action returns without that wait.
            if (action is ChannelAction.SpanCalibration
                or ChannelAction.ZeroCalibration or ChannelAction.TheoreticalCalibration)
            {
                try
                {
                    autoSave = new SaveService(device).WaitForAutoSave(channel, cancellationToken);
                    successMessage += $"；已保存到设备（H0007 未保存掩码=0x{autoSave.UnsavedMask:X4}）";
                }
                catch (Exception saveEx)
                {
                    // The error is kept, not thrown here, so the message can report both that the
                    // calibration worked and that the save failed.
                    autoSaveError = saveEx.Message;
                }
            }

            // This throws after the action itself has succeeded; RetryActionAutoSave is the path
            // for trying the save again on that channel.
            if (autoSaveError is not null)
            {
                // 「标定值已生效但 Flash 未保存」必须作为抛错返回给调用方，
                // 不能仅记日志后正常返回，否则调用方会把它误判为成功。
                var saveFailureMessage = successMessage + "；标定已生效但尚未确认写入 Flash（H0007 该通位未清零），请点重试保存（原因："
                    + autoSaveError + "）";
                LastActionTrace = trace + " -> 标定成功但自动保存失败：" + saveFailureMessage;
                DiagnosticLog?.Invoke(LastActionTrace);
                LogMessage?.Invoke(saveFailureMessage);
                throw new ChannelActionException(saveFailureMessage);
            }

            LastActionTrace = trace + " -> 成功：" + successMessage;
            DiagnosticLog?.Invoke(LastActionTrace);
            LogMessage?.Invoke(successMessage);
            // The with-expression copies the result and adds the autosave fields. An action that
            // is not a calibration returns AutoSaved false and UnsavedMask 0.
            return result with
            {
                AutoSaved = autoSave is not null,
                UnsavedMask = autoSave?.UnsavedMask ?? 0,
                AutoSaveMessage = autoSave?.Message,
            };
        }
        finally
        {
            ExitOperation();
        }
    }

    /// <summary>
    /// Builds the state text for a failure message. It reads with CancellationToken.None so a
    /// cancelled caller still gets current data; if the read fails, the status and age from the
    /// precheck gate are used instead.
    /// </summary>
    private string DescribeLiveChannelState(
        ModbusDevice device,
        DeviceIdentity identity,
        int channel,
        ActionGate fallback)
    {
        try
        {
            // A full realtime read through RealtimeBlock.Read, not through the snapshot-mode path;
            // only the requested channel is used.
            var live = RealtimeBlock.Read(device, identity, CancellationToken.None, TransactionKind.Command, null)
                .Channels[channel];
            return $"当时状态字 0x{live.Status:X4}（{ChannelStatus.Describe(live.Status, live.AgeMs)}），"
                + $"数据年龄 {live.AgeMs} ms";
        }
        catch (Exception)
        {
            return $"当时状态字 0x{fallback.Status:X4}（前置检查快照），数据年龄 {fallback.AgeMs} ms";
        }
    }

    /// <summary>
    /// Reads the channel's current parameters, writes them back unchanged with
    /// ForceWriteParameters, then waits for that channel's autosave, all inside one gate hold.
    /// </summary>
    public SaveResult RetryActionAutoSave(int channel, CancellationToken cancellationToken)
    {
        RequireWriteAccess();
        EnterOperation();
        try
        {
            var device = RequireDevice();
            var service = CreateChannelService(device, RequireIdentity().Channels);
            var target = service.ReadParameters(channel, cancellationToken);
            service.ForceWriteParameters(channel, target, cancellationToken);
            return new SaveService(device).WaitForAutoSave(channel, cancellationToken);
        }
        finally
        {
            ExitOperation();
        }
    }

    public SaveResult SaveAll(CancellationToken cancellationToken)
    {
        RequireWriteAccess();
        EnterOperation();
        try
        {
            // The service's result message is logged as it is and the result is returned
            // unchanged.
            var result = new SaveService(RequireDevice()).SaveAll(cancellationToken);
            LogMessage?.Invoke(result.Message);
            return result;
        }
        finally
        {
            ExitOperation();
        }
    }

    public SaveProgress StartSave(CancellationToken cancellationToken)
    {
        RequireWriteAccess();
        EnterOperation();
        try
        {
            // Starts the save and returns the progress for the caller to follow with
            // ReadSaveProgress.
            var progress = new SaveService(RequireDevice()).Begin(cancellationToken);
            LogMessage?.Invoke("读取保存状态（H000A/H000B）");
            return progress;
        }
        finally
        {
            ExitOperation();
        }
    }

    /// <summary>Lightweight poll of the save progress, no autosave/identity side effects.</summary>
    public SaveProgress ReadSaveProgress(CancellationToken cancellationToken)
    {
        // Only a connection is required here, not write access, so any role can follow the
        // progress of a save.
        if (!IsConnected)
        {
            throw new IOException("尚未连接设备");
        }
        EnterOperation();
        try
        {
            return new SaveService(RequireDevice()).ReadProgress(cancellationToken);
        }
        finally
        {
            ExitOperation();
        }
    }

    public BatchActionResult ExecuteActionsBatch(IReadOnlyList<ChannelAction?> actions, CancellationToken cancellationToken)
    {
        RequireWriteAccess();
        EnterOperation();
        try
        {
            var device = RequireDevice();
            var identity = RequireIdentity();
            // The batch runs first; the status read below happens only after every action has been
            // dispatched.
            var results = new ActionService(device, identity.Channels).ExecuteBatch(actions, cancellationToken);
            var channelService = CreateChannelService(device, identity.Channels);
            foreach (var restored in results.Where(result => result.Action == ChannelAction.RestoreChannelDefaults))
            {
                _parameters[restored.Channel] = channelService.ReadParameters(restored.Channel, cancellationToken);
            }
            var statusWords = new ushort[8];
            var errorWords = new ushort[8];
            // Four words are read per installed channel and the first two are kept as status and
            // error code; uninstalled slots stay 0.
            for (var channel = 0; channel < identity.Channels; channel++)
            {
                var words = device.Read(RegisterMap.OperationStatusAddress(channel), 4, cancellationToken, TransactionKind.Command);
                statusWords[channel] = words[0];
                errorWords[channel] = words[1];
            }

            // The message lists each action as its numeric code, followed by all eight status and
            // error words, uninstalled slots included.
            var message = $"批量动作：{string.Join("、", results.Select(result => $"CH{result.Channel} {(ushort)result.Action}"))}"
                          + $"；操作状态={string.Join(",", statusWords)}；错误码={string.Join(",", errorWords)}";
            LogMessage?.Invoke(message);
            return new BatchActionResult(results, statusWords, errorWords);
        }
        finally
        {
            ExitOperation();
        }
    }

    public (ModbusCommSettings Staged, ModbusCommSettings Current, CommApplyProgress Progress) ReadCommunication(CancellationToken cancellationToken)
    {
        RequireWriteAccess();
        EnterOperation();
        try
        {
            // The apply status is polled every 25 ms for up to 4000 ms, with 100 ms of grace
            // before an unconfirmed result.
            var service = new CommunicationService(RequireDevice());
            // Staged, current and progress are read in that order within one gate hold, so no
            // other command runs between them.
            return (service.ReadStaged(cancellationToken), service.ReadCurrent(cancellationToken), service.ReadProgress(cancellationToken));
        }
        finally
        {
            ExitOperation();
        }
    }

    public CommunicationApplyResult ApplyCommunication(ModbusCommSettings target, CancellationToken cancellationToken)
    {
        RequireWriteAccess();
        EnterOperation();
        try
        {
            // Same service settings as ReadCommunication; Apply does the write and readback
            // itself, and its message is logged.
            var service = new CommunicationService(RequireDevice());
            var result = service.Apply(target, cancellationToken);
            LogMessage?.Invoke(result.Message);
            return result;
        }
        finally
        {
            ExitOperation();
        }
    }

    public FactoryResetResult FactoryReset(CancellationToken cancellationToken)
    {
        RequireWriteAccess();
        EnterOperation();
        try
        {
            var service = new FactoryResetService(RequireDevice());
            // Channel count from identity, null for the second argument; the summary is logged.
            var result = service.Execute(RequireIdentity().Channels, null, cancellationToken);
            // Restored defaults change the parameters and the sampling rate, so the cache is
            // refreshed as after a single restore.
            var channelService = CreateChannelService(RequireDevice(), RequireIdentity().Channels);
            foreach (var restored in result.Channels.Where(item => item.Success))
            {
                _parameters[restored.Channel] = channelService.ReadParameters(restored.Channel, cancellationToken);
            }
            SamplingRateCode = result.SamplingRateReadback;
            LogMessage?.Invoke($"一键恢复出厂：{result.Summary}");
            return result;
        }
        finally
        {
            ExitOperation();
        }
    }

    public ChannelDiagnostics ReadDiagnostics(int channel, CancellationToken cancellationToken)
    {
        // Diagnostics use their own permission check instead of write access.
        if (!IsConnected)
        {
            throw new IOException("尚未连接设备");
        }

        if (!UiPermissions.CanReadDiagnostics(Access))
        {
            throw new AccessDeniedException(Access);
        }

        EnterOperation();
        try
        {
            var service = new ChannelService(RequireDevice(), RequireIdentity().Channels);
            return service.ReadDiagnostics(channel, cancellationToken);
        }
        finally
        {
            ExitOperation();
        }
    }

    /// <summary>Manually refresh identification registers only.</summary>
    public DeviceIdentity ReadIdentityOnce(CancellationToken cancellationToken)
    {
        // Reads the identification registers under the command gate. The cached _identity is not
        // replaced, so Access and Identity keep their values.
        if (!IsConnected)
        {
            throw new IOException("尚未连接设备");
        }

        EnterOperation();
        try
        {
            return DeviceIdentity.Read(RequireDevice(), cancellationToken);
        }
        finally
        {
            ExitOperation();
        }
    }

    /// <summary>
    /// Pause real-time monitoring and hand the bus over to commands
    /// (先停轮询线程、再清接收缓冲，保证命令不被轮询帧抢字节)。
    /// The port stays open; polling resumes when <see cref="ResumeMonitoring"/> is called.
    /// </summary>
    public async Task<bool> PauseMonitoringAsync(int timeoutMs = PollStopTimeoutMs)
    {
        // Pause and resume each wait up to five seconds for _monitoringSwitch before changing the
        // loop, and leave it untouched when another switch still holds it.
        if (!await _monitoringSwitch.WaitAsync(TimeSpan.FromSeconds(5)).ConfigureAwait(false))
        {
            return false;
        }
        try
        {
            return await PauseMonitoringCoreAsync(timeoutMs).ConfigureAwait(false);
        }
        finally
        {
            _monitoringSwitch.Release();
        }
    }

    private async Task<bool> PauseMonitoringCoreAsync(int timeoutMs)
    {
        // With no connection there is no loop to stop, so the pause reports success without
        // setting the pause flag.
        if (!IsConnected)
        {
            return true;
        }

        // Even if the loop does not stop in time, the pause goes on and the flag is set; the
        // return value tells the caller whether it stopped.
        var stopped = await StopPollingAsync(timeoutMs).ConfigureAwait(false);

        CancellationTokenSource? old;
        lock (_gate)
        {
            // The CTS is removed and disposed here; resuming goes through StartPolling, which
            // creates a new one.
            old = _pollCts;
            _pollCts = null;
        }

        old?.Dispose();

        // 轮询已停：清掉串口接收缓冲中残留的半帧/垃圾再交给命令
        ModbusDevice? device;
        lock (_gate)
        {
            device = _device;
        }

        try
        {
            // The drain happens after the loop has stopped, so the next command does not read a
            // leftover poll reply as its own answer.
            device?.DrainReceiveBuffer();
        }
        catch (Exception ex)
        {
            DiagnosticLog?.Invoke($"暂停轮询后清缓冲异常：{ex.Message}");
        }

        _monitoringPaused = true;

        DiagnosticLog?.Invoke($"通信调度：实时监控轮询已暂停（停止={stopped}），串口保持打开");
        LogMessage?.Invoke("实时监控已暂停（命令仍可执行）");
        return stopped;
    }

    public void ResumeMonitoring()
    {
        // Same five-second wait on _monitoringSwitch as pausing.
        if (!_monitoringSwitch.Wait(TimeSpan.FromSeconds(5)))
        {
            return;
        }
        try
        {
            lock (_pollLock)
            {
                // On a disconnected session resume does nothing; the next connection decides about
                // polling.
                if (!IsConnected)
                {
                    return;
                }

                var existing = _pollTask;
                // If a loop is still alive, resume only clears the flag instead of starting a
                // second loop.
                if (existing is not null && !existing.IsCompleted)
                {
                    _monitoringPaused = false;
                    return;
                }

                // 只允许单路轮询启动，复用 StartPolling 的串行启动语义
                StartPolling();
            }

            // Logged only after StartPolling was reached; the early returns above leave no log
            // line.
            DiagnosticLog?.Invoke("通信调度：实时监控轮询已恢复");
        }
        finally
        {
            _monitoringSwitch.Release();
        }
    }

    /// <summary>
    /// Snapshot mode 0 means untried, 1 means verified and 2 means pinned to per-channel reads.
    /// Every successful snapshot sets 1, and the first failure from mode 0 pins 2.
    /// </summary>
    private RealtimeBlock ReadRealtimeBlock(
        ModbusDevice device,
        DeviceIdentity identity,
        CancellationToken cancellationToken,
        TransactionKind kind)
    {
        // 2 = 钉住不可用，直接逐通道读
        if (Volatile.Read(ref _snapshotMode) != 2)
        {
            // Tried unless the mode is pinned; on success the mode becomes 1 and the block is
            // returned.
            if (RealtimeBlock.TryReadSnapshot(device, identity, cancellationToken, kind, out var block, out var reason))
            {
                Volatile.Write(ref _snapshotMode, 1);
                return block;
            }

            // 首次判定不可用即钉住回退逐通道轮询
            if (Interlocked.CompareExchange(ref _snapshotMode, 2, 0) == 0)
            {
                // From mode 0 the exchange pins 2 and logs once, and the outer check skips
                // snapshots from then on. From mode 1 the exchange leaves 1 in place and logs
                // nothing, so this read falls back while later reads try the snapshot again.
                LogMessage?.Invoke("实时快照区不可用（" + reason + "），已自动回退逐通道轮询（本会话仅提示一次）");
            }
        }

        // Reached after a pinned mode or a failed snapshot attempt; reads the block one channel at
        // a time.
        return RealtimeBlock.ReadByChannel(device, identity, cancellationToken, kind);
    }

    /// <summary>
    /// UI single-poll of the realtime block — same read the polling loop runs, minus any recording
    /// side effects. Used by the workbench header when the user has paused polling so the screen
    /// always shows the live measurement.
    /// </summary>
    public WorkbenchRealtime ReadRealtimeOnce(CancellationToken cancellationToken)
    {
        // A single read under the command gate, so it is serialised with commands and with the
        // poll loop's yield check.
        if (!IsConnected)
        {
            throw new IOException("尚未连接设备");
        }

        EnterOperation();
        try
        {
            var device = RequireDevice();
            var block = ReadRealtimeBlock(device, RequireIdentity(), cancellationToken, TransactionKind.Command);
            // Reuses the latest poll sequence without advancing it and records nothing, so
            // recorded rows keep counting only poll reads.
            return new WorkbenchRealtime(_readSequence, DateTimeOffset.Now, block, BuildBatchFlags(block));
        }
        finally
        {
            ExitOperation();
        }
    }

    /// <summary>
    /// Packs per-channel status into one bitmask per flag, with bit n for channel n, so channels
    /// 0–7 fit in a ushort. Uninstalled channels leave every bit clear.
    /// </summary>
    private static ushort[] BuildBatchFlags(RealtimeBlock block)
    {
        ushort weightUsable = 0;
        ushort samplingValid = 0;
        ushort stable = 0;
        ushort bit10Clear = 0;
        ushort bit14Set = 0;
        ushort bit8Set = 0;
        ushort bit9Set = 0;
        foreach (var channel in block.Channels)
        {
            // Uninstalled channels are skipped, so their bits stay 0 in every mask, including
            // bit10Clear.
            if (!channel.Installed)
            {
                continue;
            }

            // Example: channel 2 with status 0x0005 and a usable weight gets bit 4 in
            // weightUsable, stable and samplingValid, and also in bit10Clear because 0x0400 is not
            // set.
            var bit = 1 << channel.Channel;
            var status = channel.Status;

            // Stable is counted only for usable weights, so an unstable or stale channel never
            // reports stable.
            if (ChannelStatus.WeightUsable(status, channel.AgeMs))
            {
                weightUsable |= (ushort)bit;
                stable |= (ushort)((status & ChannelStatus.StableBit) != 0 ? bit : 0);
            }

            if ((status & ChannelStatus.SamplingValidBit) != 0)
            {
                samplingValid |= (ushort)bit;
            }

            if ((status & ChannelStatus.UncalibratedBit) == 0)
            {
                bit10Clear |= (ushort)bit;
            }

            if ((status & ChannelStatus.ZeroValidBit) != 0)
            {
                bit14Set |= (ushort)bit;
            }

            if ((status & ChannelStatus.SamplingFaultBit) != 0)
            {
                bit8Set |= (ushort)bit;
            }

            if ((status & ChannelStatus.OverloadBit) != 0)
            {
                bit9Set |= (ushort)bit;
            }
        }

        // Fixed order of eight words: usable, sampling, stable, bit 10 clear, bit 14, bit 8, bit 9,
        // then the block's unsaved mask unchanged.
        return [weightUsable, samplingValid, stable, bit10Clear, bit14Set, bit8Set, bit9Set, block.UnsavedMask];
    }

    /// <summary>无砝码标定前置检查：读取实时状态与通道参数并评估标定方案。</summary>
    public (TheoreticalCalibrationPlan Plan, ChannelParameters Parameters) ReadCalibrationPrecheck(int channel, CancellationToken cancellationToken)
    {
        RequireWriteAccess();
        EnterOperation();
        try
        {
            var identity = RequireIdentity();
            var device = RequireDevice();
            // A full realtime read through RealtimeBlock.Read, not through the snapshot-mode path.
            var live = RealtimeBlock.Read(device, identity, cancellationToken, TransactionKind.Command, null);
            var parameters = _parameters[channel];
            // The device is read only when the cache is empty; otherwise the cached image is used,
            // which may date from an earlier write.
            if (parameters is null)
            {
                parameters = CreateChannelService(device, identity.Channels).ReadParameters(channel, cancellationToken);
                _parameters[channel] = parameters;
            }

            // The plan is worked out on the host from the live block and the parameters; nothing
            // is written to the device here.
            var plan = TheoreticalCalibrationPlan.Evaluate(channel, live, parameters);
            // Missing theory span or expected full scale print as a dash; the refusal reason is
            // added only when the plan is not allowed.
            var trace = $"无砝码量标预检：channel={channel} base=0x{RegisterMap.ChannelBase(channel):X4} "
                      + $"status=0x{plan.Status:X4} age={plan.AgeMs}ms ratedLoad={plan.RatedLoad} "
                      + $"sensitivity={plan.Sensitivity} zeroCalibrated={plan.ZeroCalibrated} "
                      + $"theorySpan={plan.TheorySpanCodes?.ToString() ?? "—"} "
                      + $"expectedFullScale={(plan.ExpectedFullScaleCode?.ToString() ?? "—")} "
                      + $"allowed={plan.Allowed}" + (plan.Allowed ? "" : "；" + plan.ReasonZh);
            DiagnosticLog?.Invoke(trace);
            return (plan, parameters);
        }
        finally
        {
            ExitOperation();
        }
    }

    public ParameterSanityReport ReadParameterSanity(
        int channel,
        int? measuredPeakToPeak,
        CancellationToken cancellationToken)
    {
        // Only a connection is checked; the evaluation itself needs no bus access when the cache
        // is filled.
        if (!IsConnected)
        {
            throw new IOException("尚未连接设备");
        }

        ChannelParameters? parameters;
        lock (_gate)
        {
            // A cached image avoids bus traffic altogether; the gate is taken only when the device
            // must be read.
            parameters = channel is >= 0 and < 8 ? _parameters[channel] : null;
        }

        if (parameters is null)
        {
            EnterOperation();
            try
            {
                parameters = CreateChannelService(RequireDevice(), RequireIdentity().Channels).ReadParameters(channel, cancellationToken);
                _parameters[channel] = parameters;
            }
            finally
            {
                ExitOperation();
            }
        }

        // Evaluated after the gate has been released; measuredPeakToPeak may be null and is passed
        // on as given.
        var report = ParameterSanityReport.Evaluate(channel, parameters, measuredPeakToPeak);
        DiagnosticLog?.Invoke($"参数自检：channel={channel} divisions=1:{report.Divisions} "
            + $"residual={report.EstimatedResidualNoiseCodes?.ToString() ?? "—"} "
            + $"stableRange={report.StableRangeCodes?.ToString() ?? "—"} "
            + $"issues={report.Issues.Count} {report.RecommendationSummaryZh}");
        return report;
    }

    public CalibrationLiveRead ReadCalibrationLive(int channel, CancellationToken cancellationToken)
    {
        if (!IsConnected)
        {
            throw new IOException("尚未连接设备");
        }

        // The range is checked before queueing, so a bad channel number never takes the command
        // gate.
        if (channel is < 0 or > 7)
        {
            throw new ArgumentOutOfRangeException(nameof(channel), channel, "通道号必须是 0～7");
        }

        EnterOperation();
        try
        {
            // One 16-word read from the channel base. Words 0–1 are net weight, 2 status, 3 age,
            // 4–5 gross weight, 6–7 run tare, 8–9 raw code; words 10–15 are not used.
            var words = RequireDevice().Read(RegisterMap.ChannelBase(channel), RegisterMap.RealtimeWords, cancellationToken, TransactionKind.Command);
            var netWeight = WordCodec.ToI32(words[0], words[1]);
            var grossWeight = WordCodec.ToI32(words[4], words[5]);
            var runTare = WordCodec.ToI32(words[6], words[7]);
            var rawCode = WordCodec.ToI32(words[8], words[9]);
            // The argument order is raw code, status, age, gross weight, net weight and run tare.
            return new CalibrationLiveRead(channel, rawCode, words[2], words[3], grossWeight, netWeight, runTare);
        }
        finally
        {
            ExitOperation();
        }
    }

    /// <summary>
    /// Reads the service/calibration information block.
    /// Requires <see cref="UiPermissions.CanReadDiagnostics"/>. Frame errors/startup count/reset cause
    /// are read first; the calibration value view is read after writing the channel selector.
    /// An old firmware without these registers is reported as unsupported.
    /// </summary>
    public ServiceInfoRead ReadServiceInfo(int calibrationChannel, CancellationToken cancellationToken)
    {
        if (!IsConnected)
        {
            throw new IOException("尚未连接设备");
        }
        if (!UiPermissions.CanReadDiagnostics(Access))
        {
            throw new AccessDeniedException(Access);
        }

        if (calibrationChannel is < 0 or > 7)
        {
            throw new ArgumentOutOfRangeException(nameof(calibrationChannel), calibrationChannel, "通道号必须是 0～7");
        }

        EnterOperation();
        try
        {
            var device = RequireDevice();
            ushort frameErrors;
            ushort startupCount;
            ushort resetCause;
            try
            {
                // Modbus exception code 0x02 (illegal data address) on any of these three reads
                // reports the whole block as unsupported.
                frameErrors = ReadServiceWord(device, RegisterMap.ServiceFrameErrors, cancellationToken);
                startupCount = ReadServiceWord(device, RegisterMap.ServiceStartupCount, cancellationToken);
                resetCause = ReadServiceWord(device, RegisterMap.ServiceResetCause, cancellationToken);
            }
            catch (ModbusException ex) when (ex.Code == 0x02)
            {
                return ServiceInfoRead.Unsupported("该固件无最小诊断集");
            }

            try
            {
                // 先写标定通道选择寄存器，再读值视图
                device.Write(RegisterMap.ServiceCalibrationSelect, [(ushort)calibrationChannel], cancellationToken, TransactionKind.Command);
                // The selector is written first, so these seven words belong to the chosen
                // calibration channel.
                var frame = device.Read(RegisterMap.ServiceCalibrationBase, RegisterMap.ServiceCalibrationWords, cancellationToken, TransactionKind.Command);
                // Word pairs are decoded as signed zero code, signed span code and unsigned span
                // reference; the seventh word holds the flags.
                var zeroCode = WordCodec.ToI32(frame[0], frame[1]);
                var spanCode = WordCodec.ToI32(frame[2], frame[3]);
                var spanReference = WordCodec.ToU32(frame[4], frame[5]);
                // In the flags, the low byte is the update id, bit 8 the frozen marker and bit 9
                // the checksum marker.
                var flags = frame[6];
                return new ServiceInfoRead(
                    Supported: true,
                    FrameErrors: frameErrors,
                    StartupCount: startupCount,
                    ResetCause: resetCause,
                    CalibrationViewSupported: true,
                    ZeroCode: zeroCode,
                    SpanCode: spanCode,
                    SpanReference: spanReference,
                    CalibrationMode: flags & 0xFF,
                    ZeroValid: (flags & 0x100) != 0,
                    SpanValid: (flags & 0x200) != 0,
                    MessageZh: null);
            }
            catch (ModbusException ex) when (ex.Code == 0x02)
            {
                // The three service words were read successfully; only the value view is missing,
                // so Supported stays true.
                return new ServiceInfoRead(
                    Supported: true, frameErrors, startupCount, resetCause,
                    CalibrationViewSupported: false, null, null, null, 0, false, false, "该固件无标定值视图");
            }
        }
        finally
        {
            ExitOperation();
        }
    }

    /// <summary>
    /// Turns a Modbus timeout into an IOException that names the address. A ModbusException with
    /// code 0x02 passes through to the caller's filter.
    /// </summary>
    private static ushort ReadServiceWord(ModbusDevice device, ushort address, CancellationToken cancellationToken)
    {
        try
        {
            return device.Read(address, 1, cancellationToken, TransactionKind.Command)[0];
        }
        catch (ModbusTimeoutException ex)
        {
            throw new IOException($"服务信息读取超时（H{address:X4}）", ex);
        }
    }

    public ushort[] ReadRawWords(ushort address, ushort count, CancellationToken cancellationToken)
    {
        if (!IsConnected)
        {
            throw new IOException("尚未连接设备");
        }

        EnterOperation();
        try
        {
            // Any address and count are passed straight to the device; only a connection is
            // required.
            return RequireDevice().Read(address, count, cancellationToken, TransactionKind.Command);
        }
        finally
        {
            ExitOperation();
        }
    }

    /// <summary>读 H0007 未保存掩码。</summary>
    public ushort ReadUnsavedMask(CancellationToken cancellationToken)
    {
        if (!IsConnected)
        {
            throw new IOException("尚未连接设备");
        }

        EnterOperation();
        try
        {
            // A single read of register 0x0007 under the command gate.
            return RequireDevice().Read(RegisterMap.AddressUnsavedMask, 1, cancellationToken, TransactionKind.Command)[0];
        }
        finally
        {
            ExitOperation();
        }
    }

    /// <summary>
    /// Created on the first sampling-rate call and dropped on disconnect, so each connection gets a
    /// service bound to its own device.
    /// </summary>
    private SamplingRateService? _samplingRateService;

    public ushort ReadSamplingRate(CancellationToken cancellationToken)
    {
        RequireWriteAccess();
        EnterOperation();
        try
        {
            // Register 9, null for the third argument, and Thread.Sleep as the wait between steps.
            _samplingRateService ??= new SamplingRateService(RequireDevice(), RegisterMap.AddressSamplingRate, null, Thread.Sleep);
            SamplingRateCode = _samplingRateService.ReadConfiguredCode(cancellationToken);
            return SamplingRateCode.Value;
        }
        finally
        {
            ExitOperation();
        }
    }

    public SamplingRateWriteResult WriteSamplingRate(ushort code, CancellationToken cancellationToken)
    {
        RequireWriteAccess();
        EnterOperation();
        try
        {
            _samplingRateService ??= new SamplingRateService(RequireDevice(), RegisterMap.AddressSamplingRate, null, Thread.Sleep);
            // SamplingRateCode takes the read-back code, not the requested one, so the property
            // shows what the device holds.
            var result = _samplingRateService.WriteAndVerify(code, 0, cancellationToken);
            SamplingRateCode = result.ReadbackCode;
            LogMessage?.Invoke(result.MessageZh);
            return result;
        }
        finally
        {
            ExitOperation();
        }
    }

    public bool TryStartRecording(out string message)
    {
        // Roles that may not record are refused before the recorder is touched; the message comes
        // from UiPermissions.
        if (!UiPermissions.CanRecord(Access))
        {
            message = UiPermissions.DescribeDenied(Access);
            return false;
        }

        // A refusal from the recorder returns its message and leaves the sequence unchanged.
        if (!_recorder.TryStart(out message))
        {
            return false;
        }

        // A new recording session starts a fresh sequence.
        _readSequence = 0;
        LogMessage?.Invoke(message);
        return true;
    }

    public void StopRecording()
    {
        _recorder.Stop();
    }

    public int ExportRecording(string path)
    {
        // The row count comes from the recorder's export and is logged together with the path.
        var rowCount = _recorder.ExportToCsv(path);
        LogMessage?.Invoke($"记录已导出：{path}（{rowCount} 行，UTF-8 BOM + CRLF，原子写）");
        return rowCount;
    }

    /// <summary>Append one live sample frame to the recorder (no-op when not recording).</summary>
    public void AppendRecordingFrame(DateTimeOffset timestamp, RealtimeBlock block)
    {
        // When not recording, nothing is read or locked.
        if (!_recorder.IsRecording)
        {
            return;
        }

        ModbusDevice? device;
        lock (_gate)
        {
            device = _device;
        }

        // Without a device there is no station number for the rows, so the frame is dropped.
        if (device is null)
        {
            return;
        }

        var station = device.Settings.Station;
        // Read once, so every row from this frame carries the same sequence.
        var sequence = _readSequence;
        // Bounded by both 8 and the block length, so a shorter block does not index past its end.
        for (var channel = 0; channel < 8 && channel < block.Channels.Count; channel++)
        {
            var live = block.Channels[channel];
            if (!live.Installed)
            {
                continue;
            }

            var parameters = _parameters[channel];
            // Channels without cached parameters have no unit or decimals; for example, with
            // channels 0 and 1 installed but only channel 0 cached, the frame adds one row.
            if (parameters is null)
            {
                continue;
            }

            var recordRow = new RecordRow(
                sequence,
                timestamp,
                station,
                channel,
                WeightFormatter.UnitName(parameters.Unit),
                WeightFormatter.Format(live.GrossWeight, parameters.Decimals, parameters.Unit),
                WeightFormatter.Format(live.NetWeight, parameters.Decimals, parameters.Unit),
                WeightFormatter.Format(live.RunTare, parameters.Decimals, parameters.Unit),
                live.RawCode,
                live.WeightUsable,
                live.AgeMs,
                live.Status);
            // Weights are formatted with the cached decimals and unit; raw code, usability, age
            // and status are copied from the live channel.
            var appendResult = _recorder.Append(recordRow);
            // Once the recorder is full, the rest of this frame is skipped as well.
            if (appendResult == RecordAppendResult.Full)
            {
                LogMessage?.Invoke($"记录已写满上限（{_recorder.MaxRows} 行），已自动停止记录，请导出 CSV");
                return;
            }
        }
    }

    private DeviceIdentity RequireIdentity()
    {
        DeviceIdentity? identity;
        lock (_gate)
        {
            identity = _identity;
        }

        // A missing identity is reported with the same IOException as a missing connection.
        return identity ?? throw new IOException("尚未连接设备");
    }

    private ChannelService CreateChannelService(ModbusDevice device, int channelCount)
    {
        // Every channel service built here carries the session's FilterV4Supported flag.
        return new ChannelService(device, channelCount) { FilterV4Supported = _filterV4Supported };
    }

    private ModbusDevice RequireDevice()
    {
        ModbusDevice? device;
        lock (_gate)
        {
            device = _device;
        }

        // A null device produces IOException, which callers treat as "not connected".
        return device ?? throw new IOException("尚未连接设备");
    }

    /// <summary>
    /// Swaps the device out under _gate so only one caller gets the reference; the frame log is
    /// unsubscribed outside the lock.
    /// </summary>
    private ModbusDevice? DetachDevice()
    {
        ModbusDevice? device;
        lock (_gate)
        {
            device = _device;
            _device = null;
        }

        if (device is not null)
        {
            device.FrameLogged -= OnFrameLogged;
        }

        return device;
    }

    /// <summary>
    /// 命令流水线入口。多条命令可连续入队等待（门内 SemaphoreSlim(1,1) 保证任一时刻仅一个
    /// Modbus 事务在途 = 命令间严格串行 + 与轮询互斥）。
    /// 命令入队上限：等门前先数——超过上限直接拒绝。
    /// </summary>
    private const int MaxQueuedCommands = 64;

    /// <summary>
    /// Counts the request before waiting on the gate. Example: the first command logs the pause
    /// message; further ones wait in turn; when 64 are already pending, the 65th is undone and
    /// rejected with "current 64".
    /// </summary>
    private void EnterOperation()
    {
        var pending = Interlocked.Increment(ref _commandPending);
        if (pending > MaxQueuedCommands)
        {
            Interlocked.Decrement(ref _commandPending);
            throw new IOException($"命令排队过多（当前 {pending - 1} 条，上限 {MaxQueuedCommands} 条），请稍后重试");
        }

        // Only the first pending command logs; later commands join the queue silently.
        if (pending == 1)
        {
            DiagnosticLog?.Invoke("通信调度：轮询暂停，等待命令事务完成");
        }

        try
        {
            // Blocks the calling thread with no timeout or token until the previous command
            // releases the gate.
            _commandGate.Wait();
            // Set only after the gate is held, so the poll loop sees it together with the pending
            // count.
            _operationInProgress = true;
        }
        catch
        {
            // A failed wait undoes the count so the queue depth does not stay inflated.
            Interlocked.Decrement(ref _commandPending);
            throw;
        }
    }

    private void ExitOperation()
    {
        // Cleared before the gate is released; the poll loop's next 30 ms check resumes once the
        // pending count also reaches 0.
        _operationInProgress = false;
        _commandGate.Release();
        // Only the command that brings the count to zero logs the resume message.
        if (Interlocked.Decrement(ref _commandPending) == 0)
        {
            DiagnosticLog?.Invoke("通信调度：命令完成，恢复轮询");
        }
    }

    private void OnFrameLogged(string line)
    {
        // Forwards device frame lines; DetachDevice unsubscribes this handler before the device is
        // disposed.
        FrameLogged?.Invoke(line);
    }

    /// <summary>
    /// Swallows cancellation so callers end through their own token checks and not by an exception.
    /// </summary>
    private static async Task DelaySafeAsync(int milliseconds, CancellationToken cancellationToken)
    {
        try
        {
            await Task.Delay(milliseconds, cancellationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
        }
    }
}
