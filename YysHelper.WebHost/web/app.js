// 工作台：状态、日志、任务、流程、模板、设置、授权、更新与实例。每个请求都带页面的令牌。
const $ = id => document.getElementById(id);
const el = (tag, props = {}, ...children) => {
  const { dataset, ...rest } = props;
  const node = Object.assign(document.createElement(tag), rest);
  Object.assign(node.dataset, dataset || {});
  node.append(...children);
  return node;
};
const withToken = path => path + (path.includes('?') ? '&' : '?') + 't=' + encodeURIComponent(token);

async function api(method, path, body) {
  const res = await fetch(withToken(path), {
    method, headers: body === undefined ? {} : { 'Content-Type': 'application/json' },
    body: body === undefined ? undefined : JSON.stringify(body),
  });
  const text = await res.text();
  let data = null;
  try { data = text ? JSON.parse(text) : null; } catch (e) { data = null; }
  if (data && 'ok' in data && typeof data.message === 'string') show((data.ok ? '✔ ' : '✘ ') + data.message);
  else if (data && 'ok' in data) show(data.ok ? `✔ ${method} ${path} 完成` : `✘ ${method} ${path} 失败`);
  else if (!res.ok) show(`✘ ${method} ${path}：HTTP ${res.status}`);
  return data;
}
function show(text) { $('message').textContent = text; }
const post = (path, body) => api('POST', path, body);

// 状态与日志
function renderState(s) {
  $('version').textContent = s.version ? 'v' + s.version : '';
  $('state').textContent = s.hosted === false ? s.error :
    `状态：${s.state}${s.error ? '（' + s.error + '）' : ''} | 设备：${s.connected ? s.serial + ' ' + s.screen : '未连接'} | HALCON：${s.halconOk ? '正常' : '异常'}` +
    ` | 模板：${s.templateReady} | 当前任务：${s.currentTask || '-'} | 任务进度：${s.progressDone}/${s.progressTotal}` +
    ` | 轮数：${s.completedRuns}/${s.maxRuns}（失败 ${s.failedRuns}） | 用时：${Math.round(s.elapsedSeconds)} 秒，平均 ${s.averageRound}` +
    ` | 操作间隔：${s.delayText} | 轮询：${s.pollText}`;
  $('stages').replaceChildren(...(s.stageLabels || []).map((label, i) => el('li', { textContent: label, className: i === s.activeStep ? 'msg' : '' })));
  $('rounds').replaceChildren(...(s.recentRounds || []).map(text => el('li', { textContent: text })));
}
function addLog(log) {
  const box = $('logs');
  box.append(el('div', { textContent: `${log.time} [${log.level}] ${log.message}` }));
  while (box.childNodes.length > 500) box.firstChild.remove();
  box.scrollTop = box.scrollHeight;
}
function openSocket(path, onMessage) {
  const ws = new WebSocket(wsUrl(path));
  ws.onmessage = ev => onMessage(JSON.parse(ev.data));
  ws.onclose = () => setTimeout(() => openSocket(path, onMessage), 3000);
}

// 任务
async function loadTasks() {
  const tasks = await api('GET', '/api/tasks') || [];
  const ids = tasks.map(t => t.id);
  const move = (i, d) => { const order = [...ids]; [order[i], order[i + d]] = [order[i + d], order[i]]; return api('PUT', '/api/tasks/order', order).then(loadTasks); };
  const update = (id, change) => api('PUT', '/api/tasks/' + encodeURIComponent(id), change).then(loadTasks);
  $('tasks').replaceChildren(...tasks.map((t, i) => el('tr', {},
    el('td', { textContent: t.title }),
    el('td', {}, el('input', { type: 'checkbox', checked: t.enabled, onchange: e => update(t.id, { enabled: e.target.checked }) })),
    el('td', {}, el('input', { type: 'number', min: 1, value: t.maxRuns, onchange: e => update(t.id, { maxRuns: +e.target.value }) })),
    el('td', {}, el('input', { type: 'checkbox', checked: t.loop, onchange: e => update(t.id, { loop: e.target.checked }) })),
    el('td', {},
      el('button', { textContent: '↑', disabled: i === 0, onclick: () => move(i, -1) }),
      el('button', { textContent: '↓', disabled: i === tasks.length - 1, onclick: () => move(i, 1) }),
      el('button', { textContent: '移除', onclick: () => api('DELETE', '/api/tasks/' + encodeURIComponent(t.id)).then(loadAll) })))));
  const library = await api('GET', '/api/task-library') || [];
  $('library').replaceChildren(...library.map(t => el('li', {}, t.title + ' ',
    el('button', { textContent: t.added ? '已加入' : '加入', disabled: t.added, onclick: () => post('/api/tasks', { id: t.id }).then(loadAll) }))));
}

// 流程
const stepFields = ['type', 'label', 'template', 'clickTemplate', 'expectTemplate', 'timeoutMs', 'retries', 'optional', 'x1', 'y1', 'x2', 'y2', 'durationMs', 'delayMs'];
let stepTypes = [];
function stepRow(step = {}) {
  const cells = stepFields.map(field => {
    let input;
    if (field === 'type') {
      input = el('select', {}, ...stepTypes.map(t => el('option', { value: t.key, textContent: t.label })));
      input.value = step.type || 'wait';
    } else if (field === 'optional') input = el('input', { type: 'checkbox', checked: !!step.optional });
    else if (/template/i.test(field)) input = el('input', { value: step[field] || '', size: 12 });
    else if (field === 'label') input = el('input', { value: step.label || '', size: 10 });
    else input = el('input', { type: 'number', value: step[field] ?? { timeoutMs: 10000, retries: 2, durationMs: 300, delayMs: 800 }[field] ?? 0 });
    if (/template/i.test(field)) input.setAttribute('list', 'template-names');
    input.dataset.field = field;
    return el('td', {}, input);
  });
  const row = el('tr', {}, ...cells);
  row.append(el('td', {}, el('button', { textContent: '删除', onclick: () => row.remove() })));
  return row;
}
function readSteps() {
  return [...$('steps').children].map(row => Object.fromEntries([...row.querySelectorAll('[data-field]')].map(input =>
    [input.dataset.field, input.type === 'checkbox' ? input.checked : input.type === 'number' ? +input.value : input.value])));
}
async function editFlow(id) {
  const flow = id ? await api('GET', '/api/flows/' + encodeURIComponent(id)) : null;
  $('flow-id').value = flow ? flow.id : '';
  $('flow-name').value = flow ? flow.name : '';
  $('flow-desc').value = flow ? flow.description : '';
  $('steps').replaceChildren(...(flow ? flow.steps : []).map(stepRow));
}
async function loadFlows() {
  const meta = await api('GET', '/api/flow-meta');
  if (meta) {
    stepTypes = meta.stepTypes;
    $('template-names').replaceChildren(...meta.templates.map(name => el('option', { value: name })));
  }
  const flows = await api('GET', '/api/flows') || [];
  $('flows').replaceChildren(...flows.map(f => el('li', {},
    `${f.name}（${f.id}，${f.stepCount} 步${f.hasTask ? '，已加入任务' : ''}） `,
    el('button', { textContent: '编辑', onclick: () => editFlow(f.id) }))));
}

// 模板与截图框选
let frameToken = null, rect = null, dragStart = null, frameImage = null;
async function loadTemplates() {
  const templates = await api('GET', '/api/templates') || [];
  $('templates').replaceChildren(...templates.map(t => el('figure', {},
    t.exists ? el('img', { src: withToken('/api/templates/image?name=' + encodeURIComponent(t.name)) + '&v=' + Date.now(), style: 'max-height:60px' }) : '',
    el('figcaption', { textContent: `${t.name}${t.required ? '（必需）' : ''} ${t.existingVariantCount}/${t.variantCount} 阈值 ${t.threshold}` }),
    el('button', { textContent: '删除', onclick: () => post('/api/templates/delete', { name: t.name }).then(loadTemplates) }))));
}
function drawFrame() {
  const canvas = $('frame'), g = canvas.getContext('2d');
  if (frameImage) g.drawImage(frameImage, 0, 0);
  if (rect) { g.strokeStyle = '#f00'; g.lineWidth = 2; g.strokeRect(rect.x, rect.y, rect.w, rect.h); }
  $('tpl-rect').textContent = rect ? `区域 ${rect.x},${rect.y} ${rect.w}×${rect.h}` : '';
}
function framePos(ev) {
  const canvas = $('frame'), r = canvas.getBoundingClientRect();
  return { x: Math.round((ev.clientX - r.left) * canvas.width / r.width), y: Math.round((ev.clientY - r.top) * canvas.height / r.height) };
}
$('frame-capture').onclick = async () => {
  const frame = await api('POST', '/api/preview/frame');
  if (!frame || !frame.frameToken) return;
  frameToken = frame.frameToken; rect = null;
  const canvas = $('frame');
  canvas.width = frame.width; canvas.height = frame.height; canvas.hidden = false;
  frameImage = new Image();
  frameImage.onload = drawFrame;
  frameImage.src = 'data:image/png;base64,' + frame.pngBase64;
  show('已截取画面，请在图上拖出模板区域');
};
$('frame').addEventListener('mousedown', ev => { dragStart = framePos(ev); });
$('frame').addEventListener('mousemove', ev => {
  if (!dragStart) return;
  const p = framePos(ev);
  rect = { x: Math.min(p.x, dragStart.x), y: Math.min(p.y, dragStart.y), w: Math.abs(p.x - dragStart.x), h: Math.abs(p.y - dragStart.y) };
  drawFrame();
});
$('frame').addEventListener('mouseup', () => { dragStart = null; });
$('tpl-save').onclick = () => post('/api/templates/capture', {
  frameToken: frameToken || '', ...(rect || { x: 0, y: 0, w: 0, h: 0 }),
  name: $('tpl-name').value, variantName: $('tpl-variant').value, threshold: +$('tpl-threshold').value,
}).then(loadTemplates);

// 设置
let settings = null;
async function loadSettings() {
  settings = await api('GET', '/api/settings');
  if (!settings) return;
  $('settings').replaceChildren(...Object.entries(settings).filter(([key]) => key !== 'instances').map(([key, value]) => el('label', {},
    key + ' ', el('input', typeof value === 'boolean' ? { type: 'checkbox', checked: value, name: key }
      : { type: typeof value === 'number' ? 'number' : 'text', step: 'any', value, name: key, readOnly: key === 'bossKeyStatus' }), ' ')));
  $('settings-instances').replaceChildren(...settings.instances.map(i => el('tr', { dataset: { id: i.id } },
    el('td', { textContent: i.id }),
    el('td', {}, el('input', { type: 'number', value: i.adbPort, name: 'adbPort' })),
    el('td', {}, el('input', { value: i.displayName, name: 'displayName' })),
    el('td', {}, el('input', { type: 'checkbox', checked: i.enabled, name: 'enabled' })))));
}
$('settings-save').onclick = () => {
  const next = { ...settings };
  for (const input of $('settings').elements)
    next[input.name] = input.type === 'checkbox' ? input.checked : input.type === 'number' ? +input.value : input.value;
  next.instances = [...$('settings-instances').children].map(row => ({
    id: row.dataset.id, adbPort: +row.querySelector('[name=adbPort]').value,
    displayName: row.querySelector('[name=displayName]').value, enabled: row.querySelector('[name=enabled]').checked,
  }));
  return post('/api/settings', next).then(loadAll);
};

// 授权、更新、实例、OCR
async function loadStatus() {
  const l = await api('GET', '/api/license/status');
  if (l) $('license').textContent = `${l.stateText}（${l.state}） ${l.cardFace} ${l.remainingText} | 设备 ${l.deviceId} | 实例 ${l.instanceId} | ${l.message}`;
  const u = await api('GET', '/api/update/status');
  if (u) $('update').textContent = `当前 ${u.currentVersion} | 最新 ${u.remoteVersion || '-'} | ${u.state}：${u.message} | 进度 ${Math.round(u.progress * 100)}%${u.notes ? ' | ' + u.notes : ''}`;
  const o = await api('GET', '/api/ocr-collect/status');
  if (o) $('ocr').textContent = `${o.running ? '采集中' : '未运行'} ${o.lastSummary} ${o.lastFailures.join('；')}`;
}
async function loadUpdateConfig() {
  const c = await api('GET', '/api/update/config');
  if (!c) return;
  $('up-enabled').checked = c.enabled; $('up-auto').checked = c.autoCheckOnStartup;
  $('up-owner').value = c.gitHubOwner; $('up-repo').value = c.gitHubRepo;
  $('up-token').placeholder = c.hasToken ? '已设置（留空保持）' : '未设置';
  $('up-manifest').value = c.manifestAssetName; $('up-mirrors').value = c.mirrorPrefixes;
}
$('up-save').onclick = () => post('/api/update/config', {
  enabled: $('up-enabled').checked, autoCheckOnStartup: $('up-auto').checked, gitHubOwner: $('up-owner').value,
  gitHubRepo: $('up-repo').value, gitHubToken: $('up-token').value, manifestAssetName: $('up-manifest').value, mirrorPrefixes: $('up-mirrors').value,
}).then(() => { $('up-token').value = ''; return loadUpdateConfig(); });
async function loadInstances() {
  const running = await api('GET', '/api/instances') || [];
  const profiles = settings ? settings.instances : [];
  $('instances').replaceChildren(
    ...running.map(r => el('li', {}, el('a', { href: `${location.protocol}//${location.hostname}:${r.port}/?t=${r.token}`, textContent: `${r.profileId}（端口 ${r.port}，${r.state}）` }))),
    ...profiles.filter(p => !running.some(r => r.profileId === p.id)).map(p => el('li', {}, `${p.displayName}（${p.id}，未运行） `,
      el('button', { textContent: '启动', onclick: () => post('/api/instances/start', { id: p.id }).then(() => setTimeout(loadInstances, 3000)) }))));
}

$('step-add').onclick = () => $('steps').append(stepRow());
$('flow-new').onclick = () => editFlow(null);
$('flow-save').onclick = () => api('PUT', '/api/flows/' + encodeURIComponent($('flow-id').value),
  { name: $('flow-name').value, description: $('flow-desc').value, steps: readSteps() }).then(loadFlows);
$('flow-delete').onclick = () => api('DELETE', '/api/flows/' + encodeURIComponent($('flow-id').value)).then(loadAll);
$('flow-task').onclick = () => post('/api/flows/' + encodeURIComponent($('flow-id').value) + '/task').then(loadAll);
document.querySelectorAll('[data-post]').forEach(button => button.addEventListener('click', () => post(button.dataset.post).then(loadStatus)));

async function loadAll() {
  await loadSettings();
  await Promise.all([loadTasks(), loadFlows(), loadTemplates(), loadStatus(), loadUpdateConfig(), loadInstances()]);
}
openSocket('/state', renderState);
openSocket('/logs', data => (Array.isArray(data) ? data : [data]).forEach(addLog));
loadAll();
setInterval(() => { loadStatus(); loadInstances(); }, 5000);
