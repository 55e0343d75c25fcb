/*
 * Builds the parameter tab and moves one channel's parameters between the device and its editors.
 * A read fetches a snapshot through the channel service, stores its parameters in the shared cache
 * and fills every editor. A write builds a complete parameter set from the editors, validates it
 * locally, sends it and reports the changed fields and read-back result. Weights are typed as
 * decimal text and converted to raw codes using the decimals currently in the editor. Each device
 * action goes through RunOperationAsync, so it pauses polling and is refused while another
 * operation runs.
 */
using LANSARIA.Core;

namespace LANSARIA.Configurator;

public sealed partial class MainForm
{
    /// <summary>
    /// 参数页：当前通道参数读取展示与写入回读；展示操作状态与回读核对结果。
    /// </summary>
    private TabPage BuildParameterPage()
    {
        TabPage page = new("参数") { Name = "Parameters", Padding = new Padding(6) };

        TableLayoutPanel layout = new()
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 4
        };
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 40));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 250));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 70));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));

        // 通道选择与操作按钮行
        FlowLayoutPanel channelRow = new() { Dock = DockStyle.Fill, FlowDirection = FlowDirection.LeftToRight, WrapContents = false };
        _paramChannelCombo = CreateChannelCombo(110);
        // Fires on every selection change, including the one PopulateConnectionUi makes. The
        // handler reads only at Full access with a valid selection.
        _paramChannelCombo.SelectedIndexChanged += async (_, _) => await OnParameterChannelChangedAsync();
        _paramReadButton = CreateButton("读取参数", OnParameterReadClicked, width: 100);
        _paramReadButton.Height = 26;
        _paramWriteButton = CreateButton("写入并回读", OnParameterWriteClicked, width: 120);
        channelRow.Controls.Add(CreateInlineLabel("通道"));
        channelRow.Controls.Add(_paramChannelCombo);
        channelRow.Controls.Add(_paramReadButton);
        channelRow.Controls.Add(_paramWriteButton);
        channelRow.Controls.Add(_paramOperationLabel = new Label
        {
            Text = "操作状态：未连接",
            AutoSize = true,
            Margin = new Padding(18, 8, 3, 0)
        });

        // 参数编辑区
        GroupBox editGroup = new()
        {
            Text = "通道参数（H0200+n×H0020；写入按允许写组拆分并逐组回读）",
            Dock = DockStyle.Fill,
            Padding = new Padding(8, 6, 8, 6)
        };
        TableLayoutPanel editGrid = new()
        {
            Dock = DockStyle.Fill,
            ColumnCount = 4,
            RowCount = 7
        };
        editGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 110));
        editGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 150));
        editGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 120));
        editGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        for (int row = 0; row < 7; row++)
        {
            editGrid.RowStyles.Add(new RowStyle(SizeType.Absolute, 33));
        }

        _paramUnitCombo = new ComboBox { Width = 120, DropDownStyle = ComboBoxStyle.DropDownList, Dock = DockStyle.Left };
        // The item index equals the unit code shown in brackets, which BuildParametersFromUi sends
        // directly.
        _paramUnitCombo.Items.AddRange(new object[] { "kg (0)", "g (1)", "t (2)" });
        _paramUnitCombo.SelectedIndex = 0;

        // The arguments are minimum, maximum, decimal places, default value and width.
        _paramDecimals = CreateNumeric(WeightFormatter.MinDecimals, WeightFormatter.MaxDecimals, 0, 2, 120);
        _paramDivision = CreateNumeric(1, 10000, 0, 10, 120);
        _paramRatedLoad = new TextBox { Width = 120, Dock = DockStyle.Left };
        _paramReferenceWeight = new TextBox { Width = 120, Dock = DockStyle.Left };
        _paramAverage = CreateNumeric(1, 256, 0, 1, 120);
        _paramStableRange = CreateNumeric(1, 1000, 0, 10, 120);
        _paramStableTime = CreateNumeric(100, 10000, 0, 200, 120);
        _paramSensitivity = CreateNumeric(1, 10000, 0, 2000, 120);
        _paramTrackingEnabled = new CheckBox { Text = "追零开启", AutoSize = true, Dock = DockStyle.Left };
        _paramTrackingRange = CreateNumeric(1, 1000, 0, 5, 120);
        _paramEnabled = new CheckBox { Text = "通道启用", AutoSize = true, Dock = DockStyle.Left };

        // Each row places two label-and-editor pairs across the four columns.
        AddFieldRow(editGrid, 0, "单位", _paramUnitCombo, "小数位", _paramDecimals);
        AddFieldRow(editGrid, 1, "分度值", _paramDivision, "额定载荷（重量）", _paramRatedLoad);
        AddFieldRow(editGrid, 2, "砝码参考（重量）", _paramReferenceWeight, "平均次数", _paramAverage);
        AddFieldRow(editGrid, 3, "稳定范围（0.1分度）", _paramStableRange, "稳定时间（ms）", _paramStableTime);
        AddFieldRow(editGrid, 4, "灵敏度（mV/V×1000）", _paramSensitivity, "追零范围（0.1分度）", _paramTrackingRange);
        AddFieldRow(editGrid, 5, "追零开关", _paramTrackingEnabled, "通道启用", _paramEnabled);

        Label noteLabel = new()
        {
            Text = "提示：修改单位/小数位/额定载荷会清除零点与量程有效性，需重新标定；改灵敏度仅在无砝码标定时清量程；" +
                   "所有需要掉电保持的修改须执行“保存全部”。",
            Dock = DockStyle.Fill,
            ForeColor = Color.DarkOrange
        };
        // The note spans all four columns of row 6.
        editGrid.Controls.Add(noteLabel, 0, 6);
        editGrid.SetColumnSpan(noteLabel, 4);

        editGroup.Controls.Add(editGrid);

        // 回读核对展示
        GroupBox readbackGroup = new()
        {
            Text = "回读与结果",
            Dock = DockStyle.Fill,
            Padding = new Padding(6, 4, 6, 4)
        };
        _paramReadbackLabel = new Label
        {
            Dock = DockStyle.Fill,
            Text = "回读：—",
            AutoSize = false,
            Font = new Font("Consolas", 9.5F)
        };
        readbackGroup.Controls.Add(_paramReadbackLabel);

        layout.Controls.Add(channelRow, 0, 0);
        layout.Controls.Add(editGroup, 0, 1);
        layout.Controls.Add(readbackGroup, 0, 2);
        layout.Controls.Add(new Panel { Dock = DockStyle.Fill }, 0, 3);
        page.Controls.Add(layout);
        return page;
    }

    private static void AddFieldRow(TableLayoutPanel table, int row, string label1, Control control1, string label2, Control control2)
    {
        Label label1Widget = new() { Text = label1, AutoSize = true, Margin = new Padding(3, 8, 3, 0) };
        Label label2Widget = new() { Text = label2, AutoSize = true, Margin = new Padding(3, 8, 3, 0) };
        table.Controls.Add(label1Widget, 0, row);
        table.Controls.Add(control1, 1, row);
        table.Controls.Add(label2Widget, 2, row);
        table.Controls.Add(control2, 3, row);
    }

    private NumericUpDown CreateNumeric(decimal minimum, decimal maximum, int decimalPlaces, decimal value, int width)
    {
        // The initializer sets Minimum and Maximum before Value. The default Maximum is 100, so
        // assigning a default such as 200 first would throw.
        return new NumericUpDown
        {
            Minimum = minimum,
            Maximum = maximum,
            DecimalPlaces = decimalPlaces,
            Increment = decimalPlaces == 0 ? 1 : 0.01m,
            Value = value,
            Width = width,
            Dock = DockStyle.Left
        };
    }

    private async Task OnParameterChannelChangedAsync()
    {
        // Reads the newly selected channel only when connected at Full access with a real
        // selection. An empty combo gives -1 and is ignored.
        if (_connected && _access == BusinessAccess.Full && _paramChannelCombo.SelectedIndex >= 0)
        {
            await LoadParameterPageAsync(_paramChannelCombo.SelectedIndex, "读取参数");
        }
    }

    private async void OnParameterReadClicked(object? sender, EventArgs e)
    {
        if (!RequireBusiness(out DeviceIdentity? identity, out _))
        {
            return;
        }
        int channel = _paramChannelCombo.SelectedIndex;
        if (channel < 0)
        {
            ShowResult("请先选择参数通道");
            return;
        }
        await LoadParameterPageAsync(channel, "读取参数");
    }

    private async Task LoadParameterPageAsync(int channel, string title)
    {
        ChannelSnapshot? snapshot = null;
        await RunOperationAsync(title, token =>
        {
            // The snapshot carries both the parameters and the operation status, so one operation
            // fills the editors and the status line.
            snapshot = _channelService!.ReadSnapshot(channel, token);
            return $"CH{channel} 参数已读取（操作状态 {snapshot.Operation.StatusText}）";
        }, () =>
        {
            if (snapshot is not null)
            {
                // The cache is updated before the editors, so the trend and grid for this channel
                // switch to the new unit and decimals right away.
                SetChannelParameters(channel, snapshot.Parameters);
                ApplySnapshotToParameterPage(snapshot);
            }
        });
    }

    private void ApplySnapshotToParameterPage(ChannelSnapshot snapshot)
    {
        ChannelParameters p = snapshot.Parameters;
        // Kept only for the next write, because no editor shows it.
        _paramPresetTare = p.PresetTare;
        // A unit code above 2 has no item, so it is displayed as index 0.
        _paramUnitCombo.SelectedIndex = p.Unit <= 2 ? p.Unit : 0;
        // Each clamp keeps a device value outside the editor's range from throwing. For example,
        // an average of 0 is shown as 1, and writing it back sends 1.
        _paramDecimals.Value = Math.Clamp((int)p.Decimals, WeightFormatter.MinDecimals, WeightFormatter.MaxDecimals);
        _paramDivision.Value = Math.Clamp(p.Division, (ushort)1, (ushort)10000);
        _paramRatedLoad.Text = WeightFormatter.FormatDecimal(WeightFormatter.ToWeight(p.RatedLoad, p.Decimals), p.Decimals);
        _paramReferenceWeight.Text = WeightFormatter.FormatDecimal(WeightFormatter.ToWeight(p.ReferenceWeight, p.Decimals), p.Decimals);
        _paramAverage.Value = Math.Clamp(p.Average, (ushort)1, (ushort)256);
        _paramStableRange.Value = Math.Clamp(p.StableRange, (ushort)1, (ushort)1000);
        _paramStableTime.Value = Math.Clamp(p.StableTime, (ushort)100, (ushort)10000);
        _paramSensitivity.Value = Math.Clamp(p.Sensitivity, (ushort)1, (ushort)10000);
        _paramTrackingEnabled.Checked = p.TrackingEnabled;
        _paramTrackingRange.Value = Math.Clamp(p.TrackingRange, (ushort)1, (ushort)1000);
        _paramEnabled.Checked = p.Enabled;

        _paramOperationLabel.Text = $"CH{snapshot.Channel} 操作状态：{snapshot.Operation.StatusText}（错误码 {snapshot.Operation.ErrorCode}，最后动作 {snapshot.Operation.LastAction}，序号 {snapshot.Operation.Sequence}）";
        // The read-back line shows the converted weights from the parameters, which can differ
        // from the clamped editor values.
        _paramReadbackLabel.Text =
            $"回读核对：CH{snapshot.Channel} 参数与设备一致。单位 {p.UnitName}，小数位 {p.Decimals}，" +
            $"分度 {p.Division}，额定载荷 {p.RatedLoadWeight} {p.UnitName}，" +
            $"砝码参考 {p.ReferenceWeightValue} {p.UnitName}，平均 {p.Average}，" +
            $"稳定范围 {p.StableRange}，稳定时间 {p.StableTime} ms，灵敏度 {p.Sensitivity}，" +
            $"追零 {(p.TrackingEnabled ? "开" : "关")}/{p.TrackingRange}，" +
            $"通道 {(p.Enabled ? "启用" : "关闭")}，预置皮重 {p.PresetTareWeight} {p.UnitName}";
    }

    /// <summary>
    /// Wraps bare parameters in a snapshot with an all-zero operation status and no raw words, so
    /// the operation label shows zeros. The page takes them only when it shows that channel.
    /// </summary>
    private void ApplyParametersToParameterPage(int channel, ChannelParameters parameters)
    {
        if (channel == _paramChannelCombo.SelectedIndex)
        {
            ApplySnapshotToParameterPage(new ChannelSnapshot(channel, parameters,
                new ChannelOperationStatus(0, 0, 0, 0, 0), Array.Empty<ushort>()));
        }
    }

    private async void OnParameterWriteClicked(object? sender, EventArgs e)
    {
        if (!RequireBusiness(out DeviceIdentity? identity, out _))
        {
            return;
        }
        int channel = _paramChannelCombo.SelectedIndex;
        if (channel < 0)
        {
            ShowResult("请先选择参数通道");
            return;
        }
        ChannelParameters target;
        try
        {
            // Building and validating both happen before RunOperationAsync, so a bad field sends
            // nothing to the device.
            target = BuildParametersFromUi();
            target.Validate();
        }
        catch (Exception error)
        {
            ShowResult("参数校验失败（未发送任何写入）：" + error.Message);
            return;
        }
        ParameterWriteResult? writeResult = null;
        await RunOperationAsync("写入参数", token =>
        {
            ParameterWriteResult result = _channelService!.WriteParameters(channel, target, token);
            writeResult = result;
            // Calibration is flagged as cleared by matching the changed-field names returned by
            // WriteParameters.
            bool calibrationCleared = result.ChangedFields.Contains("单位") || result.ChangedFields.Contains("小数位") || result.ChangedFields.Contains("额定载荷");
            // When neither group was written, only the service's summary is shown instead of the
            // changed-field list.
            string text = (result.MainGroupWritten || result.AdvancedGroupWritten)
                ? $"CH{channel} 参数已写入并回读一致（{result.Summary}）；变更字段：" +
                  (result.ChangedFields.Count == 0 ? "无" : string.Join("、", result.ChangedFields))
                : $"CH{channel} {result.Summary}";
            if (calibrationCleared)
            {
                text += "。注意：单位/小数位/额定载荷变更会清除零点与量程，需重新标定";
            }
            return text;
        }, () =>
        {
            if (writeResult is not null)
            {
                // The cache takes the device's read-back values, not the typed ones.
                SetChannelParameters(channel, writeResult.Current);
                _paramReadbackLabel.Text = (writeResult.MainGroupWritten || writeResult.AdvancedGroupWritten)
                    ? "回读核对：只写实际改动的允许写组，写后逐组回读一致。" + writeResult.Summary
                    : "回读核对：参数无变化，未发送任何 FC10 写入";
                _paramOperationLabel.Text =
                    $"CH{channel} 参数已处理";
            }
        });
    }

    /// <summary>
    /// Builds a complete parameter record from the editors. Every field the device expects is
    /// supplied, whether or not the user changed it; the fields without an editor keep the
    /// channel's cached values (the record's defaults before a read).
    /// </summary>
    private ChannelParameters BuildParametersFromUi()
    {
        ChannelParameters? read = _parameters[_paramChannelCombo.SelectedIndex];
        // The decimals in the editor, not the cached ones, decide how the typed weights are
        // converted. Changing decimals and a weight together therefore converts with the new
        // value.
        int decimals = (int)_paramDecimals.Value;
        // Math.Max turns a -1 selection into unit code 0.
        ushort unit = (ushort)Math.Max(0, _paramUnitCombo.SelectedIndex);
        int ratedLoad = ParseWeightCode(_paramRatedLoad.Text, decimals, "额定载荷");
        int referenceWeight = ParseWeightCode(_paramReferenceWeight.Text, decimals, "砝码参考重量");
        return new ChannelParameters(
            unit,
            (ushort)decimals,
            (ushort)_paramDivision.Value,
            ratedLoad,
            referenceWeight,
            (ushort)_paramAverage.Value,
            (ushort)_paramStableRange.Value,
            (ushort)_paramStableTime.Value,
            _paramPresetTare,
            (ushort)_paramSensitivity.Value,
            _paramTrackingEnabled.Checked,
            (ushort)_paramTrackingRange.Value,
            _paramEnabled.Checked,
            read?.SecondOrderTauMs ?? 50,
            read?.CreepTracking ?? false,
            read?.CreepRange ?? 50,
            read?.CreepCount ?? 5,
            read?.FilterV4Supported ?? true,
            read?.CorrectionCoefficient ?? 1000,
            read?.ChannelRate ?? 0);
    }

    private static int ParseWeightCode(string text, int decimals, string field)
    {
        // Blank text returns 0, so an empty weight box is accepted as zero and the
        // ParameterValidationException paths below do not apply to it.
        string trimmed = text.Trim();
        if (trimmed.Length == 0)
        {
            return 0;
        }
        // Text that does not parse as a decimal raises a validation error naming the field.
        if (!WeightFormatter.TryParseWeight(trimmed, out decimal weight))
        {
            throw new ParameterValidationException(field, "请输入十进制数值，例如 500 或 12.30");
        }
        try
        {
            return WeightFormatter.ToRaw(weight, decimals);
        }
        catch (ArgumentOutOfRangeException error)
        {
            throw new ParameterValidationException(field, error.Message);
        }
    }
}
