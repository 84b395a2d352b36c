// The launcher's page. It talks to MainForm through chrome.webview: calls go as {id, method, args} and come back
// as {id, ok, result} or {id, ok:false, error}; the Updater's reports arrive as {event:"update", data}.
const $ = id => document.getElementById(id);
const demo = /[?&]demo=1/.test(location.search);
const waiting = {};
let seq = 0;

function call(method, args) {
  return new Promise((ok, fail) => {
    const id = ++seq;
    waiting[id] = m => m.ok ? ok(m.result) : fail(new Error(m.error));
    chrome.webview.postMessage({ id, method, args: args || {} });
  });
}

chrome.webview.addEventListener('message', e => {
  const m = e.data;
  if (m.event === 'update') return show(m.data);
  const w = waiting[m.id];
  delete waiting[m.id];
  if (w) w(m);
});

function show(d) {
  const pct = Math.round((d.pct || 0) * 100), end = d.phase === 'done' || d.phase === 'error';
  $('progress').value = d.phase === 'done' ? 1 : d.pct || 0;
  $('pause').hidden = d.phase !== 'download';
  $('repair').hidden = !end;
  $('status').textContent = {
    connect: 'Connecting...',
    self: 'Updating the launcher... ' + pct + '%',
    check: 'Checking files... ' + pct + '%',
    download: 'Downloading ' + d.n + ' of ' + d.of + '  (' + pct + '%)',
    done: 'The game is up to date.',
    error: 'Update failed: ' + d.message,
  }[d.phase];
  if (!end) return;
  $('play').disabled = !d.canPlay;
  if (document.hidden) call('notify', { title: 'FentaVex', body: $('status').textContent });
}

// Simulate mode plays a made-up run and leaves the game folder alone.
function update(repair) {
  if (!demo) return call('update.start', { repair });
  let p = 0;
  const t = setInterval(() => {
    p += 0.1;
    show(p < 1 ? { phase: 'download', n: 1, of: 1, pct: p } : { phase: 'done', canPlay: true });
    if (p >= 1) clearInterval(t);
  }, 300);
}

$('bar').onmousedown = e => { if (e.target.tagName !== 'BUTTON') call('win.drag'); };
$('min').onclick = () => call('win.minimize');
$('close').onclick = () => call('win.close');
$('pause').onclick = () => {
  const p = $('pause').textContent === 'Pause';
  call(p ? 'update.pause' : 'update.resume');
  $('pause').textContent = p ? 'Resume' : 'Pause';
};
$('repair').onclick = () => { $('repair').hidden = true; update(true); };
$('play').onclick = () => {
  if (demo) return;
  call('game.start').then(r => {
    if (!r.ok) $('status').textContent = r.error === 'missing' ? 'Main.exe is missing: press Repair.' : r.error;
  });
};
document.querySelectorAll('[data-link]').forEach(b => { b.onclick = () => call('open', { id: b.dataset.link }); });

// Portal data, each shown as a short list.
function panel(path) {
  const box = document.createElement('div');
  box.innerHTML = '<h3></h3><ul></ul>';
  box.firstChild.textContent = path;
  $('portal').appendChild(box);
  return call('api', { path }).then(o => {
    const list = Object.values(o).find(Array.isArray) || Object.keys(o).map(k => k + ': ' + o[k]);
    list.slice(0, 5).forEach(x => {
      box.lastChild.appendChild(document.createElement('li')).textContent = typeof x === 'object' ? Object.values(x).join(' · ') : x;
    });
    return o;
  }, () => { box.lastChild.textContent = 'unavailable'; });
}
['api/status', 'api/events', 'api/guilds', 'api/castle', 'data/news.json', 'data/changelog.json'].forEach(panel);
panel('api/boards').then(o => { if (o && o.boards && o.boards[0]) panel('api/board/' + o.boards[0].id); });

// The game's settings, as MainForm's SettingKeys.
const keys = ['Resolution', 'MaxFPS', 'ViewRange', 'AntiAliasing', 'VolumeLevel', 'MusicVolume', 'WindowMode', 'VSync',
  'Bloom', 'Fog', 'Shadows', 'UiUpscale', 'CpuOptimize', 'DisplayMode', 'SafeRender', 'RenderAllEffects', 'RenderTransparent',
  'RenderWings', 'RenderRecovery', 'OptimizeSkills', 'MonsterHP', 'ShowNicknames', 'BuffIconView', 'ChatSysLog', 'MusicOnOff'];
const form = $('settings');
form.innerHTML = keys.map(k => '<label>' + k + '<input type="number" name="' + k + '"></label>').join('');
$('save').onclick = () => {
  const values = {};
  keys.forEach(k => { if (form[k].value !== '') values[k] = +form[k].value; });
  call('settings.save', { values }).then(() => { $('saved').textContent = 'Saved.'; }, e => { $('saved').textContent = e.message; });
};
$('tray').onchange = () => call('prefs.save', { values: { tray: $('tray').checked } });

$('dismiss').onclick = () => call('crash.dismiss').then(() => { $('crash').hidden = true; });
$('send').onclick = () => call('crash.send').then(r => { $('crashMsg').textContent = r.ok ? 'Sent.' : r.error; });

call('app.info').then(i => { $('info').textContent = 'v' + i.version + ' · game ' + (i.gameVersion || '-') + ' · ' + i.mode; });
call('prefs.load').then(p => { $('tray').checked = p.tray !== false; });
call('settings.load').then(v => keys.forEach(k => { if (k in v) form[k].value = v[k]; }));
call('crash.check').then(c => { $('crash').hidden = !c.crashed; });
update(false);
