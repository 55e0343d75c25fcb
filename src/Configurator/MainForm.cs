/*
 * Main window for connecting to the weighing module over serial Modbus and working with it across
 * six tabs. Connecting runs on a pool thread and returns a ConnectResult, which the UI thread
 * applies in one step. After that, a poll loop reads the realtime block again and again and feeds
 * the grid, the trend store and the recorder. Every other device action goes through
 * RunOperationAsync, which sets the shared _busy flag; this pauses polling and disables the
 * buttons until the action ends. The access level from the device identity gates every write and
 * calibration, and two poll failures in a row close the connection.
 */
using System.Globalization;
using System.Text;
using LANSARIA.Core;
using LANSARIA.Protocol;
using LANSARIA.Transport;

namespace LANSARIA.Configurator;

/// <summary>
/// WinForms 主窗体：手动选择端口/站号/波特率/格式连接，阻塞 I/O 一律离开 UI 线程，
/// 6 页（实时/参数/标定/通信/诊断/日志）。
/// </summary>
public sealed partial class MainForm : Form
{
    /// <summary>
    /// Root token for the window's lifetime. The poll and operation token sources are linked to it,
    /// the connect worker receives it, and OnFormClosing cancels it.
    /// </summary>
    private readonly CancellationTokenSource _lifetime = new();

    /// <summary>
    /// Open device for the current connection, or null when disconnected. The four services below
    /// are built on it and are dropped together with it in DisposeDevice.
    /// </summary>
    private ModbusDevice? _device;
    private DeviceIdentity? _identity;
    /// <summary>
    /// The business services are created only when the identity allows business writes. Otherwise
    /// they stay null, and RequireBusiness stops every handler that dereferences them.
    /// </summary>
    private ChannelService? _channelService;
    private ActionService? _actionService;
    private SaveService? _saveService;
    private CommunicationService? _commService;
    /// <summary>
    /// Communication settings last read from the device. It is null when not connected or when the
    /// read at connect time timed out.
    /// </summary>
    private ModbusCommSettings? _currentComm;
    /// <summary>
    /// Parameter cache indexed by channel 0 to 7, where null means not read yet. It supplies
    /// decimals and unit for the grid, trend chart, recorder and preset tare, so every device read
    /// or write of parameters goes through SetChannelParameters to keep it current.
    /// </summary>
    private readonly ChannelParameters?[] _parameters = new ChannelParameters?[8];
    private readonly TrendStore _trendStore = new();
    /// <summary>
    /// Session recorder capped at 200000 rows. It outlives connections, so recorded rows survive a
    /// disconnect until they are exported or discarded.
    /// </summary>
    private readonly SessionRecorder _recorder = new(SessionRecorder.DefaultMaxRows);
    /// <summary>
    /// Update rate and sampling fault per channel from the latest diagnostics read. They stay null
    /// until a diagnostics read covers that channel, and the production info line shows them for
    /// the selected row.
    /// </summary>
    private readonly uint?[] _updateRates = new uint?[8];
    private readonly ushort?[] _samplingFaults = new ushort?[8];
    /// <summary>
    /// Serial settings of the connection that succeeded, used to refill the connection bar
    /// afterwards.
    /// </summary>
    private SerialPortSettings? _lastSettings;
    /// <summary>
    /// Token source and task of the running poll loop. Both are null whenever no loop runs.
    /// </summary>
    private CancellationTokenSource? _pollCts;
    private Task? _pollTask;
    /// <summary>
    /// Token source of the operation currently in RunOperationAsync, kept so that closing the
    /// window can cancel it.
    /// </summary>
    private CancellationTokenSource? _operationCts;
    private bool _connected;
    /// <summary>
    /// _busy is the one-operation-at-a-time guard. RunOperationAsync refuses to start while it is
    /// set, the poll loop skips reads, and UpdateUiState disables device controls.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// Starts at IdentityOnly and is reset to it on disconnect, so no write path opens without an
    /// identity that grants Full access.
    /// </summary>
    private BusinessAccess _access = BusinessAccess.IdentityOnly;
    /// <summary>
    /// Number of poll failures in a row. A success resets it to 0, and reaching 2 closes the
    /// connection.
    /// </summary>
    private int _consecutiveFailures;
    /// <summary>
    /// Count of successful realtime reads, used as the sequence number of recorded rows. It is
    /// reset on connect, on disconnect and when a new recording starts.
    /// </summary>
    private long _readSequence;
    private bool _exportingRecording;
    /// <summary>
    /// Buttons that need full business access. AddDeviceButton fills this list, and UpdateUiState
    /// enables or disables all of them together.
    /// </summary>
    private readonly List<Button> _deviceButtons = [];

    // 连接栏
    private ComboBox _portCombo = null!;
    private NumericUpDown _stationInput = null!;
    private ComboBox _baudCombo = null!;
    private ComboBox _formatCombo = null!;
    private Button _connectButton = null!;
    private Button _disconnectButton = null!;
    private Button _refreshPortsButton = null!;
    private Label _identityLabel = null!;
    private Label _connectionLabel = null!;

    // 状态栏
    private Label _resultLabel = null!;
    private Label _busyLabel = null!;

    // 实时数据页
    private TabControl _tabs = null!;
    private CheckBox _rawHexCheck = null!;
    private TextBox _logBox = null!;
    private DataGridView _grid = null!;
    private Label _currentChannelLabel = null!;
    private Label _realtimeStatusLabel = null!;
    private Label _productionInfoLabel = null!;
    private TrendChartControl _trendChart = null!;
    private Button _refreshDiagButton = null!;
    private Button _startRecordButton = null!;
    private Button _stopRecordButton = null!;
    private Button _exportRecordButton = null!;
    private Label _recordStatusLabel = null!;

    // 参数页
    private ComboBox _paramChannelCombo = null!;
    private ComboBox _paramUnitCombo = null!;
    private NumericUpDown _paramDecimals = null!;
    private NumericUpDown _paramDivision = null!;
    private TextBox _paramRatedLoad = null!;
    private TextBox _paramReferenceWeight = null!;
    private NumericUpDown _paramAverage = null!;
    private NumericUpDown _paramStableRange = null!;
    private NumericUpDown _paramStableTime = null!;
    private NumericUpDown _paramSensitivity = null!;
    private CheckBox _paramTrackingEnabled = null!;
    private NumericUpDown _paramTrackingRange = null!;
    private CheckBox _paramEnabled = null!;
    private Label _paramOperationLabel = null!;
    private Label _paramReadbackLabel = null!;
    private Button _paramReadButton = null!;
    private Button _paramWriteButton = null!;
    /// <summary>
    /// Preset tare from the last parameter snapshot. The page has no editor for it, so
    /// BuildParametersFromUi passes this value back unchanged on every write.
    /// </summary>
    private int _paramPresetTare;

    // 标定与动作页
    private ComboBox _calChannelCombo = null!;
    private TextBox _calRatedLoad = null!;
    private TextBox _calReferenceWeight = null!;
    private Label _calStatusLabel = null!;
    private Button _calReadStatusButton = null!;

    // 通信设置页
    private Label _commCurrentLabel = null!;
    private NumericUpDown _commStationInput = null!;
    private ComboBox _commBaudCombo = null!;
    private ComboBox _commFormatCombo = null!;
    private Label _commResultLabel = null!;
    private Button _commReadButton = null!;
    private Button _commApplyButton = null!;

    // 诊断页
    private ComboBox _diagChannelCombo = null!;
    private Button _diagReadButton = null!;
    private Button _diagReadAllButton = null!;
    private Label _diagFieldsLabel = null!;
    private Label _diagRawLabel = null!;

    public MainForm()
    {
        SuspendLayout();
        Text = "MS-WT称重调试软件";
        Font = new Font("Microsoft YaHei UI", 9F);
        StartPosition = FormStartPosition.CenterScreen;
        Size = new Size(1280, 820);
        MinimumSize = new Size(1120, 720);
        KeyPreview = true;

        TableLayoutPanel layout = new()
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 3,
            Padding = new Padding(6)
        };
        // Fixed 120 px connection bar on top, tabs fill the remaining height, and a fixed 30 px
        // status bar sits at the bottom.
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 120));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 30));
        layout.Controls.Add(BuildConnectionBar(), 0, 0);
        _tabs = BuildTabs();
        layout.Controls.Add(_tabs, 0, 1);
        layout.Controls.Add(BuildStatusBar(), 0, 2);
        Controls.Add(layout);

        // The closing handler can cancel the close when recorded rows have not been exported.
        FormClosing += OnFormClosing;
        // Sets the disconnected enabled/disabled state. It must come after all Build* calls
        // because it touches controls created on every tab and in both bars.
        UpdateUiState();
        ResumeLayout(performLayout: true);
    }

    /// <summary>
    /// Test hooks that let an offscreen self-test walk and select the tab pages.
    /// </summary>
    internal IReadOnlyList<TabPage> SelfTestTabs()
        => new List<TabPage>(_tabs.TabPages.Cast<TabPage>());

    internal void SelfTestSelectTab(TabPage page) => _tabs.SelectedTab = page;

    /// <summary>
    /// Only the lifetime token source is released here. The device is disposed in OnFormClosing,
    /// which runs before this.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _lifetime.Dispose();
        }
        base.Dispose(disposing);
    }

    /// <summary>连接栏：手动端口/站号/波特率/格式 + 连接/断开 + 身份展示。</summary>
    private Control BuildConnectionBar()
    {
        GroupBox group = new()
        {
            Text = "连接（手动选择端口/站号/波特率/格式；启动与断线均不后台扫描串口或站号）",
            Dock = DockStyle.Fill,
            Padding = new Padding(8, 6, 8, 6)
        };

        TableLayoutPanel table = new()
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 2
        };
        table.RowStyles.Add(new RowStyle(SizeType.Absolute, 36));
        table.RowStyles.Add(new RowStyle(SizeType.Percent, 100));

        FlowLayoutPanel inputRow = new() { Dock = DockStyle.Fill, FlowDirection = FlowDirection.LeftToRight, WrapContents = false };
        inputRow.AutoScroll = true;

        // An editable drop-down, so a port name that enumeration did not list can still be typed
        // in.
        _portCombo = new ComboBox
        {
            Width = 110,
            DropDownStyle = ComboBoxStyle.DropDown,
            Margin = new Padding(3, 4, 3, 4)
        };
        _refreshPortsButton = CreateButton("刷新端口", OnRefreshPortsClicked, width: 82);
        _refreshPortsButton.Height = 26;

        // Modbus station range 1 to 247. The value fits the byte cast in BuildSerialSettings.
        _stationInput = new NumericUpDown { Width = 62, Minimum = 1, Maximum = 247, Value = 1, Margin = new Padding(3, 4, 3, 4) };
        _baudCombo = new ComboBox { Width = 96, DropDownStyle = ComboBoxStyle.DropDownList, Margin = new Padding(3, 4, 3, 4) };
        _baudCombo.Items.AddRange(new object[] { "9600", "19200", "38400", "57600", "115200" });
        _baudCombo.SelectedItem = "115200";
        _formatCombo = new ComboBox { Width = 76, DropDownStyle = ComboBoxStyle.DropDownList, Margin = new Padding(3, 4, 3, 4) };
        // Item order is significant. BuildSerialSettings maps indexes 1, 2 and 3 to even parity,
        // odd parity and two stop bits, and any other index to 8N1.
        _formatCombo.Items.AddRange(new object[] { "8N1", "8E1", "8O1", "8N2" });
        _formatCombo.SelectedIndex = 0;

        _connectButton = CreateButton("连接", OnConnectClicked, width: 78);
        _connectButton.Height = 26;
        _disconnectButton = CreateButton("断开", OnDisconnectClicked, width: 78);
        _disconnectButton.Height = 26;

        inputRow.Controls.AddRange(new Control[]
        {
            CreateInlineLabel("端口"),
            _portCombo,
            _refreshPortsButton,
            CreateInlineLabel("站号"),
            _stationInput,
            CreateInlineLabel("波特率"),
            _baudCombo,
            CreateInlineLabel("格式"),
            _formatCombo,
            _connectButton,
            _disconnectButton
        });

        _identityLabel = new Label
        {
            Dock = DockStyle.Fill,
            Text = "设备身份：未连接",
            AutoSize = false,
            ForeColor = Color.DimGray
        };

        table.Controls.Add(inputRow, 0, 0);
        table.Controls.Add(_identityLabel, 0, 1);

        group.Controls.Add(table);
        return group;
    }

    /// <summary>状态栏：操作结果 + 忙闲提示 + 连接状态。</summary>
    private Control BuildStatusBar()
    {
        TableLayoutPanel table = new()
        {
            Dock = DockStyle.Fill,
            ColumnCount = 2,
            RowCount = 1
        };
        table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        table.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 560));
        table.RowStyles.Add(new RowStyle(SizeType.Percent, 100));

        _resultLabel = new Label
        {
            Dock = DockStyle.Fill,
            Text = "就绪",
            AutoEllipsis = true,
            TextAlign = ContentAlignment.MiddleLeft
        };

        FlowLayoutPanel rightPanel = new()
        {
            Dock = DockStyle.Fill,
            FlowDirection = FlowDirection.RightToLeft,
            WrapContents = false
        };

        _busyLabel = new Label
        {
            Text = "",
            AutoSize = true,
            ForeColor = Color.DarkOrange,
            Margin = new Padding(3, 7, 3, 0)
        };
        _connectionLabel = new Label
        {
            Text = "未连接",
            AutoSize = true,
            ForeColor = Color.DimGray,
            Margin = new Padding(3, 7, 12, 0)
        };

        rightPanel.Controls.Add(_busyLabel);
        rightPanel.Controls.Add(_connectionLabel);
        table.Controls.Add(_resultLabel, 0, 0);
        table.Controls.Add(rightPanel, 1, 0);
        return table;
    }

    /// <summary>6 页：实时 / 参数 / 标定与动作 / 通信设置 / 诊断 / 日志。</summary>
    private TabControl BuildTabs()
    {
        TabControl tabs = new()
        {
            Dock = DockStyle.Fill,
            Padding = new Point(14, 6)
        };
        tabs.TabPages.AddRange(new[]
        {
            BuildRealtimePage(),
            BuildParameterPage(),
            BuildCalibrationPage(),
            BuildCommunicationPage(),
            BuildDiagnosticsPage(),
            BuildLogPage()
        });
        return tabs;
    }

    /// <summary>
    /// 实时数据页：当前选中通道 + 生产信息 + 8 路 DataGridView + 趋势图 + 操作与记录。
    /// </summary>
    private TabPage BuildRealtimePage()
    {
        TabPage page = new("实时数据") { Name = "Realtime", Padding = new Padding(6) };

        TableLayoutPanel areaLayout = new()
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 5
        };
        areaLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 26));
        areaLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 28));
        areaLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 45));
        areaLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 55));
        areaLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 78));

        // 当前选中通道
        FlowLayoutPanel currentRow = new() { Dock = DockStyle.Fill, FlowDirection = FlowDirection.LeftToRight, WrapContents = false };
        _currentChannelLabel = new Label
        {
            Text = "当前选中通道：—",
            AutoSize = true,
            Margin = new Padding(3, 6, 24, 0),
            Font = new Font(Font, FontStyle.Bold)
        };
        _realtimeStatusLabel = new Label
        {
            Text = "未连接：不显示任何重量值",
            AutoSize = true,
            Margin = new Padding(3, 6, 3, 0),
            ForeColor = Color.DimGray
        };
        currentRow.Controls.Add(_currentChannelLabel);
        currentRow.Controls.Add(_realtimeStatusLabel);

        // 生产信息行
        FlowLayoutPanel productionRow = new() { Dock = DockStyle.Fill, FlowDirection = FlowDirection.LeftToRight, WrapContents = false };
        _productionInfoLabel = new Label
        {
            Text = "实际路数：—    实际更新率：—    平均次数：—    采样故障：—",
            AutoSize = true,
            Margin = new Padding(3, 6, 12, 0),
            ForeColor = Color.FromArgb(0, 80, 120)
        };
        _refreshDiagButton = CreateButton("刷新更新率", OnRefreshSelectedDiagnosticsClicked, width: 110);
        _refreshDiagButton.Height = 24;
        productionRow.Controls.Add(_productionInfoLabel);
        productionRow.Controls.Add(_refreshDiagButton);

        _grid = new DataGridView
        {
            Dock = DockStyle.Fill,
            AllowUserToAddRows = false,
            AllowUserToDeleteRows = false,
            AllowUserToResizeRows = false,
            ReadOnly = true,
            MultiSelect = false,
            SelectionMode = DataGridViewSelectionMode.FullRowSelect,
            RowHeadersVisible = false,
            AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
            BackgroundColor = Color.White,
            BorderStyle = BorderStyle.FixedSingle,
            ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing
        };
        // Column order is fixed by index: UpdateGrid and ClearRealtimeGrid write cells 0 to 8
        // positionally, with 7 as the status column. Reordering here breaks both.
        AddGridColumn("通道", 60);
        AddGridColumn("净重", 120);
        AddGridColumn("单位", 50);
        AddGridColumn("毛重", 120);
        AddGridColumn("皮重", 120);
        AddGridColumn("原始码", 100);
        AddGridColumn("年龄(ms)", 80);
        AddGridColumn("状态", 330);
        AddGridColumn("启用", 50);
        // Always eight rows, whatever the device reports. Row index equals channel number, which
        // SelectedRealtimeChannel relies on, and rows at or past the reported channel count count
        // as no selection.
        for (int i = 0; i < ChannelDisplay.SlotCount; i++)
        {
            _grid.Rows.Add($"CH{i}", "—", "—", "—", "—", "—", "—", "未连接", "—");
            _grid.Rows[i].DefaultCellStyle.ForeColor = Color.DimGray;
        }
        // Changing the selected row retargets the channel label, trend chart and production info
        // line.
        _grid.SelectionChanged += (_, _) => UpdateSelectedChannelLabel();

        // 趋势图
        _trendChart = new TrendChartControl { Dock = DockStyle.Fill, Margin = new Padding(0, 3, 0, 3) };

        // 操作按钮组（作用于表格中选中的通道）
        GroupBox actionGroup = new()
        {
            Text = "操作（作用于表格中选中的通道）与记录",
            Dock = DockStyle.Fill,
            Padding = new Padding(6, 2, 6, 2)
        };
        FlowLayoutPanel actions = new() { Dock = DockStyle.Fill, FlowDirection = FlowDirection.LeftToRight, WrapContents = false };
        AddDeviceButton(actions, "现场去皮", OnTareClicked, width: 96);
        AddDeviceButton(actions, "清皮", OnClearTareClicked, width: 76);
        AddDeviceButton(actions, "预置皮重…", OnPresetTareClicked, width: 110);
        AddDeviceButton(actions, "保存全部", OnSaveAllClicked, width: 96);
        // Start and stop recording are registered as device buttons, so UpdateUiState enables them
        // as a group. UpdateRecordingUi then sets them by recorder state.
        _startRecordButton = AddDeviceButton(actions, "开始记录", OnStartRecordingClicked, width: 96);
        _stopRecordButton = AddDeviceButton(actions, "停止记录", OnStopRecordingClicked, width: 96);
        // Export is not a device button: only UpdateRecordingUi controls it, so it depends on rows
        // existing and no export running.
        _exportRecordButton = CreateButton("导出 CSV", OnExportRecordingClicked, width: 100);
        _exportRecordButton.Height = 26;
        actions.Controls.Add(_exportRecordButton);
        _recordStatusLabel = new Label
        {
            Text = "记录：未记录",
            AutoSize = true,
            Margin = new Padding(14, 8, 3, 0),
            ForeColor = Color.DimGray
        };
        actions.Controls.Add(_recordStatusLabel);
        actionGroup.Controls.Add(actions);

        areaLayout.Controls.Add(currentRow, 0, 0);
        areaLayout.Controls.Add(productionRow, 0, 1);
        areaLayout.Controls.Add(_grid, 0, 2);
        areaLayout.Controls.Add(_trendChart, 0, 3);
        areaLayout.Controls.Add(actionGroup, 0, 4);
        page.Controls.Add(areaLayout);
        return page;
    }

    private void AddGridColumn(string header, int fillWeight)
    {
        // With AutoSizeColumnsMode Fill, FillWeight sets each column's share of the grid width.
        // For example, status at 330 gets about eleven times the width of a 30-weight column.
        DataGridViewTextBoxColumn column = new()
        {
            HeaderText = header,
            FillWeight = fillWeight,
            MinimumWidth = 45,
            ReadOnly = true,
            SortMode = DataGridViewColumnSortMode.NotSortable
        };
        _grid.Columns.Add(column);
    }

    /// <summary>
    /// Every button created this way joins _deviceButtons and is therefore disabled unless
    /// connected with Full access and not busy.
    /// </summary>
    private Button AddDeviceButton(Control parent, string text, EventHandler handler, int width = 110)
    {
        Button button = CreateButton(text, handler, width);
        _deviceButtons.Add(button);
        parent.Controls.Add(button);
        return button;
    }

    /// <summary>现场去皮：作用于实时数据表中选中的通道。</summary>
    private async void OnTareClicked(object? sender, EventArgs e)
    {
        // The access check comes first, so an unconfirmed identity never reaches the channel
        // lookup or the device.
        if (!RequireBusiness(out DeviceIdentity? identity, out _))
        {
            return;
        }
        // Returns -1 when no row is selected, when not connected, or when the selected row is
        // beyond the device's channel count.
        int channel = SelectedRealtimeChannel();
        if (channel < 0)
        {
            ShowResult("请先在实时数据表中选择一个通道");
            return;
        }
        await ExecuteChannelActionAsync(channel, ChannelAction.Tare);
    }

    /// <summary>清皮：作用于实时数据表中选中的通道。</summary>
    private async void OnClearTareClicked(object? sender, EventArgs e)
    {
        if (!RequireBusiness(out DeviceIdentity? identity, out _))
        {
            return;
        }
        int channel = SelectedRealtimeChannel();
        if (channel < 0)
        {
            ShowResult("请先在实时数据表中选择一个通道");
            return;
        }
        await ExecuteChannelActionAsync(channel, ChannelAction.ClearTare);
    }

    private async void OnSaveAllClicked(object? sender, EventArgs e)
    {
        if (!RequireBusiness(out DeviceIdentity? identity, out _))
        {
            return;
        }
        // The result is written by the lambda on the pool thread and read by afterSuccess on the
        // UI thread. afterSuccess runs only after the awaited work has finished.
        SaveResult? result = null;
        await RunOperationAsync("保存全部", token =>
        {
            result = _saveService!.SaveAll(token);
            return result.Message;
        }, () =>
        {
            if (result is not null)
            {
                AppendLogText($"[{DateTime.Now:HH:mm:ss.fff}] 保存结果：状态 {result.Status}，错误码 {result.ErrorCode}");
            }
        });
    }

    /// <summary>
    /// 预置皮重：弹窗输入皮重后写入选中通道。
    /// </summary>
    private async void OnPresetTareClicked(object? sender, EventArgs e)
    {
        if (!RequireBusiness(out DeviceIdentity? identity, out _))
        {
            return;
        }
        int channel = SelectedRealtimeChannel();
        if (channel < 0)
        {
            ShowResult("请先在实时数据表中选择一个通道");
            return;
        }
        // The cached parameters are needed because the dialog and the result message format the
        // tare with this channel's decimals and unit.
        ChannelParameters? parameters = _parameters[channel];
        if (parameters is null)
        {
            ShowResult("当前通道参数尚未读取，请先在“参数”页读取该通道参数");
            return;
        }
        using PresetTareDialog dialog = new(channel, parameters);
        if (dialog.ShowDialog(this) != DialogResult.OK)
        {
            return;
        }
        // The raw tare is copied into a local before the operation starts, so the pool-thread
        // lambda uses the value instead of reading the dialog.
        int tareRaw = dialog.TareRaw;
        await RunOperationAsync("预置皮重", token =>
        {
            _channelService!.SetPresetTare(channel, tareRaw, token);
            return $"CH{channel} 预置皮重 {WeightFormatter.Format(tareRaw, parameters.Decimals, parameters.Unit)} 已写入，读回运行皮重一致（不掉电保存）";
        }, () =>
        {
            // The cache and the parameter page take the new tare, so a later parameter write does
            // not send the old one back.
            SetChannelParameters(channel, parameters with { PresetTare = tareRaw });
            if (_paramChannelCombo.SelectedIndex == channel)
            {
                _paramPresetTare = tareRaw;
            }
            UpdateSelectedChannelLabel();
        });
    }

    /// <summary>
    /// 标定与动作页：额定载荷/砝码参考写入与回读核对、零点标定、量标、无砝码量标、现场去皮、清皮、
    /// 清除追零、恢复本路默认、状态读取、保存。
    /// </summary>
    private TabPage BuildCalibrationPage()
    {
        TabPage page = new("标定与动作") { Name = "Calibration", Padding = new Padding(6) };

        TableLayoutPanel layout = new()
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 4
        };
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 40));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 76));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 96));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));

        // 标定通道选择
        FlowLayoutPanel channelRow = new() { Dock = DockStyle.Fill, FlowDirection = FlowDirection.LeftToRight, WrapContents = false };
        _calChannelCombo = CreateChannelCombo(width: 110);
        // Switching the calibration channel refills the rated load and reference fields from the
        // cache and then reads that channel's operation status.
        _calChannelCombo.SelectedIndexChanged += (_, _) => OnCalibrationChannelChanged();
        _calReadStatusButton = CreateButton("读取操作状态", OnCalReadStatusClicked, width: 120);
        _calReadStatusButton.Height = 26;
        channelRow.Controls.Add(CreateInlineLabel("标定通道"));
        channelRow.Controls.Add(_calChannelCombo);
        channelRow.Controls.Add(_calReadStatusButton);

        // 量程参数
        GroupBox rangeGroup = new()
        {
            Text = "1. 设置额定载荷与砝码参考（写入后自动回读核对；改额定载荷会清标定）",
            Dock = DockStyle.Fill,
            Padding = new Padding(6, 4, 6, 4)
        };
        FlowLayoutPanel rangeRow = new() { Dock = DockStyle.Fill, FlowDirection = FlowDirection.LeftToRight, WrapContents = false };
        _calRatedLoad = new TextBox { Width = 120, Margin = new Padding(3, 8, 3, 3) };
        _calReferenceWeight = new TextBox { Width = 120, Margin = new Padding(3, 8, 3, 3) };
        Button writeLoadButton = AddDeviceButton(rangeRow, "写入额定载荷/砝码并回读", OnCalWriteLoadClicked, width: 190);
        rangeRow.Controls.Add(CreateInlineLabel("额定载荷（重量）"));
        rangeRow.Controls.Add(_calRatedLoad);
        rangeRow.Controls.Add(CreateInlineLabel("砝码参考（重量）"));
        rangeRow.Controls.Add(_calReferenceWeight);
        rangeRow.Controls.Add(writeLoadButton);
        rangeGroup.Controls.Add(rangeRow);

        // 标定与动作
        GroupBox calGroup = new()
        {
            Text = "2. 标定、去皮与动作（空秤稳定后零标；加载砝码稳定后量标；失败按错误码处理后重试一次）",
            Dock = DockStyle.Fill,
            Padding = new Padding(6, 4, 6, 4)
        };
        FlowLayoutPanel calActions = new() { Dock = DockStyle.Fill, FlowDirection = FlowDirection.LeftToRight, WrapContents = true };
        AddDeviceButton(calActions, "零点标定", OnCalZeroClicked, width: 96);
        AddDeviceButton(calActions, "砝码量标", OnCalSpanClicked, width: 96);
        AddDeviceButton(calActions, "无砝码量标", OnCalTheoreticalClicked, width: 110);
        AddDeviceButton(calActions, "现场去皮", OnCalTareClicked, width: 96);
        AddDeviceButton(calActions, "清皮", OnCalClearTareClicked, width: 80);
        AddDeviceButton(calActions, "清除追零", OnCalClearTrackingClicked, width: 96);
        AddDeviceButton(calActions, "恢复本路默认", OnCalRestoreClicked, width: 120);
        AddDeviceButton(calActions, "保存全部", OnCalSaveClicked, width: 100);
        calGroup.Controls.Add(calActions);

        // 状态展示
        GroupBox statusGroup = new()
        {
            Text = "操作结果（H0211～H0215）",
            Dock = DockStyle.Fill,
            Padding = new Padding(6, 4, 6, 4)
        };
        _calStatusLabel = new Label { Dock = DockStyle.Fill, Text = "操作状态：未连接", AutoSize = false };
        statusGroup.Controls.Add(_calStatusLabel);

        layout.Controls.Add(channelRow, 0, 0);
        layout.Controls.Add(rangeGroup, 0, 1);
        layout.Controls.Add(calGroup, 0, 2);
        layout.Controls.Add(statusGroup, 0, 3);
        page.Controls.Add(layout);
        return page;
    }

    /// <summary>切换标定通道时回显已读取的参数并读取该通道操作状态。</summary>
    private async void OnCalibrationChannelChanged()
    {
        // Returns without doing anything when not connected with Full access. This also covers
        // ClearConnectionState emptying the combo on disconnect.
        if (!_connected || _access != BusinessAccess.Full)
        {
            return;
        }
        int channel = _calChannelCombo.SelectedIndex;
        // -1 when the combo has no selection.
        if (channel < 0)
        {
            return;
        }
        ChannelParameters? parameters = _parameters[channel];
        if (parameters is not null)
        {
            // The cached raw codes are converted to weights with the channel's decimals for
            // display; BuildParametersFromUi and ParseWeightCode perform the opposite conversion.
            _calRatedLoad.Text = WeightFormatter.FormatDecimal(WeightFormatter.ToWeight(parameters.RatedLoad, parameters.Decimals), parameters.Decimals);
            _calReferenceWeight.Text = WeightFormatter.FormatDecimal(WeightFormatter.ToWeight(parameters.ReferenceWeight, parameters.Decimals), parameters.Decimals);
        }
        await RefreshCalibrationStatusAsync(channel);
    }

    /// <summary>
    /// Returns -1 after showing a prompt when nothing is selected, so callers only need to stop on
    /// a negative value.
    /// </summary>
    private int SelectedCalibrationChannel()
    {
        int channel = _calChannelCombo.SelectedIndex;
        if (channel < 0)
        {
            ShowResult("请先选择标定通道");
        }
        return channel;
    }

    private async void OnCalReadStatusClicked(object? sender, EventArgs e)
    {
        if (!RequireBusiness(out DeviceIdentity? identity, out _))
        {
            return;
        }
        int channel = SelectedCalibrationChannel();
        if (channel < 0)
        {
            return;
        }
        await RefreshCalibrationStatusAsync(channel);
    }

    private async Task RefreshCalibrationStatusAsync(int channel)
    {
        // Filled on the pool thread and read in afterSuccess. It stays null if the read throws,
        // and in that case the label is left unchanged.
        ChannelOperationStatus? status = null;
        await RunOperationAsync("读取操作状态", token =>
        {
            status = _channelService!.ReadOperationStatus(channel, token);
            return $"CH{channel} 操作状态：{status.StatusText}";
        }, () =>
        {
            if (status is not null)
            {
                _calStatusLabel.Text = DescribeOperationStatus(channel, status);
            }
        });
    }

    /// <summary>
    /// Builds the one-line status text shared by the status read and by ExecuteChannelActionAsync.
    /// It translates the error code through DeviceErrorText.
    /// </summary>
    private static string DescribeOperationStatus(int channel, ChannelOperationStatus status)
        => $"CH{channel}：操作状态 {status.StatusText}（{status.Status}）" +
           $"    错误码 {status.ErrorCode}（{DeviceErrorText.Describe(status.ErrorCode)}）" +
           $"    最后动作 {status.LastAction}    未保存标志 {status.UnsavedFlag}    操作序号 {status.Sequence}";

    /// <summary>
    /// 额定载荷/砝码参考写入：参数未读取时先读取，校验后写入并回读核对。
    /// </summary>
    private async void OnCalWriteLoadClicked(object? sender, EventArgs e)
    {
        if (!RequireBusiness(out DeviceIdentity? identity, out _))
        {
            return;
        }
        int channel = SelectedCalibrationChannel();
        if (channel < 0)
        {
            return;
        }
        // Falls back to a device read when the cache is empty. That read is a separate operation,
        // so _busy is already cleared again before the write below starts.
        ChannelParameters? parameters = _parameters[channel] ?? await ReadParametersAsync(channel);
        // Null here means the read failed. RunOperationAsync has already reported the error.
        if (parameters is null)
        {
            return;
        }
        ChannelParameters target;
        try
        {
            // The record copy keeps every cached field and replaces only rated load and reference
            // weight. The write therefore sends the device's other values back unchanged.
            target = parameters with
            {
                RatedLoad = ParseWeightCode(_calRatedLoad.Text, parameters.Decimals, "额定载荷"),
                ReferenceWeight = ParseWeightCode(_calReferenceWeight.Text, parameters.Decimals, "砝码参考重量")
            };
            // Any parse or validation failure ends here with a message, before any request reaches
            // the device.
            target.Validate();
        }
        catch (Exception error)
        {
            ShowResult("标定参数校验失败：" + error.Message);
            return;
        }

        ParameterWriteResult? writeResult = null;
        await RunOperationAsync("写入额定载荷/砝码参考", token =>
        {
            ParameterWriteResult result = _channelService!.WriteParameters(channel, target, token);
            writeResult = result;
            return $"CH{channel} 额定载荷 {WeightFormatter.Format(result.Current.RatedLoad, result.Current.Decimals, result.Current.Unit)}、" +
                   $"砝码参考 {WeightFormatter.Format(result.Current.ReferenceWeight, result.Current.Decimals, result.Current.Unit)} " +
                   $"已写入并回读一致（{result.Summary}）";
        }, () =>
        {
            if (writeResult is not null)
            {
                // The cache takes the read-back values, not the typed ones, so later formatting
                // uses what the device actually holds.
                SetChannelParameters(channel, writeResult.Current);
                // Lists the names of the changed fields, or a single no-change entry when the
                // write changed nothing.
                _calStatusLabel.Text = "已写入：" + string.Join("、", writeResult.ChangedFields.Count == 0 ? new[] { "无变更" } : writeResult.ChangedFields);
                ApplyParametersToParameterPage(channel, writeResult.Current);
            }
        });
    }

    /// <summary>读取整组通道参数；成功后更新缓存。</summary>
    private async Task<ChannelParameters?> ReadParametersAsync(int channel)
    {
        // Returns null whenever the read fails or is refused because another operation is busy.
        // RunOperationAsync swallows the exception, so callers must check for null.
        ChannelParameters? result = null;
        await RunOperationAsync("读取通道参数", token =>
        {
            result = _channelService!.ReadParameters(channel, token);
            return $"CH{channel} 参数已读取";
        }, () =>
        {
            if (result is not null)
            {
                SetChannelParameters(channel, result);
            }
        });
        return result;
    }

    /// <summary>执行控制字并读取操作状态。</summary>
    private async Task ExecuteChannelActionAsync(int channel, ChannelAction action)
    {
        // The action and the following status read run in one operation. The status shown is
        // therefore the one after the action, and polling cannot run in between.
        ChannelOperationStatus? statusAfter = null;
        ActionResult? actionResult = null;
        ChannelParameters? restored = null;
        await RunOperationAsync(ChannelActionText.Describe(action), token =>
        {
            actionResult = _actionService!.Execute(channel, action, token);
            statusAfter = _channelService!.ReadOperationStatus(channel, token);
            // Restoring defaults changes the channel's parameters on the device, so they are read
            // again to keep the cache in line. If that read fails, the whole operation counts as
            // failed.
            if (action == ChannelAction.RestoreChannelDefaults)
            {
                restored = _channelService.ReadParameters(channel, token);
            }
            return actionResult.Message;
        }, () =>
        {
            if (statusAfter is not null)
            {
                _calStatusLabel.Text = DescribeOperationStatus(channel, statusAfter);
            }
            // Refreshes the cache and the parameter page only after a restore, from the parameters
            // read above.
            if (restored is not null)
            {
                SetChannelParameters(channel, restored);
                ApplyParametersToParameterPage(channel, restored);
            }
        });
    }

    /// <summary>
    /// Each calibration button maps to one ChannelAction and shares RunCalibrationAction's access
    /// and channel checks.
    /// </summary>
    private async void OnCalZeroClicked(object? sender, EventArgs e) => await RunCalibrationAction(ChannelAction.ZeroCalibration);
    private async void OnCalSpanClicked(object? sender, EventArgs e) => await RunCalibrationAction(ChannelAction.SpanCalibration);

    /// <summary>无砝码量标。</summary>
    private async void OnCalTheoreticalClicked(object? sender, EventArgs e) => await RunCalibrationAction(ChannelAction.TheoreticalCalibration);
    private async void OnCalTareClicked(object? sender, EventArgs e) => await RunCalibrationAction(ChannelAction.Tare);
    private async void OnCalClearTareClicked(object? sender, EventArgs e) => await RunCalibrationAction(ChannelAction.ClearTare);
    private async void OnCalClearTrackingClicked(object? sender, EventArgs e) => await RunCalibrationAction(ChannelAction.ClearTrackingOffset);

    /// <summary>恢复本路默认参数、演示默认标定与皮重/追零（只影响本路，保存后掉电保持）。</summary>
    private async void OnCalRestoreClicked(object? sender, EventArgs e)
    {
        // Asks for confirmation before restoring, because the restore replaces this channel's
        // parameters and calibration. It is still subject to the access check inside
        // RunCalibrationAction.
        DialogResult confirm = MessageBox.Show(this,
            "恢复本路默认参数与演示默认标定，并清皮重/追零（仅本通道），需要执行“保存全部”才掉电保持。确定继续？",
            "确认恢复本路默认", MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
        if (confirm != DialogResult.Yes)
        {
            return;
        }
        await RunCalibrationAction(ChannelAction.RestoreChannelDefaults);
    }

    private async Task RunCalibrationAction(ChannelAction action)
    {
        if (!RequireBusiness(out DeviceIdentity? identity, out _))
        {
            return;
        }
        int channel = SelectedCalibrationChannel();
        if (channel < 0)
        {
            return;
        }
        await ExecuteChannelActionAsync(channel, action);
    }

    private async void OnCalSaveClicked(object? sender, EventArgs e)
    {
        if (!RequireBusiness(out DeviceIdentity? identity, out _))
        {
            return;
        }
        // Same save as the realtime page, without the extra log line with status and error code.
        await RunOperationAsync("保存全部", token => _saveService!.SaveAll(token).Message);
    }

    /// <summary>
    /// 通信设置页：当前生效通信参数只读展示（H0016~H0018）、新参数输入（站号 1~247、
    /// 9600/19200/38400/57600/115200、8N1/8E1/8O1/8N2），读取与写入并应用。
    /// 保存成功后必须手动重启模块，新通信参数才生效。
    /// </summary>
    private TabPage BuildCommunicationPage()
    {
        TabPage page = new("通信设置") { Name = "Communication", Padding = new Padding(6) };

        TableLayoutPanel layout = new()
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 5
        };
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 54));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 130));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 96));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 40));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));

        // 当前生效通信参数
        GroupBox currentGroup = new()
        {
            Text = "当前生效通信参数（H0016～H0018 只读，重启后生效值）",
            Dock = DockStyle.Fill,
            Padding = new Padding(6, 4, 6, 4)
        };
        _commCurrentLabel = new Label
        {
            Dock = DockStyle.Fill,
            Text = "当前生效通信参数：未连接",
            AutoSize = false
        };
        currentGroup.Controls.Add(_commCurrentLabel);

        // 新参数输入
        GroupBox newGroup = new()
        {
            Text = "新通信参数（H0010～H0012 一次写入 3 字）",
            Dock = DockStyle.Fill,
            Padding = new Padding(6, 4, 6, 4)
        };
        TableLayoutPanel inputTable = new()
        {
            Dock = DockStyle.Fill,
            ColumnCount = 4,
            RowCount = 2
        };
        inputTable.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 90));
        inputTable.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 180));
        inputTable.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 90));
        inputTable.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        _commStationInput = new NumericUpDown { Minimum = 1, Maximum = 247, Value = 1, Width = 120, Dock = DockStyle.Left };
        _commBaudCombo = new ComboBox { Width = 120, DropDownStyle = ComboBoxStyle.DropDownList, Dock = DockStyle.Left };
        // OnCommApplyClicked sends the selected index of this combo as the baud field, while
        // ApplyCommStagedToUi selects an item by the BaudRate text.
        _commBaudCombo.Items.AddRange(new object[] { "9600", "19200", "38400", "57600", "115200" });
        _commBaudCombo.SelectedItem = "115200";
        _commFormatCombo = new ComboBox { Width = 120, DropDownStyle = ComboBoxStyle.DropDownList, Dock = DockStyle.Left };
        _commFormatCombo.Items.AddRange(new object[] { "8N1", "8E1", "8O1", "8N2" });
        _commFormatCombo.SelectedIndex = 0;
        inputTable.Controls.Add(CreateInlineLabel("站号"), 0, 0);
        inputTable.Controls.Add(_commStationInput, 1, 0);
        inputTable.Controls.Add(CreateInlineLabel("波特率"), 2, 0);
        inputTable.Controls.Add(_commBaudCombo, 3, 0);
        inputTable.Controls.Add(CreateInlineLabel("格式"), 0, 1);
        inputTable.Controls.Add(_commFormatCombo, 1, 1);
        newGroup.Controls.Add(inputTable);

        // 写入与重启提示
        GroupBox applyGroup = new()
        {
            Text = "应用（写 H0013=1 保存；手动重启模块后新参数生效）",
            Dock = DockStyle.Fill,
            Padding = new Padding(6, 4, 6, 4)
        };
        FlowLayoutPanel applyRow = new() { Dock = DockStyle.Fill, FlowDirection = FlowDirection.LeftToRight, WrapContents = false };
        _commReadButton = CreateButton("读取参数", OnCommReadClicked, width: 110);
        _commReadButton.Height = 26;
        _commApplyButton = CreateButton("写入并应用", OnCommApplyClicked, width: 130);
        applyRow.Controls.Add(_commReadButton);
        applyRow.Controls.Add(_commApplyButton);
        applyGroup.Controls.Add(applyRow);

        Label restartNote = new()
        {
            Dock = DockStyle.Fill,
            Text = "说明：写入 H0010～H0012 并回读后，写 H0013=1 应用；轮询 H0014 到 2 成功/3 失败（读 H0015 错误码）。"
                   + "保存成功后需手动重启模块，新通信参数才生效；重启前仍使用旧参数。应用命令应答丢失只查询、不重发。",
            ForeColor = Color.DarkOrange
        };

        // 结果
        GroupBox resultGroup = new()
        {
            Text = "切换结果",
            Dock = DockStyle.Fill,
            Padding = new Padding(6, 4, 6, 4)
        };
        _commResultLabel = new Label { Dock = DockStyle.Fill, Text = "—", AutoSize = false };
        resultGroup.Controls.Add(_commResultLabel);

        layout.Controls.Add(currentGroup, 0, 0);
        layout.Controls.Add(newGroup, 0, 1);
        layout.Controls.Add(applyGroup, 0, 2);
        layout.Controls.Add(restartNote, 0, 3);
        layout.Controls.Add(resultGroup, 0, 4);
        page.Controls.Add(layout);
        return page;
    }

    private async void OnCommReadClicked(object? sender, EventArgs e)
    {
        if (!RequireBusiness(out DeviceIdentity? identity, out _))
        {
            return;
        }
        ModbusCommSettings? current = null;
        ModbusCommSettings? staged = null;
        // Reads the active and the staged settings in one operation, so both labels are refreshed
        // from the same moment.
        await RunOperationAsync("读取通信参数", token =>
        {
            current = _commService!.ReadCurrent(token);
            staged = _commService.ReadStaged(token);
            return $"当前 {current}；暂存 {staged}";
        }, () =>
        {
            // Both must have been read. If either read failed, the page keeps its previous values.
            if (current is not null && staged is not null)
            {
                _currentComm = current;
                _commCurrentLabel.Text = $"当前生效通信参数（读自 H0016～H0018，重启后生效值）：{current}";
                ApplyCommStagedToUi(staged);
                _commResultLabel.Text = $"当前生效：{current}    设备内暂存：{staged}";
            }
        });
    }

    private async void OnCommApplyClicked(object? sender, EventArgs e)
    {
        if (!RequireBusiness(out DeviceIdentity? identity, out _))
        {
            return;
        }
        ModbusCommSettings target;
        try
        {
            // Built from the station value and the two combo indexes. Math.Max turns a -1
            // selection into 0.
            target = new ModbusCommSettings(
                (ushort)_commStationInput.Value,
                (ushort)Math.Max(0, _commBaudCombo.SelectedIndex),
                (ushort)Math.Max(0, _commFormatCombo.SelectedIndex));
            // Validate runs before RunOperationAsync, so rejected settings never reach the device.
            target.Validate();
        }
        catch (Exception error)
        {
            ShowResult("通信参数校验失败：" + error.Message);
            return;
        }

        CommunicationApplyResult? result = null;
        await RunOperationAsync("应用通信参数", token =>
        {
            result = _commService!.Apply(target, token);
            return result.Message;
        }, () =>
        {
            if (result is not null)
            {
                // Keeps the current settings returned by Apply, and shows the target as the staged
                // values.
                _currentComm = result.Current;
                _commCurrentLabel.Text = $"当前生效通信参数（读自 H0016～H0018，重启后生效值）：{result.Current}";
                ApplyCommStagedToUi(result.Target);
                _commResultLabel.Text = result.Message;
            }
        });
    }

    private void ApplyCommStagedToUi(ModbusCommSettings settings)
    {
        // The clamp keeps NumericUpDown from throwing on a station outside 1 to 247. For example,
        // a device value of 0 is shown as 1.
        _commStationInput.Value = Math.Clamp(settings.Station, (ushort)1, (ushort)247);
        _commBaudCombo.SelectedItem = settings.BaudRate.ToString(CultureInfo.InvariantCulture);
        // FormatCode is used directly as the combo index.
        _commFormatCombo.SelectedIndex = settings.FormatCode;
    }

    /// <summary>诊断页：按所选通道或全部通道读取诊断块；仅调试维护，不做周期读取。</summary>
    private TabPage BuildDiagnosticsPage()
    {
        TabPage page = new("诊断") { Name = "Diagnostics", Padding = new Padding(6) };

        TableLayoutPanel layout = new()
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 3
        };
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 40));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 60));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 40));

        FlowLayoutPanel channelRow = new() { Dock = DockStyle.Fill, FlowDirection = FlowDirection.LeftToRight, WrapContents = false };
        _diagChannelCombo = CreateChannelCombo(width: 110);
        _diagReadButton = CreateButton("读取所选通道诊断", OnDiagReadClicked, width: 140);
        _diagReadButton.Height = 26;
        _diagReadAllButton = CreateButton("读取全部通道诊断", OnDiagReadAllClicked, width: 140);
        channelRow.Controls.Add(CreateInlineLabel("诊断通道"));
        channelRow.Controls.Add(_diagChannelCombo);
        channelRow.Controls.Add(_diagReadButton);
        channelRow.Controls.Add(_diagReadAllButton);

        GroupBox fieldsGroup = new()
        {
            Text = "通道诊断字段（H0500+n×H0020，8 个只读字）",
            Dock = DockStyle.Fill,
            Padding = new Padding(6, 4, 6, 4)
        };
        _diagFieldsLabel = new Label
        {
            Dock = DockStyle.Fill,
            Text = "未连接",
            AutoSize = false,
            Font = new Font("Consolas", 10F)
        };
        fieldsGroup.Controls.Add(_diagFieldsLabel);

        GroupBox rawGroup = new()
        {
            Text = "原始诊断字（十六进制，便于对照）",
            Dock = DockStyle.Fill,
            Padding = new Padding(6, 4, 6, 4)
        };
        _diagRawLabel = new Label
        {
            Dock = DockStyle.Fill,
            Text = "—",
            AutoSize = false,
            Font = new Font("Consolas", 10F)
        };
        rawGroup.Controls.Add(_diagRawLabel);

        layout.Controls.Add(channelRow, 0, 0);
        layout.Controls.Add(fieldsGroup, 0, 1);
        layout.Controls.Add(rawGroup, 0, 2);
        page.Controls.Add(layout);
        return page;
    }

    /// <summary>
    /// The combos start empty. PopulateConnectionUi adds one CH item per reported channel, so the
    /// selected index equals the channel number.
    /// </summary>
    private ComboBox CreateChannelCombo(int width) => new()
    {
        Width = width,
        DropDownStyle = ComboBoxStyle.DropDownList,
        Margin = new Padding(3, 4, 3, 4)
    };

    private async void OnDiagReadClicked(object? sender, EventArgs e)
    {
        // Diagnostics need only a connection, not Full access. This is one of the few device reads
        // left open to an unconfirmed identity.
        if (!_connected || _device is null || _identity is null)
        {
            ShowResult("尚未连接设备");
            return;
        }
        int channel = _diagChannelCombo.SelectedIndex;
        // Also rejects an index at or past the reported channel count.
        if (channel < 0 || channel >= _identity.Channels)
        {
            ShowResult("请先选择诊断通道");
            return;
        }
        ushort[]? words = null;
        ChannelDiagnostics? diagnostics = null;
        await RunOperationAsync("读取诊断", token =>
        {
            // Reads the 8 diagnostics words starting at this channel's base address.
            words = _device!.Read(RegisterMap.DiagnosticsBase(channel), RegisterMap.DiagnosticsWords, token, TransactionKind.Command);
            diagnostics = ChannelDiagnostics.Decode(words);
            return $"CH{channel} 诊断已读取";
        }, () =>
        {
            if (diagnostics is not null && words is not null)
            {
                _diagFieldsLabel.Text = FormatDiagnostics(channel, diagnostics);
                _diagRawLabel.Text = FormatWords(RegisterMap.DiagnosticsBase(channel), words);
                // Storing the rate and fault lets the production info line on the realtime page
                // show them.
                _updateRates[channel] = diagnostics.UpdateRateMilliHz;
                _samplingFaults[channel] = diagnostics.SamplingFault;
                UpdateProductionInfo();
            }
        });
    }

    private async void OnDiagReadAllClicked(object? sender, EventArgs e)
    {
        if (!_connected || _device is null || _identity is null)
        {
            ShowResult("尚未连接设备");
            return;
        }
        // The channel count is copied before the pool-thread lambda, so a disconnect that clears
        // _identity cannot change the loop bound.
        int channels = _identity.Channels;
        List<string> lines = [];
        List<string> raws = [];
        List<(int Channel, ChannelDiagnostics Diagnostics)> parsed = [];
        await RunOperationAsync("读取全部通道诊断", token =>
        {
            // One failing channel read throws out of the loop. The whole operation then fails and
            // afterSuccess does not run, so nothing from the partial read is displayed.
            for (int channel = 0; channel < channels; channel++)
            {
                ushort[] words = _device!.Read(RegisterMap.DiagnosticsBase(channel), RegisterMap.DiagnosticsWords, token, TransactionKind.Command);
                ChannelDiagnostics diagnostics = ChannelDiagnostics.Decode(words);
                lines.Add(FormatDiagnostics(channel, diagnostics));
                raws.Add(FormatWords(RegisterMap.DiagnosticsBase(channel), words));
                parsed.Add((channel, diagnostics));
            }
            return $"已读取 {channels} 个通道诊断（仅调试维护使用，不建议周期读取）";
        }, () =>
        {
            _diagFieldsLabel.Text = string.Join(Environment.NewLine, lines);
            _diagRawLabel.Text = string.Join(Environment.NewLine, raws);
            foreach ((int channel, ChannelDiagnostics diagnostics) in parsed)
            {
                _updateRates[channel] = diagnostics.UpdateRateMilliHz;
                _samplingFaults[channel] = diagnostics.SamplingFault;
            }
            UpdateProductionInfo();
        });
    }

    private static string FormatDiagnostics(int channel, ChannelDiagnostics diagnostics)
        => $"CH{channel}    样本序号 {diagnostics.SampleSequence}    实际更新率 {diagnostics.UpdateRateText}    采样故障 {diagnostics.SamplingFaultText}    标定方式 {diagnostics.CalibrationMethodText}    运行追零偏置 {diagnostics.TrackingOffset}";

    /// <summary>
    /// Formats an address and its words as four-digit hex. For example, address 0x0120 with words 1
    /// and 0xABCD gives "H0120: 0001 ABCD".
    /// </summary>
    private static string FormatWords(ushort address, IReadOnlyList<ushort> words)
    {
        StringBuilder builder = new();
        builder.Append($"H{address:X4}: ");
        for (int index = 0; index < words.Count; index++)
        {
            if (index > 0)
            {
                builder.Append(' ');
            }
            builder.Append(words[index].ToString("X4", CultureInfo.InvariantCulture));
        }
        return builder.ToString();
    }

    /// <summary>
    /// 通信日志页：操作日志；勾选"显示原始收发报文"后追加原始收发报文。
    /// </summary>
    private TabPage BuildLogPage()
    {
        TabPage page = new("通信日志") { Name = "Log", Padding = new Padding(6) };

        TableLayoutPanel layout = new()
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 2
        };
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 34));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));

        FlowLayoutPanel toolbar = new() { Dock = DockStyle.Fill, FlowDirection = FlowDirection.LeftToRight, WrapContents = false };
        _rawHexCheck = new CheckBox
        {
            Text = "显示原始收发报文（十六进制，可展开状态词对应原始值）",
            AutoSize = true,
            Margin = new Padding(3, 8, 12, 0)
        };
        // Every toggle writes a marker line, so the log shows where raw frames start and stop.
        _rawHexCheck.CheckedChanged += (_, _) => AppendLogText("[提示] 原始报文显示已" + (_rawHexCheck.Checked ? "开启" : "关闭"));
        // Clearing only empties the text box and does not affect whether raw frames are shown.
        Button clearButton = CreateButton("清空日志", (_, _) => _logBox.Clear(), width: 90);
        clearButton.Height = 26;
        toolbar.Controls.Add(_rawHexCheck);
        toolbar.Controls.Add(clearButton);

        _logBox = new TextBox
        {
            Dock = DockStyle.Fill,
            Multiline = true,
            ReadOnly = true,
            ScrollBars = ScrollBars.Both,
            WordWrap = false,
            Font = new Font("Consolas", 9F),
            BackColor = Color.White
        };

        layout.Controls.Add(toolbar, 0, 0);
        layout.Controls.Add(_logBox, 0, 1);
        page.Controls.Add(layout);
        return page;
    }

    private static Label CreateInlineLabel(string text) => new()
    {
        Text = text,
        AutoSize = true,
        Margin = new Padding(10, 8, 2, 0)
    };

    private static Button CreateButton(string text, EventHandler? onClick = null, int width = 96)
    {
        Button button = new()
        {
            Text = text,
            Width = width,
            Height = 30,
            Margin = new Padding(4),
            UseVisualStyleBackColor = true,
            AutoEllipsis = true
        };
        // onClick is optional, so a button can be created first and wired later.
        if (onClick is not null)
        {
            button.Click += onClick;
        }
        return button;
    }

    /// <summary>刷新端口：只枚举可见端口，不向设备发任何请求。</summary>
    private void OnRefreshPortsClicked(object? sender, EventArgs e)
    {
        try
        {
            IReadOnlyList<string> ports = SerialPortEnumerator.GetPortNames();
            // Keeps whatever the user had typed or selected. Only when that is blank is the first
            // enumerated port selected.
            string current = _portCombo.Text;
            _portCombo.Items.Clear();
            foreach (string port in ports)
            {
                _portCombo.Items.Add(port);
            }
            if (!string.IsNullOrWhiteSpace(current))
            {
                _portCombo.Text = current;
            }
            else if (_portCombo.Items.Count > 0)
            {
                _portCombo.SelectedIndex = 0;
            }
            // An empty list is reported but not treated as an error, because the port combo still
            // accepts a typed name.
            ShowResult(ports.Count == 0 ? "未发现可用 COM 端口，请手动输入端口名" : "已刷新端口：" + string.Join("、", ports));
        }
        catch (Exception ex)
        {
            ShowResult("刷新端口失败：" + ex.Message);
        }
    }

    /// <summary>按界面输入组装串口设置。</summary>
    private SerialPortSettings BuildSerialSettings()
    {
        // Throwing here lands in OnConnectClicked's catch, which shows the message and never opens
        // a port.
        string port = _portCombo.Text.Trim();
        if (string.IsNullOrWhiteSpace(port))
        {
            throw new ArgumentException("请选择或输入串口端口名（例如 COM3）");
        }
        // The combo offers only the fixed numeric strings added in BuildConnectionBar, so the
        // invariant parse sees one of those.
        int baudRate = int.Parse((string)_baudCombo.SelectedItem!, CultureInfo.InvariantCulture);
        SerialFormat format = _formatCombo.SelectedIndex switch
        {
            1 => SerialFormat.EightEvenOne,
            2 => SerialFormat.EightOddOne,
            3 => SerialFormat.EightNoneTwo,
            _ => SerialFormat.EightNoneOne
        };
        // The station input range of 1 to 247 keeps this byte cast lossless.
        byte station = (byte)_stationInput.Value;
        return new SerialPortSettings(port, baudRate, format, station);
    }

    private async void OnConnectClicked(object? sender, EventArgs e)
    {
        // Ignores clicks while connected or while another operation, including a connect in
        // progress, is running.
        if (_connected || _busy)
        {
            return;
        }
        SerialPortSettings settings;
        try
        {
            settings = BuildSerialSettings();
        }
        catch (Exception error)
        {
            ShowResult("连接失败：" + error.Message);
            return;
        }

        // Connect sets _busy itself instead of using RunOperationAsync, so the UI locks for the
        // whole connect and the result is applied directly.
        _busy = true;
        UpdateUiState();
        UpdateBusyUi();
        try
        {
            // ConnectWorker runs on a pool thread. Execution resumes on the UI thread, so every
            // field and control assignment below runs on the UI thread.
            ConnectResult result = await Task.Run(() => ConnectWorker(settings, _lifetime.Token), _lifetime.Token);
            _device = result.Device;
            // Raw-frame logging is attached only after a successful connect, and DisposeDevice
            // removes it again.
            _device.FrameLogged += OnFrameLogged;
            _identity = result.Identity;
            // _parameters is readonly and shared with every tab, so the new values are copied into
            // it instead of replacing the array.
            Array.Copy(result.Parameters, _parameters, _parameters.Length);
            _access = result.Identity.Access;
            // Without CanWriteBusiness the services stay null, and every handler that would use
            // them is stopped earlier by RequireBusiness.
            _channelService = result.Identity.CanWriteBusiness ? new ChannelService(_device, result.Identity.Channels) : null;
            _actionService = result.Identity.CanWriteBusiness ? new ActionService(_device, result.Identity.Channels) : null;
            _saveService = result.Identity.CanWriteBusiness ? new SaveService(_device) : null;
            _commService = result.Identity.CanWriteBusiness ? new CommunicationService(_device) : null;
            _lastSettings = settings;
            _currentComm = result.CurrentComm;
            // _connected is set before PopulateConnectionUi and StartPolling, because both check
            // it.
            _connected = true;
            _consecutiveFailures = 0;
            _readSequence = 0;
            // Trend history and diagnostics from an earlier connection are cleared. Only channel 0
            // is refilled from the diagnostics read during connect.
            _trendStore.ClearAll();
            Array.Clear(_updateRates, 0, _updateRates.Length);
            Array.Clear(_samplingFaults, 0, _samplingFaults.Length);
            ChannelDiagnostics? firstDiagnostics = result.FirstChannelDiagnostics;
            if (firstDiagnostics is not null)
            {
                _updateRates[0] = firstDiagnostics.UpdateRateMilliHz;
                _samplingFaults[0] = firstDiagnostics.SamplingFault;
            }

            PopulateConnectionUi();
            // Polling starts only when the identity allows realtime reads. Otherwise the grid
            // keeps whatever PopulateConnectionUi put in it.
            if (result.Identity.CanPollRealtime)
            {
                StartPolling();
            }
            ShowResult($"已连接：{result.Identity.ModelName}，固件 {result.Identity.FirmwareText}，{result.Identity.Channels} 路，" +
                       $"站号 {settings.Station}，{settings.BaudRate} bps，{settings.FormatText}；权限：{result.Identity.AccessText}");
            if (_access != BusinessAccess.Full)
            {
                AppendLogText("[身份] " + result.Identity.AccessText +
                              (string.IsNullOrEmpty(result.Identity.MaintenanceNote) ? "" : "；" + result.Identity.MaintenanceNote) +
                              "；仅开放只读身份与诊断，所有写入与标定已禁用。");
            }
        }
        catch (OperationCanceledException)
        {
            // Only cancelling _lifetime, which happens when the window closes, can cancel a
            // connect.
            ShowResult("连接已取消");
        }
        catch (Exception ex)
        {
            ShowResult("连接失败：" + ex.Message);
            AppendLogText($"[失败] {ex.Message}");
        }
        finally
        {
            // Always clears busy, whether the connect succeeded, failed or was cancelled.
            _busy = false;
            UpdateUiState();
            UpdateBusyUi();
        }
        await OnParameterChannelChangedAsync();
        OnCalibrationChannelChanged();
    }

    /// <summary>
    /// 连接执行体（后台线程）：打开端口 → 读设备身份 → 可写时读各通道参数与当前通信参数 →
    /// 读 CH0 诊断；通信参数与诊断读取的 I/O 超时不视为连接失败。
    /// </summary>
    private static ConnectResult ConnectWorker(SerialPortSettings settings, CancellationToken cancellationToken)
    {
        // The device gets a factory that opens a Win32 serial transport from the settings. The
        // port is opened explicitly by Open below.
        ModbusDevice device = new(settings, transportSettings => new Win32SerialTransport(transportSettings), null);
        try
        {
            device.Open();
            // The identity is read first. Its channel count and access level decide which of the
            // reads below happen at all.
            DeviceIdentity identity = DeviceIdentity.Read(device, cancellationToken);
            ChannelParameters?[] parameters = new ChannelParameters?[8];
            ModbusCommSettings? currentComm = null;
            if (identity.CanWriteBusiness)
            {
                ChannelService channelService = new(device, identity.Channels);
                // A failure reading any channel's parameters fails the whole connect. The catch at
                // the end then disposes the device.
                for (int channel = 0; channel < identity.Channels; channel++)
                {
                    parameters[channel] = channelService.ReadParameters(channel, cancellationToken);
                }
                // Only I/O errors and timeouts on the communication settings read are tolerated,
                // and they leave currentComm null. Any other exception fails the connect.
                try
                {
                    currentComm = new CommunicationService(device).ReadCurrent(cancellationToken);
                }
                catch (Exception error) when (error is System.IO.IOException or TimeoutException)
                {
                    currentComm = null;
                }
            }
            ChannelDiagnostics? firstDiagnostics = null;
            // The CH0 diagnostics read is skipped for IdentityOnly access and when no channels are
            // reported. I/O errors and timeouts leave it null instead of failing the connect.
            if (identity.Channels > 0 && identity.Access != BusinessAccess.IdentityOnly)
            {
                try
                {
                    ushort[] words = device.Read(RegisterMap.DiagnosticsBase(0), RegisterMap.DiagnosticsWords, cancellationToken, TransactionKind.Command);
                    firstDiagnostics = ChannelDiagnostics.Decode(words);
                }
                catch (Exception error) when (error is System.IO.IOException or TimeoutException)
                {
                    firstDiagnostics = null;
                }
            }
            return new ConnectResult(device, identity, parameters, currentComm, firstDiagnostics);
        }
        catch
        {
            device.Dispose();
            throw;
        }
    }

    /// <summary>连接成功后刷新连接栏身份展示、参数页/通信设置页/标定页的默认值。</summary>
    private void PopulateConnectionUi()
    {
        if (_identity is null || _lastSettings is null)
        {
            return;
        }
        DeviceIdentity identity = _identity;
        string identityText =
            $"设备身份：{identity.ModelName}    实际路数：{identity.Channels}    " +
            $"签名：H{identity.Signature:X4}（{identity.Signature}）    协议号：H{identity.Protocol:X4}（{identity.Protocol}）    " +
            $"固件版本：{identity.FirmwareText}    物理掩码：H{identity.PhysicalMask:X4}    " +
            $"UID：{identity.UidDisplay}    激活状态：{identity.ActivationText}    权限：{identity.AccessText}";
        if (!string.IsNullOrEmpty(identity.MaintenanceNote))
        {
            identityText += "    [" + identity.MaintenanceNote + "]";
        }
        _identityLabel.Text = identityText;
        _identityLabel.ForeColor = _access == BusinessAccess.Full ? Color.Black : Color.DarkRed;

        // 串口本地控件回填当前实际生效值（站号/波特率/格式）
        _stationInput.Value = _lastSettings.Station;
        _baudCombo.SelectedItem = _lastSettings.BaudRate.ToString(CultureInfo.InvariantCulture);
        // Selects the format item by the numeric value of the Format enum.
        _formatCombo.SelectedIndex = (int)_lastSettings.Format;

        // 各页通道下拉
        _paramChannelCombo.Items.Clear();
        _calChannelCombo.Items.Clear();
        _diagChannelCombo.Items.Clear();
        for (int i = 0; i < identity.Channels; i++)
        {
            string channelText = $"CH{i}";
            _paramChannelCombo.Items.Add(channelText);
            _calChannelCombo.Items.Add(channelText);
            _diagChannelCombo.Items.Add(channelText);
        }
        // All three combos hold the same number of items, so one count check covers them. Setting
        // SelectedIndex fires each combo's change handler while _busy is still set by the connect,
        // so OnConnectClicked loads the selected channels once the connect has ended.
        if (_paramChannelCombo.Items.Count > 0)
        {
            _paramChannelCombo.SelectedIndex = 0;
            _calChannelCombo.SelectedIndex = 0;
            _diagChannelCombo.SelectedIndex = 0;
        }

        // 当前生效通信参数
        if (_currentComm is not null)
        {
            _commStationInput.Value = Math.Clamp(_currentComm.Station, (ushort)1, (ushort)247);
            _commBaudCombo.SelectedItem = _currentComm.BaudRate.ToString(CultureInfo.InvariantCulture);
            _commFormatCombo.SelectedIndex = _currentComm.FormatCode;
            _commCurrentLabel.Text = $"当前生效通信参数（读自 H0016～H0018，重启后生效值）：{_currentComm}";
        }
        else
        {
            _commCurrentLabel.Text = "当前生效通信参数：未读取";
        }

        // 额定载荷/砝码参考展示（CH0）
        if (identity.Channels > 0)
        {
            _calRatedLoad.Text = "";
            _calReferenceWeight.Text = "";
            ChannelParameters? parameters = _parameters[0];
            if (parameters is not null)
            {
                _calRatedLoad.Text = WeightFormatter.FormatDecimal(WeightFormatter.ToWeight(parameters.RatedLoad, parameters.Decimals), parameters.Decimals);
                _calReferenceWeight.Text = WeightFormatter.FormatDecimal(WeightFormatter.ToWeight(parameters.ReferenceWeight, parameters.Decimals), parameters.Decimals);
            }
        }

        // Selecting row 0 makes CH0 the default target for the realtime actions, trend and
        // production info.
        _grid.ClearSelection();
        if (_grid.Rows.Count > 0)
        {
            _grid.Rows[0].Selected = true;
        }
        // At Full access, the grid is built from the parameter cache without a realtime block
        // until the first poll arrives. Any other access shows the authorization-unknown rows
        // instead.
        if (_access == BusinessAccess.Full)
        {
            UpdateGrid(ChannelDisplay.Build(true, null, _parameters, ChannelDisplayMode.Normal));
            _realtimeStatusLabel.Text = "已连接，等待实时数据…";
        }
        else
        {
            ShowAuthorizationUnknownGrid();
            string denied = "设备身份无法确认：仅开放只读身份与诊断，写入与标定已禁用";
            _paramOperationLabel.Text = denied;
            _calStatusLabel.Text = denied;
            _paramReadbackLabel.Text = "回读：—（" + denied + "）";
        }
        RefreshTrendChart();
        UpdateProductionInfo();
        UpdateRecordingUi();
    }

    /// <summary>授权状态无法确认时实时页显式提示，表格不显示任何重量。</summary>
    private void ShowAuthorizationUnknownGrid()
    {
        // Built with no block and no parameters in the AuthorizationUnknown mode, so no weight
        // values are shown.
        UpdateGrid(ChannelDisplay.Build(true, null, null, ChannelDisplayMode.AuthorizationUnknown));
        _realtimeStatusLabel.Text = "授权状态无法确认：仅开放只读身份与诊断；" +
                                    "所有写入与标定已禁用，不能当作已激活设备使用";
    }

    /// <summary>
    /// 启动周期轮询实时块。读事务阻塞 I/O 在后台线程执行，UI 线程只接收结果；
    /// 其他操作执行期间暂停读取；连续失败达到阈值按断线处理。
    /// </summary>
    private void StartPolling()
    {
        // Linked to _lifetime, so closing the window stops the loop even without a disconnect.
        _pollCts = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
        // Started from the UI thread without awaiting. Every await inside resumes on the UI
        // thread, so only the block read itself runs on the pool while grid, trend and log updates
        // stay on the UI thread.
        _pollTask = PollLoopAsync(_pollCts.Token);
    }

    private async Task PollLoopAsync(CancellationToken cancellationToken)
    {
        string? disconnectReason = null;
        while (!cancellationToken.IsCancellationRequested)
        {
            // Takes a copy of the device reference, so the pool-thread lambda keeps the same
            // device even if the field is cleared during the read.
            ModbusDevice? device = _device;
            if (!_connected || device is null || _identity is null)
            {
                break;
            }
            // While an operation runs, the loop does not read. It checks again every 120 ms, so a
            // command is never interleaved with a poll started after the command.
            if (_busy)
            {
                await DelaySafeAsync(120, cancellationToken);
                continue;
            }
            DeviceIdentity identity = _identity;
            try
            {
                RealtimeBlock block = await Task.Run(() => RealtimeBlock.Read(
                    device, identity, cancellationToken, TransactionKind.Command, null), cancellationToken);
                // A block that arrives after cancellation is dropped instead of applied to a
                // window that has already disconnected.
                if (cancellationToken.IsCancellationRequested)
                {
                    break;
                }
                if (_consecutiveFailures > 0)
                {
                    // 先输出恢复条目再清零：日志可核查"N 次失败 -> 恢复"的完整路径。
                    AppendLogText(PollFailureLog.Recovered(DateTime.Now, _consecutiveFailures));
                }
                _consecutiveFailures = 0;
                ApplyRealtimeBlock(block);
            }
            catch (OperationCanceledException)
            {
                // Cancellation only ends the loop. Because disconnectReason stays null, the
                // disconnect is left to whoever cancelled.
                break;
            }
            catch (Exception ex)
            {
                // 轮询失败：记录失败原因；连续 2 次失败按断线处理。
                _consecutiveFailures++;
                AppendLogText(PollFailureLog.Failure(DateTime.Now, _consecutiveFailures, ex));
                if (_consecutiveFailures >= 2)
                {
                    disconnectReason = PollFailureLog.Disconnected(DateTime.Now, _consecutiveFailures, ex.Message);
                    break;
                }
            }
            // Pause between successful reads and after a single failure. Cancellation during the
            // pause is swallowed, and the while condition ends the loop.
            await DelaySafeAsync(150, cancellationToken);
        }
        // The loop disconnects itself through DisconnectCore, because StopConnectionAsync would
        // await this very task and never complete. The IsDisposed check skips this when the window
        // has already gone.
        if (disconnectReason is not null && !IsDisposed)
        {
            DisconnectCore(disconnectReason);
        }
    }

    private void ApplyRealtimeBlock(RealtimeBlock block)
    {
        // Below Full access, the block is still read, but the rows are built in the mode that
        // hides weights.
        ChannelDisplayMode displayMode = _access == BusinessAccess.Full
            ? ChannelDisplayMode.Normal
            : ChannelDisplayMode.AuthorizationUnknown;
        IReadOnlyList<ChannelDisplayRow> rows = ChannelDisplay.Build(true, block, _parameters, displayMode);
        UpdateGrid(rows);

        // Incremented before recording, so after a reset to 0 the first recorded frame has
        // sequence 1.
        _readSequence++;
        // One timestamp is shared by the trend store and the recorder, so a frame lines up in
        // both.
        DateTimeOffset now = DateTimeOffset.Now;
        _trendStore.AddFrame(now, block);
        AppendRecordingFrame(now, block);
        RefreshTrendChart();

        string enabledText = $"启用掩码：H{block.EnabledMask:X4}    未保存掩码：H{block.UnsavedMask:X4}";
        _realtimeStatusLabel.Text = $"总状态：{ChannelStatus.DescribeTotal(block.TotalStatus)}（H{block.TotalStatus:X4}）    " + enabledText;
    }

    private void UpdateGrid(IReadOnlyList<ChannelDisplayRow> rows)
    {
        // Bounded by both counts, so a shorter row list leaves the remaining grid rows unchanged.
        for (int i = 0; i < rows.Count && i < _grid.Rows.Count; i++)
        {
            ChannelDisplayRow row = rows[i];
            DataGridViewRow gridRow = _grid.Rows[i];
            gridRow.Cells[0].Value = $"CH{row.Channel}";
            gridRow.Cells[1].Value = row.NetWeight;
            gridRow.Cells[2].Value = row.Unit;
            gridRow.Cells[3].Value = row.GrossWeight;
            gridRow.Cells[4].Value = row.Tare;
            gridRow.Cells[5].Value = row.RawCode;
            gridRow.Cells[6].Value = row.Age;
            gridRow.Cells[7].Value = row.Status;
            gridRow.Cells[8].Value = row.Enabled ? "是" : "否";
            // Grey for a channel that is not installed, black for usable weight, orange for an
            // installed channel whose weight is not usable.
            gridRow.DefaultCellStyle.ForeColor = !row.Installed ? Color.DimGray : (row.Usable ? Color.Black : Color.DarkOrange);
        }
    }

    /// <summary>未连接态：所有行显示占位，不显示任何重量值。</summary>
    private void ClearRealtimeGrid()
    {
        IReadOnlyList<ChannelDisplayRow> rows = ChannelDisplay.Build(false, null, null, ChannelDisplayMode.Normal);
        for (int i = 0; i < rows.Count && i < _grid.Rows.Count; i++)
        {
            DataGridViewRow gridRow = _grid.Rows[i];
            gridRow.Cells[0].Value = $"CH{i}";
            // Columns 1 to 8 get a dash, except column 7, the status column, which shows the
            // not-connected text.
            for (int column = 1; column <= 8; column++)
            {
                gridRow.Cells[column].Value = column == 7 ? "未连接" : "—";
            }
            gridRow.DefaultCellStyle.ForeColor = Color.DimGray;
        }
        _realtimeStatusLabel.Text = "未连接：不显示任何重量值";
    }

    private async void OnDisconnectClicked(object? sender, EventArgs e)
    {
        // Does nothing only when both flags show there is nothing to close.
        if (!_connected && _device is null)
        {
            return;
        }
        await StopConnectionAsync("已断开连接");
    }

    private async Task StopConnectionAsync(string reason)
    {
        // _connected is cleared before cancelling, so the loop's next connection check exits even
        // if cancellation lands between its awaits.
        _connected = false;
        _pollCts?.Cancel();
        // The fields are cleared before awaiting, so a second call made during the await finds no
        // task to wait for. The token source is disposed once its loop has ended.
        Task? pollTask = _pollTask;
        CancellationTokenSource? pollCts = _pollCts;
        _pollTask = null;
        _pollCts = null;
        if (pollTask is not null)
        {
            try
            {
                // Waits for the loop to end before the device is disposed, so an in-flight block
                // read is not cut off by Dispose. Cancellation and disposal exceptions from the
                // loop are expected here and ignored.
                await pollTask;
            }
            catch (OperationCanceledException)
            {
            }
            catch (ObjectDisposedException)
            {
            }
        }
        pollCts?.Dispose();
        DisposeDevice();
        ClearConnectionState(reason);
    }

    /// <summary>轮询自身检测到断线时的收尾：不 await 轮询任务。</summary>
    private void DisconnectCore(string reason)
    {
        // Same teardown as StopConnectionAsync without the await. Besides the window closing, the
        // poll loop's own disconnect ends here.
        _connected = false;
        _pollCts?.Cancel();
        _pollCts?.Dispose();
        _pollTask = null;
        _pollCts = null;
        DisposeDevice();
        ClearConnectionState(reason);
    }

    private void DisposeDevice()
    {
        if (_device is null)
        {
            // Returns early when no device is open, which makes repeated calls during disconnect
            // and close harmless.
            return;
        }
        // Unsubscribed before Dispose, so no raw-frame callback arrives for a device being torn
        // down.
        _device.FrameLogged -= OnFrameLogged;
        _device.Dispose();
        _device = null;
        // Every service wraps the device, so they are dropped with it, and the communication
        // settings read through them go too.
        _channelService = null;
        _actionService = null;
        _saveService = null;
        _commService = null;
        _currentComm = null;
    }

    private void ClearConnectionState(string reason)
    {
        // Adds a gap marker to each installed channel's trend, so the chart breaks the line across
        // the disconnect. For example, a physical mask of 0x0005 marks channels 0 and 2.
        if (_identity is not null)
        {
            DateTimeOffset now = DateTimeOffset.Now;
            for (int channel = 0; channel < 8; channel++)
            {
                if ((_identity.PhysicalMask & (1 << channel)) != 0)
                {
                    _trendStore.AddGap(channel, now);
                }
            }
        }
        _identity = null;
        _access = BusinessAccess.IdentityOnly;
        // Parameter, rate and fault caches are cleared so nothing from this device is shown or
        // recorded after a reconnect to another one.
        Array.Clear(_parameters, 0, _parameters.Length);
        Array.Clear(_updateRates, 0, _updateRates.Length);
        Array.Clear(_samplingFaults, 0, _samplingFaults.Length);
        _readSequence = 0;
        _identityLabel.Text = "设备身份：未连接";
        _identityLabel.ForeColor = Color.DimGray;
        // Emptying the combos clears their selection. The change handlers fire, but they return
        // because _connected is already false.
        _paramChannelCombo.Items.Clear();
        _calChannelCombo.Items.Clear();
        _diagChannelCombo.Items.Clear();
        _commCurrentLabel.Text = "当前生效通信参数：未连接";
        _calStatusLabel.Text = "操作状态：未连接";
        _paramOperationLabel.Text = "操作状态：未连接";
        _paramReadbackLabel.Text = "回读：—";
        _diagFieldsLabel.Text = "未连接";
        _diagRawLabel.Text = "—";
        ClearRealtimeGrid();
        ShowResult(reason);
        AppendLogText($"[{DateTime.Now:HH:mm:ss.fff}] {reason}");
        UpdateUiState();
        RefreshTrendChart();
        UpdateProductionInfo();
    }

    /// <summary>
    /// 原始报文回调（在后台线程触发）：仅在勾选原始报文显示时转到 UI 线程追加。
    /// </summary>
    private void OnFrameLogged(string line)
    {
        // May be raised off the UI thread. It returns early unless raw display is on and the
        // window has a live handle, then posts the line with BeginInvoke.
        if (!_rawHexCheck.Checked || IsDisposed || !IsHandleCreated)
        {
            return;
        }
        try
        {
            BeginInvoke(new Action(() => AppendRawFrame(line)));
        }
        catch (ObjectDisposedException)
        {
            // 窗口刚关闭：丢弃此帧日志。
        }
        catch (InvalidOperationException)
        {
            // 并发关闭边界：允许丢帧。
        }
    }

    private void AppendRawFrame(string line)
    {
        // Checked again on the UI thread, because the box may have been unticked after the frame
        // was posted.
        if (!_rawHexCheck.Checked)
        {
            return;
        }
        AppendLogText(line);
    }

    /// <summary>统一的日志输出入口：超过 400000 字符时只保留最后 200000 字符。</summary>
    private void AppendLogText(string line)
    {
        if (_logBox.IsDisposed)
        {
            return;
        }
        _logBox.AppendText(line + Environment.NewLine);
        // Trims only after the text exceeds 400000 characters. For example, at 400050 the last
        // 200000 are kept, so the box stays between 200000 and 400000 characters.
        if (_logBox.TextLength > 400_000)
        {
            string text = _logBox.Text;
            _logBox.Text = text[^200_000..];
        }
    }

    private void ShowResult(string message)
    {
        _resultLabel.Text = message;
    }

    /// <summary>
    /// Swallows cancellation so the poll loop finds it through the token at the top of its while
    /// loop, instead of through an exception.
    /// </summary>
    private static async Task DelaySafeAsync(int milliseconds, CancellationToken cancellationToken)
    {
        try
        {
            await Task.Delay(milliseconds, cancellationToken);
        }
        catch (OperationCanceledException)
        {
        }
    }

    /// <summary>忙状态：阻塞操作期间显示等待提示与等待光标。</summary>
    private void UpdateBusyUi()
    {
        _busyLabel.Text = _busy ? "执行中…" : "";
        Cursor = _busy ? Cursors.WaitCursor : Cursors.Default;
    }

    /// <summary>按连接态/忙态/权限刷新各控件的可用性。</summary>
    private void UpdateUiState()
    {
        // The connection inputs stay locked for the whole connection, because the open device was
        // built from them. Disconnect waits for a running operation, which uses the device.
        _connectButton.Enabled = !_connected && !_busy;
        _disconnectButton.Enabled = _connected && !_busy;
        _refreshPortsButton.Enabled = !_connected && !_busy;
        _portCombo.Enabled = !_connected;
        _stationInput.Enabled = !_connected;
        _baudCombo.Enabled = !_connected;
        _formatCombo.Enabled = !_connected;

        // Full access, connected and idle are all required. The same condition is repeated in
        // UpdateRecordingUi for the recording buttons.
        bool businessReady = _connected && _access == BusinessAccess.Full && !_busy;
        foreach (Button button in _deviceButtons)
        {
            button.Enabled = businessReady;
        }
        _commReadButton.Enabled = businessReady;
        _commApplyButton.Enabled = businessReady;
        // Diagnostics and the channel combos need only a connection, so they stay usable when the
        // identity cannot be confirmed.
        _diagReadButton.Enabled = _connected && !_busy;
        _diagReadAllButton.Enabled = _connected && !_busy;
        _refreshDiagButton.Enabled = _connected && !_busy;
        _paramReadButton.Enabled = businessReady;
        _paramWriteButton.Enabled = businessReady;
        _calReadStatusButton.Enabled = businessReady;
        _paramChannelCombo.Enabled = _connected && !_busy;
        _calChannelCombo.Enabled = _connected && !_busy;
        _diagChannelCombo.Enabled = _connected && !_busy;

        _connectionLabel.Text = !_connected
            ? "未连接"
            : _access == BusinessAccess.Full ? "已连接（业务可读写）" : "已连接（身份无法确认：只读身份/诊断）";
        _connectionLabel.ForeColor = !_connected ? Color.DimGray : (_access == BusinessAccess.Full ? Color.DarkGreen : Color.DarkRed);

        if (!_connected)
        {
            _currentChannelLabel.Text = "当前选中通道：—";
        }
        else
        {
            UpdateSelectedChannelLabel();
        }
        // Must run after the _deviceButtons loop, which also enabled start and stop recording.
        // UpdateRecordingUi then sets them by recorder state.
        UpdateRecordingUi();
    }

    private void UpdateSelectedChannelLabel()
    {
        int channel = SelectedRealtimeChannel();
        // The unit name comes from the parameter cache. It shows a question mark while that
        // channel's parameters have not been read.
        _currentChannelLabel.Text = channel < 0
            ? "当前选中通道：未选择"
            : $"当前选中通道：CH{channel}（{_parameters[channel]?.UnitName ?? "?"}）";
        RefreshTrendChart();
        UpdateProductionInfo();
    }

    /// <summary>实时页当前选中行对应的通道号；未连接/无选择/越界时返回 -1。</summary>
    private int SelectedRealtimeChannel()
    {
        if (_grid.SelectedRows.Count == 0 || _identity is null)
        {
            return -1;
        }
        int row = _grid.SelectedRows[0].Index;
        // For example, on a 4-channel device, selecting grid row 5 returns -1, just like having no
        // selection.
        return row < 0 || row >= _identity.Channels ? -1 : row;
    }

    /// <summary>业务可写性门控：完全支持时返回 true，否则提示并返回 false。</summary>
    private bool RequireBusiness(out DeviceIdentity? identity, out int channels)
    {
        // The outputs are filled before the checks, so callers have them even when the check
        // fails.
        identity = _identity;
        channels = identity?.Channels ?? 0;
        if (!_connected || _device is null)
        {
            ShowResult("尚未连接设备");
            return false;
        }
        if (_access != BusinessAccess.Full)
        {
            ShowResult("设备身份无法确认：仅开放只读身份与诊断；所有写入与标定已禁用。");
            return false;
        }
        return true;
    }

    /// <summary>在线程池线程执行阻塞操作，UI 线程只更新状态栏/日志；异常一律显示为失败。</summary>
    private async Task RunOperationAsync(string title, Func<CancellationToken, string> operation, Action? afterSuccess = null)
    {
        // Only one operation runs at a time. A second call reports the conflict and returns
        // without running either the operation or afterSuccess.
        if (_busy)
        {
            ShowResult("正在执行其他操作，请等待完成");
            return;
        }
        _busy = true;
        UpdateUiState();
        UpdateBusyUi();
        using CancellationTokenSource cts = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
        _operationCts = cts;
        try
        {
            // The operation runs on a pool thread with the linked token. The token passed to
            // Task.Run only prevents the start if it is already cancelled.
            string message = await Task.Run(() => operation(cts.Token), cts.Token);
            ShowResult(title + "：" + message);
            AppendLogText($"[{DateTime.Now:HH:mm:ss.fff}] {title}：{message}");
            // afterSuccess runs on the UI thread after the message is shown. If it throws, the
            // catch below reports the operation as failed.
            afterSuccess?.Invoke();
        }
        catch (OperationCanceledException)
        {
            ShowResult(title + "：已取消");
        }
        catch (Exception ex)
        {
            ShowResult(title + " 失败：" + ex.Message);
            AppendLogText($"[{DateTime.Now:HH:mm:ss.fff}] {title} 失败：{ex.Message}");
        }
        finally
        {
            _operationCts = null;
            _busy = false;
            UpdateUiState();
            UpdateBusyUi();
        }
    }

    /// <summary>
    /// 关闭窗口时取消后台操作并释放设备。
    /// 退出前若还有未导出的记录，弹框提供"导出 CSV 后退出 / 不导出直接退出 / 取消并继续使用"三选一。
    /// </summary>
    private void OnFormClosing(object? sender, FormClosingEventArgs e)
    {
        // The unexported-recording prompt comes first. Cancelling it keeps the window open with
        // the connection and polling untouched.
        if (!ConfirmExitWithUnexportedRecording())
        {
            e.Cancel = true;
            return;
        }
        // Clearing _connected and cancelling _lifetime also cancels the linked poll and operation
        // tokens. The device is then disposed without waiting for the poll loop.
        _connected = false;
        _lifetime.Cancel();
        _pollCts?.Cancel();
        _operationCts?.Cancel();
        DisposeDevice();
    }
}
