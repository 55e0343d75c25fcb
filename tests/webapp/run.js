// Loads the web page with mock.js in headless Chromium and checks that every request type is
// posted with its payload fields, that replies are rendered and that the i18n tables agree.
// Usage: node tests/webapp/run.js [--shots DIR]   (needs Debian chromium)
'use strict';
const fs = require('fs'), os = require('os'), path = require('path'), cp = require('child_process');

const webApp = path.join(__dirname, '../../src/Configurator/WebApp');
const expected = {
  'ports.list': [], 'device.state': [], 'device.identity': [], 'app.info': [],
  'device.connect': ['port', 'baudRate', 'format', 'station'], 'device.disconnect': [],
  'params.read': ['channel'], 'params.write': ['channel', 'ratedLoad', 'enabled'],
  'tare.preset': ['channel', 'raw'], 'action.run': ['channel', 'action'],
  'save.all': [], 'save.retryAuto': ['channel'], 'save.start': [], 'save.status': [],
  'action.runBatch': ['actions'], 'comm.read': [], 'comm.apply': ['station', 'baudCode', 'formatCode'],
  'factory.reset': [], 'diagnostics.read': ['channel'], 'sampling.read': [], 'sampling.write': ['code'],
  'realtime.readOnce': [], 'calibration.precheck': ['channel'], 'params.sanity': ['channel', 'peakToPeak'],
  'calibration.live': ['channel'], 'service.read': ['channel'], 'bus.metrics': [], 'page.changed': ['page'],
  'bus.timeoutOverride': ['timeoutMs'], 'diagnostics.readAll': [], 'recording.start': [],
  'recording.stop': [], 'recording.status': [], 'recording.export': []
};

const dir = fs.mkdtempSync(path.join(os.tmpdir(), 'webapp-'));
for (const f of fs.readdirSync(webApp)) fs.copyFileSync(path.join(webApp, f), path.join(dir, f));
fs.copyFileSync(path.join(__dirname, 'mock.js'), path.join(dir, 'mock.js'));
const html = fs.readFileSync(path.join(dir, 'index.html'), 'utf8');
fs.writeFileSync(path.join(dir, 'index.html'), html.replace('<script src="app.js">', '<script src="mock.js"></script><script src="app.js">'));

function chromium(query, extra) {
  const profile = fs.mkdtempSync(path.join(os.tmpdir(), 'chromium-'));
  const args = ['--headless', '--no-sandbox', '--disable-gpu', '--disable-quic', '--no-first-run',
    '--disable-background-networking', '--disable-component-update', '--disable-sync',
    '--user-data-dir=' + profile, '--window-size=1280,800', '--virtual-time-budget=3000', ...extra,
    'file://' + path.join(dir, 'index.html') + '?' + query];
  try { return cp.execFileSync('chromium', args, { encoding: 'utf8', stdio: ['ignore', 'pipe', 'ignore'], timeout: 60000 }); }
  finally { fs.rmSync(profile, { recursive: true, force: true }); }
}

const failures = [];
const dom = chromium('run=1', ['--dump-dom']);
const m = /<pre id="mockResult">([\s\S]*?)<\/pre>/.exec(dom);
if (!m) throw new Error('no mockResult in dumped DOM');
const r = JSON.parse(m[1].replace(/&lt;/g, '<').replace(/&gt;/g, '>').replace(/&quot;/g, '"').replace(/&amp;/g, '&'));

let lastId = 0;
for (const msg of r.sent) {
  if (!(msg.id > lastId)) failures.push('id not increasing: ' + msg.id);
  lastId = msg.id;
  if (!(msg.type in expected)) failures.push('unexpected type ' + msg.type);
}
for (const [type, fields] of Object.entries(expected)) {
  const msg = r.sent.find(s => s.type === type);
  if (!msg) { failures.push('never sent: ' + type); continue; }
  for (const f of fields) if (!(f in msg.payload)) failures.push(type + ' lacks payload.' + f);
}
const batch = r.sent.find(s => s.type === 'action.runBatch');
if (batch && JSON.stringify(batch.payload.actions) !== '[0,3,0,0,0,0,0,0]') failures.push('batch actions ' + JSON.stringify(batch.payload.actions));
const actions = r.sent.filter(s => s.type === 'action.run').map(s => s.payload.action).join(',');
if (actions !== '1,2,3,4,5,6,8') failures.push('action codes ' + actions);
const pages = r.sent.filter(s => s.type === 'page.changed').map(s => s.payload.page).join(',');
if (pages !== 'monitor,parameters,calibration,communication,maintenance,diagnostics,logs') failures.push('pages ' + pages);
if (!r.realtime.includes('8.75 kg') || r.realtime.includes('Display')) failures.push('realtime weights ' + r.realtime.slice(0, 200));
const switched = r.sent.filter(s => s.type === 'params.read').pop();
if (!switched || switched.payload.channel !== 2) failures.push('channel switch read ' + JSON.stringify(switched));
const hookSent = r.sent.filter(s => s.type === 'device.connect').pop();
if (JSON.stringify(hookSent.payload) !== '{"port":"COM9","baudRate":9600,"format":2,"station":3}') failures.push('check connect ' + JSON.stringify(hookSent.payload));
if (r.check.pending !== null) failures.push('connectResult before the reply: ' + r.check.pending);
const hookReply = JSON.parse(r.check.reply || '{}');
if (hookReply.code !== 'OK' || !hookReply.data || hookReply.data.port !== 'COM3') failures.push('connectResult ' + r.check.reply);
if (!r.check.discardRefused) failures.push('recording.start sent over unexported rows without asking');
for (const [id, len] of Object.entries(r.outs)) if (!len) failures.push('nothing rendered in #' + id);

const en = new Set(r.en), zh = new Set(r.zh);
for (const k of r.en) if (!zh.has(k)) failures.push('ZH lacks ' + k);
for (const k of r.zh) if (!en.has(k)) failures.push('EN lacks ' + k);
const source = fs.readFileSync(path.join(webApp, 'app.js'), 'utf8');
const used = [...source.matchAll(/\b(?:t|tf|tr)\(\s*'((?:[^'\\]|\\.)+)'/g)].map(x => x[1]).concat(r.usedKeys);
for (const k of new Set(used)) if (!en.has(k)) failures.push('EN lacks used key ' + k);

console.log(`sent ${r.sent.length} requests of ${new Set(r.sent.map(s => s.type)).size} types; ` +
  `outputs ${Object.keys(r.outs).length}; keys ${r.en.length}; last status: ${r.status}`);

const shots = process.argv.indexOf('--shots');
if (shots > 0) {
  const out = path.resolve(process.argv[shots + 1] || 'webapp-shots');
  fs.mkdirSync(out, { recursive: true });
  for (const theme of ['dark', 'light']) for (const lang of ['zh', 'en']) {
    const views = ['monitor', 'parameters', 'calibration', 'communication', 'maintenance', 'diagnostics', 'logs'];
    for (const page of views) {
      chromium(`events=1&fill=1&page=${page}&theme=${theme}&lang=${lang}`, ['--screenshot=' + path.join(out, `${theme}-${lang}-${page}.png`)]);
    }
    for (const dialog of ['presetTareOpen', 'about']) {
      chromium(`events=1&page=calibration&theme=${theme}&lang=${lang}&dialog=${dialog}`, ['--screenshot=' + path.join(out, `${theme}-${lang}-${dialog}.png`)]);
    }
  }
  console.log('screenshots in ' + out);
}
fs.rmSync(dir, { recursive: true, force: true });
if (failures.length) { console.error('FAIL\n' + failures.join('\n')); process.exit(1); }
console.log('PASS');
