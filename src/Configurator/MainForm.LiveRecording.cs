/*
 * Keeps the realtime page's secondary views in step with the selected grid row and the parameter
 * cache: the trend chart, the production info line and the session recorder. Each successful poll
 * appends one row per installed channel that has cached parameters, stamped with the poll sequence
 * and timestamp, until the recorder reports it is full. Start, stop and export refresh the record
 * controls through UpdateRecordingUi. Export runs on a pool thread, and _exportingRecording blocks
 * a second export or a new recording meanwhile. On exit, unexported rows lead to an export,
 * discard or stay prompt.
 */
using LANSARIA.Core;
using LANSARIA.Protocol;
using LANSARIA.Transport;

namespace LANSARIA.Configurator;

public sealed partial class MainForm
{
    /// <summary>
    /// -1 for no selection becomes channel 0.
    /// </summary>
    private int SelectedChannelForTrend() => Math.Max(0, SelectedRealtimeChannel());

    private void RefreshTrendChart()
    {
        int channel = SelectedRealtimeChannel();
        // Connected below Full access, the chart gets data but is told not to show it.
        bool showData = !_connected || _access == BusinessAccess.Full;
        // With no selection the chart shows channel 0 with no history and no parameters.
        _trendChart.SetData(
            channel < 0 ? 0 : channel,
            channel < 0 ? null : _trendStore[channel],
            channel < 0 ? null : _parameters[channel],
            _connected,
            showData);
    }

    private void UpdateProductionInfo()
    {
        int channel = SelectedRealtimeChannel();
        // The channel count comes from the identity, or 0 when disconnected. With no selection,
        // the per-channel values are null.
        ProductionInfo info = new(
            _identity?.Channels ?? 0,
            channel < 0 ? null : _updateRates[channel],
            channel < 0 ? null : _parameters[channel]?.Average,
            channel < 0 ? null : _samplingFaults[channel]);
        _productionInfoLabel.Text = info.Describe();
    }

    private void SetChannelParameters(int channel, ChannelParameters parameters)
    {
        ArgumentNullException.ThrowIfNull(parameters);
        // The unsigned cast rejects negative and too-large channels in one comparison. For
        // example, -1 becomes 4294967295, which is at least 8.
        if ((uint)channel >= 8)
        {
            return;
        }
        ChannelParameters? previous = _parameters[channel];
        // Old trend points were scaled with the previous unit or decimals, so a change to either
        // clears that channel's history. The first fill of an empty slot does not.
        if (previous is not null && (previous.Unit != parameters.Unit || previous.Decimals != parameters.Decimals))
        {
            _trendStore.ClearChannel(channel);
            AppendLogText($"[趋势] CH{channel} 单位/小数位变化，已清空该通道趋势历史");
        }
        _parameters[channel] = parameters;
        // The chart and production line are redrawn only when the updated channel is the selected
        // one.
        if (channel == SelectedRealtimeChannel())
        {
            RefreshTrendChart();
            UpdateProductionInfo();
        }
    }

    /// <summary>刷新更新率：单次诊断读取（H0500+n×H0020，8 个只读字），仅用于更新率/采样故障刷新。</summary>
    private async void OnRefreshSelectedDiagnosticsClicked(object? sender, EventArgs e)
    {
        // Needs only a connection, like the diagnostics tab, not Full access.
        if (!_connected || _device is null)
        {
            ShowResult("尚未连接设备");
            return;
        }
        int channel = SelectedRealtimeChannel();
        if (channel < 0)
        {
            ShowResult("请先在实时数据表中选择一个通道");
            return;
        }
        ChannelDiagnostics? diagnostics = null;
        await RunOperationAsync("刷新更新率（诊断）", token =>
        {
            // Reads the same 8 diagnostics words as the diagnostics tab, but only the rate and
            // fault are kept.
            ushort[] words = _device!.Read(RegisterMap.DiagnosticsBase(channel), RegisterMap.DiagnosticsWords, token, TransactionKind.Command);
            diagnostics = ChannelDiagnostics.Decode(words);
            return $"CH{channel} 实际更新率 {diagnostics.UpdateRateText}，采样故障 {diagnostics.SamplingFaultText}";
        }, () =>
        {
            if (diagnostics is not null)
            {
                _updateRates[channel] = diagnostics.UpdateRateMilliHz;
                _samplingFaults[channel] = diagnostics.SamplingFault;
                UpdateProductionInfo();
            }
        });
    }

    /// <summary>
    /// 每次实时读取成功后，为每个已安装且参数已读取的通道向当前记录追加一行；
    /// 记录写满上限时停止追加并提示导出。
    /// </summary>
    private void AppendRecordingFrame(DateTimeOffset timestamp, RealtimeBlock block)
    {
        // Skips frames when not recording or when the device has already been dropped, because the
        // station number comes from it.
        if (!_recorder.IsRecording || _device is null)
        {
            return;
        }
        byte station = _device.Settings.Station;
        // Every channel row from one poll shares the same sequence, so rows from one frame can be
        // grouped on it.
        long sequence = _readSequence;
        RecordAppendResult lastResult = RecordAppendResult.Appended;
        // Stops at 8 or at the number of channels in the block, whichever is smaller.
        for (int channel = 0; channel < 8 && channel < block.Channels.Count; channel++)
        {
            ChannelRealtime realtime = block.Channels[channel];
            if (!realtime.Installed)
            {
                continue;
            }
            ChannelParameters? parameters = _parameters[channel];
            // Channels without cached parameters are skipped, because their weights cannot be
            // formatted with a unit and decimals.
            if (parameters is null)
            {
                continue;
            }
            RecordRow row = new(
                sequence,
                timestamp,
                station,
                channel,
                WeightFormatter.UnitName(parameters.Unit),
                WeightFormatter.Format(realtime.GrossWeight, parameters.Decimals, parameters.Unit),
                WeightFormatter.Format(realtime.NetWeight, parameters.Decimals, parameters.Unit),
                WeightFormatter.Format(realtime.RunTare, parameters.Decimals, parameters.Unit),
                realtime.RawCode,
                realtime.WeightUsable,
                realtime.AgeMs,
                realtime.Status);
            // Weights are stored already formatted with the channel's decimals and unit, next to
            // the raw code.
            lastResult = _recorder.Append(row);
            if (lastResult == RecordAppendResult.Full)
            {
                break;
            }
        }
        // Full is reported only when the append in this frame hit the cap; the rows before it in
        // this frame were kept.
        if (lastResult == RecordAppendResult.Full)
        {
            AppendLogText($"[{DateTime.Now:HH:mm:ss.fff}] 记录已写满上限（{_recorder.MaxRows} 行），已自动停止记录，请导出 CSV");
            ShowResult($"记录已写满上限（{_recorder.MaxRows} 行），已自动停止记录；请导出 CSV");
        }
        UpdateRecordingUi();
    }

    private void UpdateRecordingUi()
    {
        // Same condition as businessReady in UpdateUiState, so losing Full access or a busy
        // operation also locks starting a recording. Stop and export need no device, so recorded
        // rows can still be stopped and exported after a disconnect.
        bool businessReady = _connected && _access == BusinessAccess.Full && !_busy;
        _startRecordButton.Enabled = businessReady && !_exportingRecording && !_recorder.IsRecording;
        _stopRecordButton.Enabled = _recorder.IsRecording;
        _exportRecordButton.Enabled = !_exportingRecording && _recorder.RowCount > 0;
        _recordStatusLabel.Text = "记录：" + _recorder.StatusText;
        // Green while recording, red once the recorder is full, grey otherwise.
        _recordStatusLabel.ForeColor = _recorder.IsRecording ? Color.DarkGreen : (_recorder.IsFull ? Color.DarkRed : Color.DimGray);
    }

    private void OnStartRecordingClicked(object? sender, EventArgs e)
    {
        if (!RequireBusiness(out DeviceIdentity? _, out _))
        {
            return;
        }
        if (_exportingRecording)
        {
            ShowResult("正在导出 CSV，禁止开始新记录");
            return;
        }
        // Starting again discards rows that were not exported, so the user has to confirm first.
        if (_recorder.HasUnexportedData)
        {
            DialogResult confirm = MessageBox.Show(this,
                $"已有 {_recorder.RowCount} 行记录尚未导出，开始新记录会丢弃这些数据。是否继续？",
                "开始新记录", MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
            if (confirm != DialogResult.Yes)
            {
                return;
            }
        }
        // The recorder itself may refuse to start and returns the reason as text.
        if (!_recorder.TryStart(out string message))
        {
            ShowResult(message);
            return;
        }
        // Resetting the sequence makes the first frame of the new recording sequence 1.
        _readSequence = 0;
        AppendLogText($"[{DateTime.Now:HH:mm:ss.fff}] {message}");
        UpdateRecordingUi();
        ShowResult("已开始记录：每帧 80 字实时块按通道写入一行，停止后可导出 CSV");
    }

    private void OnStopRecordingClicked(object? sender, EventArgs e)
    {
        // No access check, so a recording can be stopped in any state; its rows stay available for
        // export.
        _recorder.Stop();
        UpdateRecordingUi();
        AppendLogText($"[{DateTime.Now:HH:mm:ss.fff}] 已停止记录，共 {_recorder.RowCount} 行待导出");
        ShowResult($"已停止记录，共 {_recorder.RowCount} 行待导出");
    }

    /// <summary>
    /// 导出 CSV：选择路径后在后台线程写文件；导出期间禁用开始记录与再次导出。
    /// </summary>
    private async void OnExportRecordingClicked(object? sender, EventArgs e)
    {
        // Guards against a second export while one runs, independent of the disabled button.
        if (_exportingRecording)
        {
            ShowResult("正在导出 CSV，请等待完成");
            return;
        }
        if (_recorder.RowCount == 0)
        {
            ShowResult("没有可导出的记录，请先开始记录");
            return;
        }
        using SaveFileDialog dialog = new()
        {
            Title = "导出记录 CSV",
            Filter = "CSV 文件 (*.csv)|*.csv",
            FileName = $"LANSARIA-记录_{DateTime.Now:yyyyMMdd_HHmmss}.csv",
            OverwritePrompt = true,
            AddExtension = true,
            DefaultExt = "csv"
        };
        if (dialog.ShowDialog(this) != DialogResult.OK)
        {
            return;
        }
        await ExportRecordingAsync(dialog.FileName, showResult: true);
    }

    private async Task<bool> ExportRecordingAsync(string path, bool showResult)
    {
        // The flag is set before the first await. The UI refresh then disables start recording and
        // export for the whole write.
        _exportingRecording = true;
        UpdateRecordingUi();
        try
        {
            // The row count is read before the export, for the log and status messages.
            int rows = _recorder.RowCount;
            // 序列化与写文件放到线程池，不冻结 UI。
            await Task.Run(() => _recorder.ExportToCsv(path));
            AppendLogText($"[{DateTime.Now:HH:mm:ss.fff}] 记录已导出：{path}（{rows} 行，UTF-8 BOM + CRLF，原子写）");
            if (showResult)
            {
                ShowResult($"记录已导出：{path}（{rows} 行）");
            }
            return true;
        }
        catch (Exception ex)
        {
            AppendLogText($"[{DateTime.Now:HH:mm:ss.fff}] 导出 CSV 失败：{ex.Message}");
            if (showResult)
            {
                ShowResult("导出 CSV 失败：" + ex.Message);
            }
            return false;
        }
        finally
        {
            // Clears the flag on every outcome, so a failed export does not leave start recording
            // and export locked.
            _exportingRecording = false;
            UpdateRecordingUi();
        }
    }

    /// <summary>
    /// 退出确认：存在未导出记录时提供"导出 CSV 后退出 / 不导出直接退出 / 取消并继续使用"；
    /// 导出取消或失败时不退出。
    /// </summary>
    private bool ConfirmExitWithUnexportedRecording()
    {
        // With nothing unexported, the window closes without a prompt.
        if (!_recorder.HasUnexportedData)
        {
            return true;
        }
        DialogResult answer = MessageBox.Show(this,
            $"还有 {_recorder.RowCount} 行记录尚未导出。\r\n" +
            "是：导出 CSV 后退出；否：不导出直接退出；取消：继续使用软件。",
            "未导出的记录", MessageBoxButtons.YesNoCancel, MessageBoxIcon.Warning);
        if (answer == DialogResult.Cancel)
        {
            return false;
        }
        if (answer == DialogResult.No)
        {
            return true;
        }
        using SaveFileDialog dialog = new()
        {
            Title = "导出记录 CSV 后退出",
            Filter = "CSV 文件 (*.csv)|*.csv",
            FileName = $"LANSARIA-记录_{DateTime.Now:yyyyMMdd_HHmmss}.csv",
            OverwritePrompt = true,
            AddExtension = true,
            DefaultExt = "csv"
        };
        if (dialog.ShowDialog(this) != DialogResult.OK)
        {
            return false;
        }
        try
        {
            // Exports synchronously on the UI thread because the closing handler cannot await. A
            // failure shows an error box and keeps the window open.
            _recorder.ExportToCsv(dialog.FileName);
            return true;
        }
        catch (Exception error)
        {
            MessageBox.Show(this, "导出 CSV 失败：" + error.Message, "导出失败", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return false;
        }
    }
}
