// Workbench page: plain DOM code talking to the host over the WebView2 bridge.
// Page -> host: postMessage({id, type, payload}); host -> page: {kind:'reply'|'event', ...}.
(function () {
  'use strict';

  var EN = {
    'app.title': '8-Channel Weighing Module Configurator',
    'conn.ports': 'Ports', 'conn.refresh': 'Refresh', 'conn.port': 'Port', 'conn.baud': 'Baud',
    'conn.format': 'Format', 'conn.station': 'Station', 'conn.connect': 'Connect',
    'conn.disconnect': 'Disconnect', 'conn.state': 'Refresh state', 'conn.identity': 'Identity',
    'conn.stateLabel': 'State:', 'conn.details': 'Details', 'conn.none': 'No state yet',
    'ui.lang': 'Chinese', 'ui.theme': 'Theme', 'ui.about': 'About',
    'view.monitor': 'Monitor', 'view.parameters': 'Parameters', 'view.calibration': 'Calibration',
    'view.communication': 'Communication', 'view.maintenance': 'Maintenance',
    'view.diagnostics': 'Diagnostics', 'view.logs': 'Logs',
    'mon.readOnce': 'Read once', 'mon.recStart': 'Start recording', 'mon.recStop': 'Stop recording',
    'mon.recStatus': 'Recording status', 'mon.recExport': 'Export recording',
    'mon.realtime': 'Realtime data', 'mon.noData': 'No realtime data yet', 'mon.recording': 'Recording',
    'common.channel': 'Channel', 'common.read': 'Read', 'common.write': 'Write', 'common.close': 'Close',
    'common.yes': 'yes', 'common.no': 'no',
    'par.peakToPeak': 'Peak-to-peak (codes)', 'par.sanity': 'Sanity check',
    'par.hint': 'Only filled fields are written; empty fields keep the current device value.',
    'p.unit': 'Unit', 'p.decimals': 'Decimals', 'p.division': 'Division', 'p.ratedLoad': 'Rated load',
    'p.referenceWeight': 'Reference weight', 'p.average': 'Averaging count',
    'p.stableRange': 'Stable range', 'p.stableTime': 'Stable time (ms)', 'p.presetTare': 'Preset tare',
    'p.sensitivity': 'Sensitivity', 'p.trackingEnabled': 'Zero tracking',
    'p.trackingRange': 'Tracking range', 'p.enabled': 'Channel enabled',
    'p.secondOrderTauMs': 'Second-order τ (ms)', 'p.creepTracking': 'Creep tracking',
    'p.creepRange': 'Creep range', 'p.creepCount': 'Creep count',
    'p.correctionCoefficient': 'Correction (1000 = ×1.000)', 'p.channelRate': 'Channel rate',
    'opt.on': 'On', 'opt.off': 'Off', 'opt.follow': 'Follow module',
    'cal.precheck': 'Weightless precheck', 'cal.live': 'Live read', 'cal.presetTare': 'Preset tare',
    'cal.actions': 'Channel actions', 'cal.batch': 'Batch actions', 'cal.runBatch': 'Run batch',
    'cal.save': 'Save', 'cal.saveAll': 'Save all', 'cal.saveStart': 'Start save',
    'cal.saveStatus': 'Save status', 'cal.retryAuto': 'Retry auto-save',
    'act.0': 'Skip', 'act.1': 'Zero calibration', 'act.2': 'Span calibration', 'act.3': 'Tare',
    'act.4': 'Clear tare', 'act.5': 'Restore defaults', 'act.6': 'Span without weight',
    'act.8': 'Clear tracking',
    'tare.raw': 'Tare (raw value)', 'comm.apply': 'Apply',
    'mnt.sampling': 'Sampling rate', 'mnt.factory': 'Factory settings', 'mnt.factoryReset': 'Factory reset',
    'mnt.confirm': 'Reset the module to factory settings? All channel parameters will be reset.',
    'mon.recDiscard': 'The recorded rows have not been exported; a new recording discards them. Continue?',
    'diag.read': 'Read diagnostics', 'diag.readAll': 'Read all channels', 'diag.service': 'Service info',
    'diag.metrics': 'Bus metrics', 'diag.timeoutMs': 'Transaction timeout (ms, empty = auto)',
    'diag.timeoutSet': 'Set timeout', 'log.clear': 'Clear',
    'status.noBridge': 'Host bridge not available', 'status.pending': 'Waiting for reply…',
    'status.ready': 'Ready'
  };

  var ZH = {
    'app.title': '8 通道称重模块配置工具',
    'conn.ports': '端口列表', 'conn.refresh': '刷新', 'conn.port': '端口名', 'conn.baud': '波特率',
    'conn.format': '格式', 'conn.station': '站号', 'conn.connect': '连接',
    'conn.disconnect': '断开', 'conn.state': '刷新状态', 'conn.identity': '读取身份',
    'conn.stateLabel': '状态：', 'conn.details': '详情', 'conn.none': '尚未收到状态',
    'ui.lang': 'English', 'ui.theme': '切换主题', 'ui.about': '关于',
    'view.monitor': '实时监控', 'view.parameters': '参数设置', 'view.calibration': '标定',
    'view.communication': '通信设置', 'view.maintenance': '维护',
    'view.diagnostics': '诊断', 'view.logs': '日志',
    'mon.readOnce': '读取一次', 'mon.recStart': '开始记录', 'mon.recStop': '停止记录',
    'mon.recStatus': '记录状态', 'mon.recExport': '导出记录',
    'mon.realtime': '实时数据', 'mon.noData': '暂无实时数据', 'mon.recording': '记录',
    'common.channel': '通道', 'common.read': '读取', 'common.write': '写入', 'common.close': '关闭',
    'common.yes': '是', 'common.no': '否',
    'par.peakToPeak': '峰峰值（码）', 'par.sanity': '合理性检查',
    'par.hint': '只写入已填写的字段；留空的字段保持设备当前值。',
    'p.unit': '单位', 'p.decimals': '小数位', 'p.division': '分度值', 'p.ratedLoad': '额定载荷',
    'p.referenceWeight': '砝码参考重量', 'p.average': '平均次数',
    'p.stableRange': '稳定范围', 'p.stableTime': '稳定时间（毫秒）', 'p.presetTare': '预置皮重',
    'p.sensitivity': '灵敏度', 'p.trackingEnabled': '零点跟踪',
    'p.trackingRange': '跟踪范围', 'p.enabled': '通道启用',
    'p.secondOrderTauMs': '二阶时间常数 τ（毫秒）', 'p.creepTracking': '蠕变跟踪',
    'p.creepRange': '蠕变范围', 'p.creepCount': '蠕变次数',
    'p.correctionCoefficient': '修正系数（1000 = ×1.000）', 'p.channelRate': '通道采样速率',
    'opt.on': '开', 'opt.off': '关', 'opt.follow': '跟随整机',
    'cal.precheck': '无砝码标定预检', 'cal.live': '实时读取', 'cal.presetTare': '预置皮重',
    'cal.actions': '通道动作', 'cal.batch': '批量动作', 'cal.runBatch': '执行批量动作',
    'cal.save': '保存', 'cal.saveAll': '全部保存', 'cal.saveStart': '发起保存',
    'cal.saveStatus': '保存状态', 'cal.retryAuto': '重试自动保存',
    'act.0': '跳过', 'act.1': '零点标定', 'act.2': '量程标定', 'act.3': '去皮',
    'act.4': '清除皮重', 'act.5': '恢复默认', 'act.6': '无砝码量标',
    'act.8': '清除跟踪',
    'tare.raw': '皮重（原始值）', 'comm.apply': '写入并应用',
    'mnt.sampling': '采样率', 'mnt.factory': '出厂设置', 'mnt.factoryReset': '恢复出厂设置',
    'mnt.confirm': '确定恢复出厂设置？全部通道参数将被重置。',
    'mon.recDiscard': '已有记录尚未导出，开始新记录会丢弃这些数据。是否继续？',
    'diag.read': '读取诊断', 'diag.readAll': '读取全部通道', 'diag.service': '服务信息',
    'diag.metrics': '通信统计', 'diag.timeoutMs': '单事务超时（毫秒，留空为自动）',
    'diag.timeoutSet': '设置超时', 'log.clear': '清空',
    'status.noBridge': '未连接到宿主程序', 'status.pending': '等待应答…',
    'status.ready': '就绪'
  };

  window.LANSARIA = { i18n: { EN: EN, ZH: ZH } };

  var VIEWS = ['monitor', 'parameters', 'calibration', 'communication', 'maintenance', 'diagnostics', 'logs'];
  var ACTIONS = [1, 2, 3, 4, 5, 6, 8];
  var CHANNELS = 8;
  // Parameter fields as ChannelParameters names them (camelCase); kind: n = number, b = on/off.
  var PARAMS = [
    ['unit', [['0', 'kg'], ['1', 'g'], ['2', 't']]], ['decimals', 'n'], ['division', 'n'],
    ['ratedLoad', 'n'], ['referenceWeight', 'n'], ['sensitivity', 'n'], ['average', 'n'],
    ['secondOrderTauMs', 'n'], ['stableRange', 'n'], ['stableTime', 'n'], ['trackingEnabled', 'b'],
    ['trackingRange', 'n'], ['creepTracking', 'b'], ['creepRange', 'n'], ['creepCount', 'n'],
    ['enabled', 'b'], ['presetTare', 'n'], ['correctionCoefficient', 'n'],
    ['channelRate', [['0', 'opt.follow'], ['1', '10 Hz'], ['2', '20 Hz'], ['3', '320 Hz'], ['4', '640 Hz']]]
  ];

  var lang = 'zh', theme = 'dark', page = 'monitor';
  var nextId = 1, pending = {};
  var bridge = window.chrome && window.chrome.webview;

  function $(id) { return document.getElementById(id); }
  function t(key) { var table = lang === 'en' ? EN : ZH; return key in table ? table[key] : (EN[key] || key); }
  function el(tag, text, cls) {
    var e = document.createElement(tag);
    if (text !== undefined) e.textContent = text;
    if (cls) e.className = cls;
    return e;
  }
  function keyed(tag, key, suffix) {
    var e = el(tag);
    e.setAttribute('data-i18n-key', key);
    if (suffix !== undefined) e.setAttribute('data-suffix', suffix);
    return e;
  }
  function numOrText(s) {
    s = String(s).trim();
    if (s === '') return undefined;
    var n = Number(s);
    return isFinite(n) ? n : s;
  }
  function channelOf(id) { return Number($(id).value); }

  // ---- payload builders, one per request type that reads fields ----
  var builders = {
    'device.connect': function () {
      return { port: $('portName').value.trim() || $('portSelect').value, baudRate: Number($('baudRate').value),
        format: Number($('format').value), station: numOrText($('station').value) };
    },
    'params.read': function () { return { channel: channelOf('paramChannel') }; },
    'params.write': function () {
      var p = { channel: channelOf('paramChannel') };
      PARAMS.forEach(function (d) {
        var v = $('p-' + d[0]).value;
        if (v === '') return;
        p[d[0]] = d[1] === 'b' ? v === '1' : numOrText(v);
      });
      return p;
    },
    'params.sanity': function () {
      var p = { channel: channelOf('paramChannel') }, v = numOrText($('peakToPeak').value);
      if (v !== undefined) p.peakToPeak = v;
      return p;
    },
    'calibration.precheck': function () { return { channel: channelOf('calChannel') }; },
    'calibration.live': function () { return { channel: channelOf('calChannel') }; },
    'save.retryAuto': function () { return { channel: channelOf('calChannel') }; },
    'action.runBatch': function () {
      return { actions: Array.prototype.map.call(document.querySelectorAll('#batchGrid select'), function (s) { return Number(s.value); }) };
    },
    'comm.apply': function () {
      return { station: numOrText($('commStation').value), baudCode: Number($('commBaud').value), formatCode: Number($('commFormat').value) };
    },
    'sampling.write': function () { return { code: Number($('samplingCode').value) }; },
    'diagnostics.read': function () { return { channel: channelOf('diagChannel') }; },
    'service.read': function () { return { channel: channelOf('diagChannel') }; },
    'bus.timeoutOverride': function () {
      var v = numOrText($('timeoutMs').value);
      return v === undefined ? {} : { timeoutMs: v };
    }
  };

  // ---- bridge ----
  function request(type, payload, outId, done) {
    if (!bridge) { setStatus(type, 'NO_BRIDGE', t('status.noBridge'), false); return; }
    var id = nextId++;
    pending[id] = { type: type, outId: outId, done: done };
    setStatus(type, '…', t('status.pending'), null);
    bridge.postMessage({ id: id, type: type, payload: payload || {} });
  }

  function onMessage(e) {
    var m = typeof e.data === 'string' ? JSON.parse(e.data) : e.data;
    if (!m) return;
    if (m.kind === 'reply') {
      var p = pending[m.id];
      if (!p) return;
      delete pending[m.id];
      handleReply(p, m.payload || {});
      if (p.done) p.done(m.payload || {});
    } else if (m.kind === 'event') {
      if (m.event === 'state') showState(m.payload);
      else if (m.event === 'log') appendLog(m.payload || {});
      else if (m.event === 'realtime') renderRealtime(m.payload);
    }
  }

  function handleReply(p, payload) {
    var ok = payload.code === 'OK';
    setStatus(p.type, payload.code, payload.messageZh, ok);
    var data = payload.data;
    if (data === undefined) {
      data = {};
      Object.keys(payload).forEach(function (k) { if (k !== 'code' && k !== 'messageZh') data[k] = payload[k]; });
    }
    if (p.outId) {
      var out = $(p.outId);
      out.textContent = '';
      out.appendChild(el('div', p.type + ' · ' + payload.code + ' · ' + (payload.messageZh || ''), ok ? 'ok' : 'err'));
      if (Object.keys(data || {}).length) out.appendChild(view(data));
    }
    if (!ok) return;
    var after = afterReply[p.type];
    if (after) after(data || {});
  }

  var afterReply = {
    'ports.list': fillPorts,
    'device.state': showState, 'device.connect': showState, 'device.disconnect': showState,
    'page.changed': showState,
    'realtime.readOnce': renderRealtime,
    'params.read': fillParams, 'params.write': fillParams,
    'comm.read': function (d) { fillComm(d.current || d.staged); }
  };

  function setStatus(type, code, message, ok) {
    var s = $('status');
    s.textContent = [type, code, message].filter(Boolean).join(' · ');
    s.className = ok === null ? 'muted' : ok ? 'ok' : 'err';
  }

  // ---- generic rendering of reply data ----
  function fmt(v) {
    if (v === null || v === undefined) return '—';
    if (typeof v === 'boolean') return v ? t('common.yes') : t('common.no');
    return String(v);
  }
  function isRecord(v) { return v !== null && typeof v === 'object' && !Array.isArray(v); }
  function view(v) {
    if (Array.isArray(v)) {
      if (v.length && v.every(isRecord)) return table(v);
      return el('span', v.map(function (x) { return isRecord(x) || Array.isArray(x) ? JSON.stringify(x) : fmt(x); }).join(', '));
    }
    if (isRecord(v)) {
      var tb = el('table', undefined, 'kv');
      Object.keys(v).forEach(function (k) {
        var tr = el('tr');
        tr.appendChild(el('th', k));
        var td = el('td');
        td.appendChild(view(v[k]));
        tr.appendChild(td);
        tb.appendChild(tr);
      });
      return tb;
    }
    return el('span', fmt(v));
  }
  function table(rows) {
    var cols = [];
    rows.forEach(function (r) { Object.keys(r).forEach(function (k) { if (cols.indexOf(k) < 0) cols.push(k); }); });
    var tb = el('table'), head = el('tr');
    cols.forEach(function (c) { head.appendChild(el('th', c)); });
    tb.appendChild(head);
    rows.forEach(function (r) {
      var tr = el('tr');
      cols.forEach(function (c) { var td = el('td'); td.appendChild(view(r[c])); tr.appendChild(td); });
      tb.appendChild(tr);
    });
    return tb;
  }

  // ---- state, realtime, logs ----
  var lastState = null;
  function showState(state) {
    if (!isRecord(state)) return;
    lastState = state;
    var parts = [];
    Object.keys(state).forEach(function (k) { if (!isRecord(state[k]) && !Array.isArray(state[k])) parts.push(k + '=' + fmt(state[k])); });
    $('stateLine').textContent = parts.join('  ');
    var details = $('stateOut');
    details.textContent = '';
    details.appendChild(view(state));
  }

  function renderRealtime(data) {
    if (!isRecord(data)) return;
    var meta = {}, box = $('rtTable');
    Object.keys(data).forEach(function (k) { if (k !== 'channels') meta[k] = data[k]; });
    $('rtMeta').textContent = '';
    if (Object.keys(meta).length) $('rtMeta').appendChild(view(meta));
    box.textContent = '';
    if (Array.isArray(data.channels)) box.appendChild(table(data.channels.filter(isRecord).map(shownWeights)));
  }

  // net/gross/tare show the host's text in the channel's decimals and unit when it sends one.
  function shownWeights(c) {
    var r = Object.assign({}, c);
    ['net', 'gross', 'tare'].forEach(function (k) {
      if (!((k + 'Display') in r)) return;
      r[k] = r[k + 'Display'];
      delete r[k + 'Display'];
    });
    return r;
  }

  function appendLog(entry) {
    var list = $('logList'), panel = list.parentNode;
    var atEnd = panel.scrollHeight - panel.scrollTop - panel.clientHeight < 40;
    var time = String(entry.time || '');
    var line = el('div', (time.length > 19 ? time.slice(11, 23) : time) + ' ' + (entry.message || ''), entry.kind || '');
    list.appendChild(line);
    while (list.childNodes.length > 2000) list.removeChild(list.firstChild);
    if (atEnd) panel.scrollTop = panel.scrollHeight;
  }

  // ---- filling controls from replies ----
  function fillPorts(data) {
    var sel = $('portSelect'), keep = sel.value;
    sel.textContent = '';
    (data.ports || []).forEach(function (name) { sel.appendChild(el('option', name)); });
    if ((data.ports || []).indexOf(keep) >= 0) sel.value = keep;
    if (!$('portName').value && sel.value) $('portName').value = sel.value;
  }

  function fillParams(data) {
    var src = isRecord(data.parameters) ? data.parameters : isRecord(data.channelParameters) ? data.channelParameters : data;
    PARAMS.forEach(function (d) {
      var v = src[d[0]];
      if (v === undefined || v === null) return;
      $('p-' + d[0]).value = typeof v === 'boolean' ? (v ? '1' : '0') : String(v);
    });
  }

  function fillComm(c) {
    if (!isRecord(c)) return;
    if (c.station !== undefined) $('commStation').value = c.station;
    if (c.baudCode !== undefined) $('commBaud').value = String(c.baudCode);
    if (c.formatCode !== undefined) $('commFormat').value = String(c.formatCode);
  }

  // ---- building the dynamic parts of the page ----
  function option(value, key, text) {
    var o = key ? keyed('option', key) : el('option', text);
    o.value = value;
    return o;
  }

  function build() {
    VIEWS.forEach(function (name) {
      var b = keyed('button', 'view.' + name);
      b.setAttribute('data-page', name);
      b.addEventListener('click', function () { showView(name); });
      $('tabs').insertBefore(b, document.querySelector('#tabs .spacer'));
    });
    Array.prototype.forEach.call(document.querySelectorAll('select.ch'), function (s) {
      for (var c = 0; c < CHANNELS; c++) s.appendChild(option(String(c), null, String(c)));
    });
    PARAMS.forEach(function (d) {
      var label = el('label'), input;
      label.appendChild(keyed('span', 'p.' + d[0]));
      if (d[1] === 'n') {
        input = el('input');
        input.type = 'number';
      } else {
        input = el('select');
        input.appendChild(option('', null, '—'));
        var opts = d[1] === 'b' ? [['1', 'opt.on'], ['0', 'opt.off']] : d[1];
        opts.forEach(function (o) { input.appendChild(o[1].indexOf('opt.') === 0 ? option(o[0], o[1]) : option(o[0], null, o[1])); });
      }
      input.id = 'p-' + d[0];
      label.appendChild(input);
      $('paramFields').appendChild(label);
    });
    ACTIONS.forEach(function (code) {
      var b = keyed('button', 'act.' + code);
      b.addEventListener('click', function () {
        request('action.run', { channel: channelOf('calChannel'), action: code }, 'calOut');
      });
      $('actionButtons').appendChild(b);
    });
    for (var c = 0; c < CHANNELS; c++) {
      var label = el('label'), s = el('select');
      label.appendChild(keyed('span', 'common.channel', ' ' + c));
      [0].concat(ACTIONS).forEach(function (code) { s.appendChild(option(String(code), 'act.' + code)); });
      label.appendChild(s);
      $('batchGrid').appendChild(label);
    }
    var details = el('details'), summary = keyed('summary', 'conn.details'), out = el('div', undefined, 'out');
    out.id = 'stateOut';
    details.appendChild(summary);
    details.appendChild(out);
    document.querySelector('.bar.state').appendChild(details);
  }

  function wire() {
    var recorder = null; // the recorder as the last recording reply left it
    Array.prototype.forEach.call(document.querySelectorAll('[data-req]'), function (b) {
      b.addEventListener('click', function () {
        var type = b.getAttribute('data-req');
        if (type === 'factory.reset' && !window.confirm(t('mnt.confirm'))) return;
        // Starting again discards the rows held, as the native window warns.
        if (type === 'recording.start' && recorder && (recorder.recording || recorder.unexported) && !window.confirm(t('mon.recDiscard'))) return;
        request(type, builders[type] ? builders[type]() : {}, b.getAttribute('data-out'), type.indexOf('recording.') === 0 ? function (p) {
          recorder = (p.data && p.data.recording) || p.recording || recorder;
        } : null);
      });
    });
    $('portSelect').addEventListener('change', function () { $('portName').value = $('portSelect').value; });
    $('paramChannel').addEventListener('change', function () { request('params.read', builders['params.read'](), 'paramsOut'); });
    $('langToggle').addEventListener('click', function () { applyUi(page, theme, lang === 'en' ? 'zh' : 'en'); });
    $('themeToggle').addEventListener('click', function () { applyUi(page, theme === 'dark' ? 'light' : 'dark', lang); });
    $('about').addEventListener('click', function () {
      $('aboutDialog').showModal();
      request('app.info', {}, 'aboutOut');
    });
    $('aboutClose').addEventListener('click', function () { $('aboutDialog').close(); });
    $('presetTareOpen').addEventListener('click', function () {
      $('tareChannel').value = $('calChannel').value;
      $('tareOut').textContent = '';
      $('tareDialog').showModal();
    });
    $('tareSend').addEventListener('click', function () {
      request('tare.preset', { channel: channelOf('tareChannel'), raw: numOrText($('tareRaw').value) }, 'tareOut');
    });
    $('tareClose').addEventListener('click', function () { $('tareDialog').close(); });
    $('logClear').addEventListener('click', function () { $('logList').textContent = ''; });
  }

  // ---- views, language, theme ----
  function showView(name, quiet) {
    if (VIEWS.indexOf(name) < 0) return;
    var changed = name !== page;
    page = name;
    Array.prototype.forEach.call(document.querySelectorAll('.view'), function (v) {
      v.classList.toggle('active', v.getAttribute('data-view-panel') === name);
    });
    Array.prototype.forEach.call(document.querySelectorAll('#tabs [data-page]'), function (b) {
      b.classList.toggle('active', b.getAttribute('data-page') === name);
    });
    if (changed || !quiet) request('page.changed', { page: name });
  }

  function applyUi(newPage, newTheme, newLang) {
    theme = newTheme === 'light' ? 'light' : 'dark';
    lang = newLang === 'en' ? 'en' : 'zh';
    var root = document.documentElement;
    root.setAttribute('data-theme', theme);
    root.lang = lang === 'en' ? 'en' : 'zh-CN';
    document.title = t('app.title');
    Array.prototype.forEach.call(document.querySelectorAll('[data-i18n-key]'), function (e) {
      e.textContent = t(e.getAttribute('data-i18n-key')) + (e.getAttribute('data-suffix') || '');
    });
    if (lastState) showState(lastState);
    try { localStorage.setItem('lansaria.ui', JSON.stringify({ theme: theme, lang: lang })); } catch (err) { /* storage off */ }
    showView(newPage, true);
  }

  window.__lansariaForceUi = function (newPage, newTheme, newLang) { applyUi(newPage, newTheme, newLang); };

  // Device check (host side: ConnectForDeviceCheckAsync): connect as the Connect button does,
  // then connectResult() gives the reply as JSON, null while it is pending.
  var checkConnectResult = null;
  window.__lansariaDeviceCheck = {
    connect: function (o) {
      checkConnectResult = null;
      request('device.connect', { port: o.port, baudRate: o.baudRate, format: o.formatCode, station: o.station }, null,
        function (reply) { checkConnectResult = JSON.stringify(reply); });
    },
    connectResult: function () { return checkConnectResult; }
  };

  function init() {
    build();
    wire();
    var saved = {};
    try { saved = JSON.parse(localStorage.getItem('lansaria.ui') || '{}') || {}; } catch (err) { saved = {}; }
    applyUi('monitor', saved.theme, saved.lang);
    if (bridge) {
      bridge.addEventListener('message', onMessage);
      setStatus('', 'OK', t('status.ready'), true);
      request('device.state', {});
      request('ports.list', {});
    } else {
      setStatus('', 'NO_BRIDGE', t('status.noBridge'), false);
    }
  }

  if (document.readyState === 'loading') document.addEventListener('DOMContentLoaded', init);
  else init();
})();
