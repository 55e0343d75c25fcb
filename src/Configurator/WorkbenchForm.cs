/*
 * Routes each bridge request from the embedded page by its type string to the device session. It
 * reads and checks the payload fields each request needs, then wraps the session result in a
 * dictionary through OkPayload with a status message; unknown types and failed checks are thrown
 * to the caller. Many cases reply with BuildStatePayload, so the page sees the session state after
 * a connect, disconnect or page change. The page-change case shares _lastPageChangeName and
 * _lastPageChangeAt to merge repeated notices, and ports.list resets _lastPortSignature.
 * ExportRecordingInteractive drives a save dialog and returns REJECTED or error-code dictionaries
 * instead of throwing on cancel or write failure. OnSessionStateChanged logs each state change and
 * pushes a state event to the page through PostToUi.
 */
using System.Diagnostics;
using System.Text.Json;
using System.Linq;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using LANSARIA.Core;
using LANSARIA.Protocol;
using LANSARIA.Transport;

namespace LANSARIA.Configurator;

/// <summary>
/// Web 工作台窗体：处理页面发起的桥请求，并把会话状态推送给页面。
/// </summary>
public sealed partial class WorkbenchForm : Form
{
    /// <summary>
    /// 处理来自页面的桥请求：校验参数、调用会话并组装返回载荷。
    /// </summary>
    private Dictionary<string, object?> DispatchRequest(string type, JsonElement payload, CancellationToken token)
    {
        // The match is an exact string match on the request type; any type not listed reaches the
        // default case and throws NotSupportedException.
        switch (type)
        {
            // —— 串口枚举
            case "ports.list":
            {
                // An empty errText means enumeration succeeded; its length decides both the log
                // suffix and which reply message is chosen.
                string errText = "";
                // The stopwatch times only the enumeration call and is stopped before the log line
                // is built, so logging cost is not counted.
                var sw = Stopwatch.StartNew();
                IReadOnlyList<string> names;
                // An enumeration failure is swallowed here: names becomes an empty list and the
                // exception text is kept, so the request still completes normally.
                try { names = SerialPortEnumerator.GetPortNames(); }
                catch (Exception ex) { names = Array.Empty<string>(); errText = ex.Message; }
                sw.Stop();
                WriteDiagnostic($"端口枚举来源=手动，数量={names.Count}，列表=[{string.Join(", ", names)}]，" +
                    $"耗时={sw.ElapsedMilliseconds}ms" + (errText.Length > 0 ? $"；异常：{errText}" : ""));
                // The signature is the names joined by commas, e.g. COM1 and COM3 give
                // "COM1,COM3"; a failed enumeration stores an empty signature.
                _lastPortSignature = string.Join(",", names);   // 手动刷新后作为基线
                // The reply is an OK payload even when enumeration failed; the failure shows only
                // in the error field and the message text.
                return OkPayload(new Dictionary<string, object?>
                {
                    ["ports"] = names,
                    ["detected"] = names.Count,
                    ["error"] = errText,
                }, errText.Length > 0 ? $"端口枚举失败：{errText}" : $"端口列表已刷新（{names.Count} 个）");
            }

            case "device.state":
                return OkPayload(BuildStatePayload(), "设备状态");

            // —— 读取身份/型号与通道状态字
            case "device.identity":
            {
                // Identity is read before the status words, and both use the same token; if either
                // read throws, no partial payload is returned.
                var identity = _session.ReadIdentity(token);
                var statusWords = _session.ReadChannelStatusWords(token);
                return OkPayload(new Dictionary<string, object?>
                {
                    ["identity"] = BuildIdentityPayload(identity),
                    ["channelStatus"] = statusWords,
                }, $"设备身份已刷新：{identity.ModelName}，{identity.Channels} 路");
            }

            // —— 软件信息
            case "app.info":
                return OkPayload(BuildAppInfoPayload(), "软件信息");

            // —— 连接：已连接时保持会话，连接中或断开中时拒绝
            case "device.connect":
            {
                // The checks run in a fixed order. Already connected wins first, so a repeated
                // connect request only returns the current state. Only after that are the busy and
                // disconnecting states turned into conflicts with the codes CONNECT_BUSY and
                // DISCONNECT_IN_PROGRESS.
                if (_session.IsConnected)
                {
                    // 已连接：保持会话，直接返回当前状态
                    return OkPayload(BuildStatePayload(), "设备已连接（会话保持）");
                }
                if (_session.IsConnecting)
                {
                    // 连接中：拒绝并行连接
                    throw new SessionConflictException("设备正在连接中，请等待完成", "CONNECT_BUSY");
                }
                if (_session.IsDisconnecting)
                {
                    // 断开中：拒绝连接，等待当前断开完成
                    throw new SessionConflictException("上一次断开尚未完成，请稍后重试", "DISCONNECT_IN_PROGRESS");
                }

                // Serial settings are built from the payload only after the state checks, so a bad
                // payload sent while the session is busy is reported as a conflict, not as a
                // parameter error.
                var settings = BuildSerialSettings(payload);
                WriteDiagnostic($"连接请求：{settings}（连接前检测端口占用）");
                // Connect blocks this request until it finishes or throws; the state payload built
                // afterwards reflects the new connection.
                _session.Connect(settings, token);
                return OkPayload(BuildStatePayload(), "已连接设备");
            }

            // —— 断开：异常或残留时强制复位会话
            case "device.disconnect":
            {
                try
                {
                    // The asynchronous disconnect is waited on synchronously with
                    // GetAwaiter().GetResult(), so its exception reaches the catch below unwrapped
                    // rather than as an AggregateException.
                    var record = _session.DisconnectAsync("用户主动断开", WorkbenchSession.PollStopTimeoutMs).GetAwaiter().GetResult();
                    WriteDiagnostic($"断开完成：{record.ToLogLine()}");
                }
                catch (Exception ex)
                {
                    // 兜底：断开异常时执行暴力复位
                    WriteDiagnostic($"断开异常，执行暴力复位：{ex.Message}");
                    // After this reset, control still falls through to the residue check below.
                    _session.ForceReset();
                }
                // 无论哪条路径都确保会话可复用（释放残留轮询/句柄）
                if (_session.IsConnected || _session.HasDeviceHandle || _session.PollTaskAlive)
                {
                    // Any one of a live connection, a held device handle or a running poll task
                    // triggers another ForceReset. This can run even after the catch path has
                    // already reset the session.
                    WriteDiagnostic("断开后仍检测到会话残留，执行强制复位并释放串口");
                    _session.ForceReset();
                }
                // This path always replies OK with the disconnected message; the page has to read
                // the actual session state from the payload.
                return OkPayload(BuildStatePayload(), "已断开连接");
            }

            case "params.read":
            {
                // The channel number is passed on without a range check here; any limit is applied
                // by the session call.
                var channel = GetInt(payload, "channel");
                var snapshot = _session.ReadSnapshot(channel, token);
                return OkPayload(BuildParameterPayload(snapshot), $"CH{channel} 参数已读取");
            }

            case "params.write":
            {
                var channel = GetInt(payload, "channel");
                // payload 中未提供的字段以当前参数补齐
                var desired = GetParameters(payload, _session.GetParameters(channel));
                // The write reply is built from result.Current, the values the session reports
                // back, not from the desired values sent by the page.
                var result = _session.WriteParameters(channel, desired, token);
                // The parameter dictionary comes first and the write details are added to it
                // afterwards, so an added key with the same name as a parameter key replaces it.
                var response = BuildParametersOnly(result.Current);
                response["channel"] = channel;
                response["changedFields"] = result.ChangedFields;
                response["summary"] = result.Summary;
                response["mainGroupWritten"] = result.MainGroupWritten;
                response["advancedGroupWritten"] = result.AdvancedGroupWritten;
                response["rewroteUnchangedFields"] = result.RewroteUnchangedFields;
                // The message says the values were written and read back but not yet saved, which
                // leaves saving to the save requests.
                return OkPayload(response, $"{result.Summary}；参数已写入并回读一致（保存状态待保存流程确认）");
            }

            case "tare.preset":
            {
                var channel = GetInt(payload, "channel");
                var raw = GetInt(payload, "raw");
                // The tare value echoed as tareRaw is the one the session returns, not the raw
                // value the page requested.
                var authoritativeTare = _session.SetPresetTare(channel, raw, token);
                return OkPayload(new Dictionary<string, object?>
                {
                    ["channel"] = channel,
                    ["tareRaw"] = authoritativeTare,
                }, $"CH{channel} 预置皮重已写入");
            }

            case "action.run":
            {
                var channel = GetInt(payload, "channel");
                var actionCode = (ushort)GetInt(payload, "action");
                // The action code is checked by ChannelActionText.IsSupported before any device
                // traffic, so an unsupported code raises a validation error naming the action
                // field.
                if (!ChannelActionText.IsSupported(actionCode))
                {
                    throw new ParameterValidationException("动作", "不支持的通道动作命令值");
                }

                // Acknowledgement, sequence, error code and auto-save details all come from the
                // session result, and the reply message is taken from that result as well.
                var result = _session.ExecuteAction(channel, (ChannelAction)actionCode, token);
                return OkPayload(new Dictionary<string, object?>
                {
                    ["channel"] = channel,
                    ["action"] = actionCode,
                    ["acknowledged"] = result.Acknowledged,
                    ["sequence"] = result.Sequence,
                    ["errorCode"] = result.ErrorCode,
                    ["autoSaved"] = result.AutoSaved,
                    ["unsavedMask"] = result.UnsavedMask,
                    ["autoSaveMessage"] = result.AutoSaveMessage,
                }, result.Message);
            }

            // —— 全部保存
            case "save.all":
            {
                // Save-all status, error code and unsaved mask are copied through unchanged, and
                // the message comes from the session.
                var save = _session.SaveAll(token);
                return OkPayload(new Dictionary<string, object?>
                {
                    ["acknowledged"] = save.Acknowledged,
                    ["status"] = save.Status,
                    ["errorCode"] = save.ErrorCode,
                    ["unsavedMask"] = save.UnsavedMask,
                }, save.Message);
            }

            case "save.retryAuto":
            {
                // 重试单个通道的动作自动保存
                var channel = GetInt(payload, "channel");
                // The auto-save retry covers only the given channel; the reply keeps the same
                // fields as save.all plus the channel number.
                var save = _session.RetryActionAutoSave(channel, token);
                return OkPayload(new Dictionary<string, object?>
                {
                    ["channel"] = channel,
                    ["acknowledged"] = save.Acknowledged,
                    ["status"] = save.Status,
                    ["errorCode"] = save.ErrorCode,
                    ["unsavedMask"] = save.UnsavedMask,
                }, save.Message);
            }

            case "save.start":
            {
                // 发起"全部保存"，返回保存进度
                var progress = _session.StartSave(token);
                // The message depends only on Acknowledged. A lost acknowledgement is reported
                // without sending the command again, so the page must poll save.status to learn
                // the outcome.
                return OkPayload(BuildSaveProgressPayload(progress),
                    progress.Acknowledged ? "保存命令已发送（等待 H000A 保存状态）" : "保存命令应答丢失，未重发；请按 H000A/H000B 核对保存结果");
            }

            case "save.status":
            {
                // Status 1 means in progress, 2 means saved and 3 means failed. For status 3 the
                // message adds DeviceErrorText.Describe for the error code; any other status
                // value, such as 0 or 4, gives the unknown-state message.
                var progress = _session.ReadSaveProgress(token);
                var message = progress.Status switch
                {
                    1 => "保存进行中（H000A=1）",
                    2 => "已保存（H000A=2）",
                    3 => $"保存失败（H000A=3，H000B={progress.ErrorCode}：{DeviceErrorText.Describe(progress.ErrorCode)}）",
                    _ => $"保存状态未知（H000A={progress.Status}）",
                };
                return OkPayload(BuildSaveProgressPayload(progress), message);
            }

            // —— 批量通道动作
            case "action.runBatch":
            {
                // The channel count comes from the identity, or 8 when there is no identity, and
                // is clamped to 1..8. For example, an identity of 12 channels gives 8 and one of 0
                // channels gives 1.
                var channels = Math.Clamp(_session.Identity?.Channels ?? 8, 1, 8);
                // There is one slot per channel, and a null slot means nothing is sent to that
                // channel.
                var actions = new ChannelAction?[channels];
                var invalidCodes = new List<string>();
                // If actions is missing or not an array, every slot stays null, and the
                // empty-batch check below rejects the request.
                if (payload.TryGetProperty("actions", out var arr) && arr.ValueKind == JsonValueKind.Array)
                {
                    int i = 0;
                    foreach (var item in arr.EnumerateArray())
                    {
                        // Array elements beyond the channel count are ignored without error.
                        if (i >= actions.Length) break;
                        // An element that is not a number is treated as 0, which skips that
                        // channel instead of counting as an invalid code.
                        var code = item.ValueKind == JsonValueKind.Number ? item.GetInt32() : 0;
                        if (code == 0)
                        {
                            actions[i] = null;               // 0 = 跳过该通道
                        }
                        else if (code > 0 && code <= 8 && ChannelActionText.IsSupported((ushort)code))
                        {
                            actions[i] = (ChannelAction)code;
                        }
                        else
                        {
                            // Codes outside 1..8, or not supported by ChannelActionText, are
                            // collected with their slot index. For example, 9 at index 2 is
                            // recorded as CH2=9.
                            invalidCodes.Add($"CH{i}={code}");
                        }
                        i++;
                    }
                }

                // All invalid codes are reported together before any device write, so one bad code
                // stops the whole batch from being sent.
                if (invalidCodes.Count > 0)
                {
                    throw new ParameterValidationException("批量动作", $"动作码非法：{string.Join("、", invalidCodes)}（只允许 1/2/3/4/5/6/8，0=跳过）");
                }

                // A batch in which every slot was skipped is rejected here, so an empty batch
                // never reaches the device.
                if (!actions.Any(action => action.HasValue))
                {
                    throw new ParameterValidationException("批量动作", "未勾选任何通道动作，未发送");
                }

                // The batch result holds one entry per executed channel plus the status and error
                // words, which are passed through as channelStatus and channelErrors.
                var batch = _session.ExecuteActionsBatch(actions, token);
                var results = new List<Dictionary<string, object?>>();
                foreach (var r in batch.Results)
                {
                    results.Add(new Dictionary<string, object?>
                    {
                        ["channel"] = r.Channel,
                        ["action"] = (int)r.Action,
                        ["acknowledged"] = r.Acknowledged,
                        ["sequence"] = r.Sequence,
                        ["errorCode"] = r.ErrorCode,
                    });
                }

                // Success is counted by ErrorCode 0 alone, not by Acknowledged, and failures are
                // the rest. For example, 4 results with one non-zero error code give 3 successes
                // and 1 failure.
                int successCount = batch.Results.Count(item => item.ErrorCode == 0);
                int failureCount = batch.Results.Count - successCount;
                // The actions are echoed back as codes, with 0 in each skipped slot, so the page
                // can match results to its own selection.
                return OkPayload(new Dictionary<string, object?>
                {
                    ["actions"] = actions.Select(action => action.HasValue ? (int)action.Value : 0).ToArray(),
                    ["results"] = results,
                    ["channelStatus"] = batch.StatusWords,
                    ["channelErrors"] = batch.ErrorWords,
                    ["successCount"] = successCount,
                    ["failureCount"] = failureCount,
                }, $"批量动作完成：成功 {successCount} 路，失败 {failureCount} 路");
            }

            // —— 通信参数配置
            case "comm.read":
            {
                // One session call returns the staged settings, the current settings and the apply
                // progress; the progress fields are flattened into the reply.
                var (staged, current, progress) = _session.ReadCommunication(token);
                return OkPayload(new Dictionary<string, object?>
                {
                    ["staged"] = BuildComm(staged),
                    ["current"] = BuildComm(current),
                    ["status"] = progress.Status,
                    ["statusText"] = progress.StatusText,
                    ["errorCode"] = progress.ErrorCode,
                    ["errorTextZh"] = progress.ErrorText,
                }, "通信参数已读取");
            }

            case "comm.apply":
            {
                // Station, baud code and format code are each cast to ushort with no range check
                // here, and validation is left to ApplyCommunication.
                var desired = new ModbusCommSettings((ushort)GetInt(payload, "station"), (ushort)GetInt(payload, "baudCode"), (ushort)GetInt(payload, "formatCode"));
                // The error text is not taken from the result. It is rebuilt by wrapping the
                // result's status and error code in a new CommApplyProgress, so it uses the same
                // wording as comm.read.
                var result = _session.ApplyCommunication(desired, token);
                return OkPayload(new Dictionary<string, object?>
                {
                    ["previous"] = BuildComm(result.Previous),
                    ["target"] = BuildComm(result.Target),
                    ["current"] = BuildComm(result.Current),
                    ["acknowledged"] = result.Acknowledged,
                    ["status"] = result.Status,
                    ["errorCode"] = result.ErrorCode,
                    ["errorTextZh"] = new CommApplyProgress(result.Status, result.ErrorCode).ErrorText,
                    ["outcome"] = (int)result.Outcome,
                    ["outcomeName"] = result.Outcome.ToString(),
                }, result.Message);
            }

            case "factory.reset":
            {
                // The reset result is split into per-channel outcomes, the failed channel list,
                // the communication restore details and the sampling-rate write and readback.
                var result = _session.FactoryReset(token);
                return OkPayload(new Dictionary<string, object?>
                {
                    ["channels"] = result.Channels.Select(item => new Dictionary<string, object?>
                    {
                        ["channel"] = item.Channel,
                        ["success"] = item.Success,
                        ["errorCode"] = item.ErrorCode,
                        ["message"] = item.Message,
                    }).ToArray(),
                    ["failedChannels"] = result.FailedChannels.ToArray(),
                    ["successChannelCount"] = result.SuccessChannelCount,
                    ["channelCount"] = result.ChannelCount,
                    ["communication"] = new Dictionary<string, object?>
                    {
                        ["written"] = result.Communication.Written,
                        ["confirmed"] = result.Communication.Confirmed,
                        ["unconfirmed"] = result.Communication.Unconfirmed,
                        ["usedGroupWrite"] = result.Communication.UsedGroupWrite,
                        ["status"] = result.Communication.Status,
                        ["errorCode"] = result.Communication.ErrorCode,
                        ["message"] = result.Communication.Message,
                    },
                    ["samplingRate"] = new Dictionary<string, object?>
                    {
                        ["written"] = result.SamplingRateWritten,
                        ["readback"] = result.SamplingRateReadback,
                    },
                }, result.Summary);
            }

            // —— 单通道诊断信息（只读）
            case "diagnostics.read":
            {
                // The channel is read before the try, so a missing channel field fails the request
                // instead of being treated as missing diagnostics.
                var channel = GetInt(payload, "channel");
                // Only a ModbusException with Code 2 is turned into the no-diagnostics payload;
                // any other exception propagates to the caller.
                try
                {
                    var diagnostics = _session.ReadDiagnostics(channel, token);
                    return OkPayload(BuildDiagnostics(channel, diagnostics), $"CH{channel} 诊断已读取");
                }
                catch (ModbusException ex) when (ex.Code == 2)
                {
                    // 固件不支持诊断寄存器：返回诊断不可用载荷
                    return BuildProductionNoDiagnosticsPayload();
                }
            }

            // —— 采样率档位（只读）
            case "sampling.read":
            {
                // The code that was read appears only in the message; the samplingRate field is
                // built separately by BuildSamplingRatePayload.
                var code = _session.ReadSamplingRate(token);
                return OkPayload(new Dictionary<string, object?>
                {
                    ["samplingRate"] = BuildSamplingRatePayload(),
                }, $"当前采样率档位 {code}");
            }

            // —— 采样率写入
            case "sampling.write":
            {
                // The requested code is cast to ushort and passed on; its range is checked by the
                // session, not here.
                var code = (ushort)GetInt(payload, "code");
                var result = _session.WriteSamplingRate(code, token);
                // saved and saveRequired are opposite readings of bit 0x8000 in UnsavedMask. For
                // example, 0x8001 gives saved false and saveRequired true, while 0x0001 gives
                // saved true. averagingWindowCleared is always true in this reply.
                var response = new Dictionary<string, object?>
                {
                    ["samplingRate"] = BuildSamplingRatePayload(),
                    ["effective"] = result.Effective,
                    ["configuredHertz"] = result.ConfiguredHertz,
                    ["actualUpdateRateMilliHz"] = result.ActualUpdateRateMilliHz,
                    ["unsavedMask"] = result.UnsavedMask,
                    ["readbackCode"] = result.ReadbackCode,
                    ["state"] = result.State.ToString(),
                    ["messageZh"] = result.MessageZh,
                    ["sequenceRateMilliHz"] = result.SequenceRateMilliHz,
                    ["channelStatus"] = result.ChannelStatus,
                    ["ageMs"] = result.AgeMs,
                    ["writeSucceeded"] = result.WriteSucceeded,
                    ["rateMeasured"] = result.RateMeasured,
                    ["saved"] = (result.UnsavedMask & 0x8000) == 0,
                    ["saveRequired"] = (result.UnsavedMask & 0x8000) != 0,
                    ["averagingWindowCleared"] = true,
                };
                return OkPayload(response, result.MessageZh);
            }

            // —— 单次实时数据读取
            case "realtime.readOnce":
            {
                // Only one read is taken; the message assumes the averaging window was cleared by
                // an earlier sampling-rate write.
                var realtime = _session.ReadRealtimeOnce(token);
                return OkPayload(BuildRealtimePayload(realtime), "实时数据已刷新（采样率写入后平均窗口已清空）");
            }

            // —— 无砝码理论量标预检
            case "calibration.precheck":
            {
                var channel = GetInt(payload, "channel");
                // When the plan does not allow calibration, its ReasonZh becomes the reply
                // message, but the reply is still built as OK.
                var (plan, parameters) = _session.ReadCalibrationPrecheck(channel, token);
                return OkPayload(BuildTheoreticalCalibrationPayload(plan, parameters), plan.Allowed ? "无砝码量标预检通过" : plan.ReasonZh);
            }

            // —— 参数合理性检查
            case "params.sanity":
            {
                var channel = GetInt(payload, "channel");
                // peakToPeak is passed on only when it is present and numeric; otherwise the
                // session gets null.
                int? peakToPeak = payload.TryGetProperty("peakToPeak", out var ptpElement) && ptpElement.ValueKind == JsonValueKind.Number
                    ? ptpElement.GetInt32()
                    : null;
                var report = _session.ReadParameterSanity(channel, peakToPeak, token);
                var sanityPayload = new Dictionary<string, object?>
                {
                    ["channel"] = channel,
                    ["divisions"] = report.Divisions,
                    ["divisionsLimit"] = report.DivisionsLimit,
                    ["divisionsExceeded"] = report.DivisionsExceeded,
                    ["ratedLoadConfigured"] = report.RatedLoadConfigured,
                    ["sensitivityConfigured"] = report.SensitivityConfigured,
                    ["codesPerDivision"] = report.CodesPerDivision,
                    ["stableRangeCodes"] = report.StableRangeCodes,
                    ["estimatedResidualNoiseCodes"] = report.EstimatedResidualNoiseCodes,
                    ["marginCodes"] = report.MarginCodes,
                    ["issues"] = report.Issues.Select(issue => new Dictionary<string, object?>
                    {
                        ["code"] = issue.Code,
                        ["messageZh"] = issue.MessageZh,
                    }).ToList(),
                    ["recommendation"] = report.Recommendation is null ? null : BuildParametersOnly(report.Recommendation),
                    ["recommendationSummaryZh"] = report.RecommendationSummaryZh,
                    ["configNoteZh"] = report.ConfigNoteZh,
                };
                // With no issues the fixed pass message is used; otherwise the recommendation
                // summary from the report becomes the message.
                return OkPayload(sanityPayload, report.Issues.Count == 0 ? "参数合理性检查通过" : report.RecommendationSummaryZh);
            }

            // —— 实时通道轻量读取
            case "calibration.live":
            {
                int liveChannel = GetInt(payload, "channel");
                // The live read returns raw code, status, age, validity, stability and weights for
                // one channel, which are renamed to short keys for the page.
                var live = _session.ReadCalibrationLive(liveChannel, token);
                return OkPayload(new Dictionary<string, object?>
                {
                    ["channel"] = live.Channel,
                    ["raw"] = live.RawCode,
                    ["status"] = live.Status,
                    ["age"] = live.AgeMs,
                    ["valid"] = live.SamplingValid,
                    ["stable"] = live.Stable,
                    ["gross"] = live.GrossWeight,
                    ["net"] = live.NetWeight,
                    ["tare"] = live.RunTare,
                }, "实时通道轻量读取");
            }

            // —— 服务信息；固件不支持时 supported=false
            case "service.read":
            {
                int serviceChannel = GetInt(payload, "channel");
                var service = _session.ReadServiceInfo(serviceChannel, token);
                // readAt is the local time in round-trip "O" format, taken when the reply is
                // built.
                var servicePayload = new Dictionary<string, object?>
                {
                    ["supported"] = service.Supported,
                    ["messageZh"] = service.MessageZh ?? "",
                    ["channel"] = serviceChannel,
                    ["frameErrors"] = service.FrameErrors,
                    ["startupCount"] = service.StartupCount,
                    ["resetCause"] = service.ResetCause,
                    ["resetCauseText"] = service.ResetCauseText,
                    ["calibrationViewSupported"] = service.CalibrationViewSupported,
                    ["zeroCode"] = service.ZeroCode,
                    ["spanCode"] = service.SpanCode,
                    ["spanReference"] = service.SpanReference,
                    ["calibrationMode"] = service.CalibrationMode,
                    ["calibrationModeText"] = service.CalibrationModeText,
                    ["zeroValid"] = service.ZeroValid,
                    ["spanValid"] = service.SpanValid,
                    ["readAt"] = DateTimeOffset.Now.ToString("O"),
                };
                // When the service info is not supported, the session's message is used, and the
                // fixed fallback text only when that message is null.
                return OkPayload(servicePayload, service.Supported ? $"服务信息已读取（H0631=CH{serviceChannel}）" : (service.MessageZh ?? "该固件无最小诊断集"));
            }

            // —— 通信层统计
            case "bus.metrics":
                return OkPayload(BuildBusMetricsPayload(), "通信层统计");

            // —— 页面级轮询策略
            case "page.changed":
            {
                // The page name comes from the payload and is compared by exact ordinal match both
                // here and in the monitor check below.
                var page = GetString(payload, "page");
                // 60 ms 窗口内相同页面的重复通知合并
                if (string.Equals(page, _lastPageChangeName, StringComparison.Ordinal) && (DateTime.UtcNow - _lastPageChangeAt).TotalMilliseconds < 60)
                {
                    // A merged notice does not update the stored time. So repeats of the same page
                    // every 40 ms are merged until 60 ms have passed since the last processed
                    // notice; then one is processed again.
                    return OkPayload(BuildStatePayload(), "页面轮询状态未变化（重复通知已合并）");
                }

                // The name and time are recorded before the session is touched, so a pause that
                // throws still counts as the last change.
                _lastPageChangeName = page;
                _lastPageChangeAt = DateTime.UtcNow;

                // When not connected, only the bookkeeping and the state push happen; polling is
                // neither resumed nor paused.
                if (_session.IsConnected)
                {
                    if (string.Equals(page, "monitor", StringComparison.Ordinal))
                    {
                        // Only the monitor page resumes polling; every other page name pauses it.
                        _session.ResumeMonitoring();
                        WriteDiagnostic("页面级轮询：切回实时监控，恢复轮询");
                    }
                    else
                    {
                        // The pause is waited on synchronously, so the reply is sent only after
                        // polling has stopped or the wait ends.
                        _session.PauseMonitoringAsync(WorkbenchSession.PollStopTimeoutMs).GetAwaiter().GetResult();
                        WriteDiagnostic($"页面级轮询：切到 {page}，暂停实时监控轮询（按需读取）");
                    }
                }

                // The state event is posted to the UI thread and built there, while the reply
                // carries its own state snapshot built here.
                PostToUi(() => PushEvent("state", BuildStatePayload()));
                return OkPayload(BuildStatePayload(), "页面级轮询状态已更新");
            }

            // —— 设置或清除单事务超时覆盖时长
            case "bus.timeoutOverride":
            {
                // A missing or non-numeric timeoutMs sets the override to null, which returns the
                // session to its automatic timeout.
                int? milliseconds = payload.TryGetProperty("timeoutMs", out var timeoutElement) && timeoutElement.ValueKind == JsonValueKind.Number
                    ? timeoutElement.GetInt32()
                    : null;
                _session.TransactionTimeoutOverrideMs = milliseconds;
                WriteDiagnostic($"通信层：单事务超时覆盖设置为 {(milliseconds is null ? "默认" : $"{milliseconds.Value} ms")}");
                return OkPayload(BuildBusMetricsPayload(),
                    milliseconds is null ? "已恢复自动超时" : $"已注入单事务超时 {milliseconds.Value} ms");
            }

            // —— 逐通道批量读取诊断
            case "diagnostics.readAll":
            {
                // With no identity the count is 0, so the loop does not run and an OK reply with
                // an empty items list is returned.
                int channelCount = _session.Identity?.Channels ?? 0;
                var items = new List<Dictionary<string, object?>>();
                // A Code 2 failure on any channel throws away the diagnostics already read for
                // earlier channels.
                try
                {
                    for (int channel = 0; channel < channelCount; channel++)
                    {
                        var diagnostics = _session.ReadDiagnostics(channel, token);
                        items.Add(BuildDiagnostics(channel, diagnostics));
                    }
                }
                catch (ModbusException ex) when (ex.Code == 2)
                {
                    // 固件不支持诊断寄存器：整批返回诊断不可用载荷
                    return BuildProductionNoDiagnosticsPayload();
                }

                // readAt is stamped after all channels have been read, not per channel.
                return OkPayload(new Dictionary<string, object?>
                {
                    ["items"] = items,
                    ["readAt"] = DateTimeOffset.Now.ToString("O"),
                }, "全部通道诊断已读取");
            }

            // —— 记录
            case "recording.start":
            {
                // TryStartRecording supplies the message for both outcomes, so a rejection and a
                // successful start both show the session's own text.
                if (!_session.TryStartRecording(out var message))
                {
                    // 无法开始记录：返回 REJECTED，并附带当前记录状态
                    return new Dictionary<string, object?>
                    {
                        ["code"] = "REJECTED",
                        ["messageZh"] = message,
                        ["recording"] = BuildRecording(),
                    };
                }
                return OkPayload(new Dictionary<string, object?> { ["recording"] = BuildRecording() }, message);
            }

            case "recording.stop":
                // StopRecording is called without checking whether recording is active, and the
                // reply reports the recorder state afterwards.
                _session.StopRecording();
                return OkPayload(new Dictionary<string, object?> { ["recording"] = BuildRecording() }, "已停止记录");

            case "recording.status":
                // The status request only reads the recorder state and sends nothing to the
                // device.
                return OkPayload(new Dictionary<string, object?> { ["recording"] = BuildRecording() }, "记录状态");

            default:
                // The unknown type is included in the exception text so the page can see which
                // request was rejected.
                throw new NotSupportedException($"不支持的桥请求类型：{type}");
        }
    }

    /// <summary>
    /// 交互式导出记录 CSV：弹出 SaveFileDialog 由用户选择文件名和路径。
    /// </summary>
    private Dictionary<string, object?> ExportRecordingInteractive()
    {
        // 没有记录时拒绝导出
        if (_session.Recorder.RowCount == 0)
        {
            // An empty recording throws instead of returning REJECTED as the cancel path does, so
            // the caller maps it like any other failure.
            throw new InvalidOperationException("没有可导出的记录，请先开始记录");
        }

        // The using declaration disposes the dialog when the method returns, on every path.
        using var dialog = new SaveFileDialog();
        dialog.Title = "导出记录 CSV";
        dialog.Filter = "CSV 文件 (*.csv)|*.csv";
        // The suggested file name carries the local time in yyyyMMdd_HHmmss form, so repeated
        // exports get different default names.
        dialog.FileName = $"LANSARIA-记录_{DateTime.Now:yyyyMMdd_HHmmss}.csv";
        // The dialog asks before overwriting an existing file and adds the csv extension when the
        // user types a name without one.
        dialog.OverwritePrompt = true;
        dialog.AddExtension = true;
        dialog.DefaultExt = "csv";

        // DialogResult.OK = 用户确认；其他 = 取消
        if (dialog.ShowDialog(this) != DialogResult.OK)
        {
            // 用户取消：返回 REJECTED，并附带当前记录状态
            return new Dictionary<string, object?>
            {
                ["code"] = "REJECTED",
                ["messageZh"] = "用户取消导出",
                ["recording"] = BuildRecording(),
            };
        }

        // Export failures are turned into a reply dictionary instead of being thrown, and the
        // current recording state is attached.
        try
        {
            // ExportRecording writes to the chosen path and returns the number of rows written,
            // which is echoed in the reply and the message.
            int rows = _session.ExportRecording(dialog.FileName);
            var response = new Dictionary<string, object?>
            {
                ["path"] = dialog.FileName,
                ["rows"] = rows,
                ["recording"] = BuildRecording(),
            };
            return OkPayload(response, $"记录已导出：{dialog.FileName}（{rows} 行）");
        }
        catch (Exception ex)
        {
            // BridgeCodes maps the exception to a code and message; the generic UNKNOWN code is
            // replaced by EXPORT_FAILED so the page can tell export failures apart.
            var (code, message) = BridgeCodes.ForException(ex);
            return new Dictionary<string, object?>
            {
                ["code"] = code == "UNKNOWN" ? "EXPORT_FAILED" : code,
                ["messageZh"] = message,
                ["recording"] = BuildRecording(),
            };
        }
    }

    // 会话状态变化时写入诊断日志，并把最新状态推送给页面
    private void OnSessionStateChanged(DeviceIdentity? identity)
    {
        // A null identity means the session is disconnected; otherwise the log line names the
        // model, the channel count and the access text.
        WriteDiagnostic(identity is null
            ? "会话状态：未连接（轮询任务与串口句柄已释放）"
            : $"会话状态：已连接 {identity.ModelName}，{identity.Channels} 路，{identity.AccessText}");

        // The state payload is built inside the posted callback, so it reflects the session at the
        // moment the UI thread runs the push.
        PostToUi(() => PushEvent("state", BuildStatePayload()));
    }
}
