// Test-only stand-in for window.chrome.webview. Loaded before app.js by run.js (never shipped).
// Query: page, theme, lang -> force the UI; events=1 -> push state/log/realtime events;
// fill=1 -> click every request button of the shown view; run=1 -> click every control and
// write a JSON summary into <pre id="mockResult">.
(function () {
  'use strict';
  var listeners = [], sent = [];
  var q = new URLSearchParams(location.search);
  var state = { connected: true, port: 'COM3', baudRate: 115200, format: 0, station: 1, channels: 8, polling: true };
  function realtime() {
    var channels = [];
    for (var c = 0; c < 8; c++) {
      channels.push({ channel: c, net: c * 125, gross: c * 125 + 50, tare: 50, netDisplay: (c * 1.25).toFixed(2) + ' kg',
        grossDisplay: (c * 1.25 + 0.5).toFixed(2) + ' kg', tareDisplay: '0.50 kg', status: c === 7 ? '未启用' : '稳定', ageMs: 12 + c });
    }
    return { channels: channels, totalStatus: 0, unsavedMask: 0, readAt: new Date().toISOString() };
  }
  var data = {
    'ports.list': function () { return { ports: ['COM1', 'COM3'], detected: 2, error: '' }; },
    'device.state': function () { return state; },
    'device.identity': function () { return { identity: { modelName: 'WM-8', channels: 8, firmware: '2.7' }, channelStatus: [0, 0, 0, 0, 0, 0, 0, 1] }; },
    'app.info': function () { return { version: '1.0.0', runtime: '.NET 8', webView2: '120.0' }; },
    'params.read': function (p) { return { channel: p.channel, unit: 1, decimals: 2, division: 10, ratedLoad: 100000, referenceWeight: 50000, average: 50, trackingEnabled: false, channelRate: 0 }; },
    'realtime.readOnce': realtime,
    'recording.stop': function () { return { recording: { recording: false, rows: 5, unexported: true } }; }
  };
  function dispatch(fn, msg) { listeners.forEach(function (l) { l({ data: msg }); }); }
  function push(event, payload) { dispatch(null, { kind: 'event', event: event, payload: payload }); }
  window.chrome = window.chrome || {};
  window.chrome.webview = {
    addEventListener: function (name, fn) { if (name === 'message') listeners.push(fn); },
    postMessage: function (msg) {
      sent.push(msg);
      setTimeout(function () {
        var reply;
        if (msg.type === 'recording.export') reply = { code: 'REJECTED', messageZh: '用户取消导出', recording: { active: false, rows: 0 } };
        else if (msg.type === 'diagnostics.read' && msg.payload.channel === 7) reply = { code: 'NO_DEVICE', messageZh: '设备无应答' };
        else {
          var make = data[msg.type];
          var d = make ? make(msg.payload) : Object.assign({ request: msg.type }, msg.payload);
          if (/^device\.(connect|disconnect)$|^page\.changed$/.test(msg.type)) d = state;
          reply = { code: 'OK', messageZh: '完成：' + msg.type, data: d };
        }
        dispatch(null, { kind: 'reply', id: msg.id, payload: reply });
      }, 5);
    }
  };
  window.confirm = function () { return true; };

  function clickAll(root) {
    Array.prototype.forEach.call(root.querySelectorAll('[data-req], #actionButtons button'), function (b) { b.click(); });
  }
  window.addEventListener('load', function () {
    if (q.get('events')) {
      push('state', state);
      push('realtime', realtime());
      for (var i = 0; i < 6; i++) push('log', { time: new Date().toISOString(), message: (i % 2 ? '事务[' + i + '] 读 H0019 ok' : 'poll ok ' + i), kind: i % 2 ? 'raw' : 'info' });
    }
    if (q.get('page')) window.__lansariaForceUi(q.get('page'), q.get('theme') || 'dark', q.get('lang') || 'zh');
    if (q.get('fill')) setTimeout(function () { clickAll(document.querySelector('.view.active')); }, 50);
    if (q.get('dialog')) setTimeout(function () { document.getElementById(q.get('dialog')).click(); }, 100);
    if (!q.get('run')) return;
    document.getElementById('peakToPeak').value = '12';
    document.getElementById('timeoutMs').value = '250';
    document.getElementById('p-ratedLoad').value = '200000';
    document.getElementById('p-enabled').value = '1';
    document.querySelectorAll('#batchGrid select')[1].value = '3';
    Array.prototype.forEach.call(document.querySelectorAll('#tabs [data-page]'), function (b) { b.click(); });
    clickAll(document);
    document.getElementById('presetTareOpen').click();
    document.getElementById('tareSend').click();
    document.getElementById('about').click();
    var paramChannel = document.getElementById('paramChannel');
    paramChannel.value = '2';
    paramChannel.dispatchEvent(new Event('change'));
    var hook = window.__lansariaDeviceCheck, check = {};
    hook.connect({ port: 'COM9', baudRate: 9600, formatCode: 2, station: 3 });
    check.pending = hook.connectResult();
    setTimeout(function () {
      check.reply = hook.connectResult();
      // Rows left unexported: a new recording asks first, and "no" sends nothing.
      document.querySelector('[data-req="recording.stop"]').click();
    }, 500);
    setTimeout(function () {
      var starts = sent.filter(function (s) { return s.type === 'recording.start'; }).length;
      window.confirm = function () { return false; };
      document.querySelector('[data-req="recording.start"]').click();
      check.discardRefused = sent.filter(function (s) { return s.type === 'recording.start'; }).length === starts;
      var outs = {};
      Array.prototype.forEach.call(document.querySelectorAll('.out, #rtTable'), function (o) { outs[o.id] = o.textContent.length; });
      var keys = [];
      Array.prototype.forEach.call(document.querySelectorAll('[data-i18n-key]'), function (e) { keys.push(e.getAttribute('data-i18n-key')); });
      var pre = document.createElement('pre');
      pre.id = 'mockResult';
      pre.textContent = JSON.stringify({
        sent: sent, outs: outs, check: check, realtime: document.getElementById('rtTable').textContent, usedKeys: keys, en: Object.keys(window.LANSARIA.i18n.EN), zh: Object.keys(window.LANSARIA.i18n.ZH),
        lang: document.documentElement.lang, status: document.getElementById('status').textContent,
        active: document.querySelector('.view.active').getAttribute('data-view-panel')
      });
      document.body.appendChild(pre);
    }, 600);
  });
})();
