// 实时预览（/stream：WebCodecs 解码 Annex-B H.264）与远程控制（/control）。
const token = new URLSearchParams(location.search).get('t') || '';
const wsUrl = path => `${location.protocol === 'https:' ? 'wss' : 'ws'}://${location.host}${path}?t=${encodeURIComponent(token)}`;
const canvas = document.getElementById('screen');
const ctx2d = canvas.getContext('2d');
const streamStatus = document.getElementById('stream-status');
let control = null;

function openControl() {
  control = new WebSocket(wsUrl('/control'));
  control.onclose = () => setTimeout(openControl, 2000);
}
function send(message) {
  if (control && control.readyState === WebSocket.OPEN) control.send(JSON.stringify(message));
}

function avcCodec(sps) { // avc1.PPCCLL from the SPS NAL (after the start code)
  const hex = b => b.toString(16).padStart(2, '0');
  return 'avc1.' + hex(sps[1]) + hex(sps[2]) + hex(sps[3]);
}
function nalUnits(data) {
  const units = [];
  let start = -1;
  for (let i = 0; i + 3 < data.length; i++) {
    if (data[i] === 0 && data[i + 1] === 0 && (data[i + 2] === 1 || (data[i + 2] === 0 && data[i + 3] === 1))) {
      if (start >= 0) units.push(data.subarray(start, i));
      i += data[i + 2] === 1 ? 2 : 3;
      start = i + 1;
    }
  }
  if (start >= 0) units.push(data.subarray(start));
  return units;
}

function openStream() {
  const ws = new WebSocket(wsUrl('/stream'));
  ws.binaryType = 'arraybuffer';
  let decoder = null, config = null, configured = false;
  streamStatus.textContent = '连接中…';
  ws.onmessage = ev => {
    const data = new Uint8Array(ev.data);
    if (data.length === 4) { streamStatus.textContent = '编码 ' + new TextDecoder().decode(data); return; }
    if (data.length < 12) return;
    const view = new DataView(ev.data);
    const hi = view.getUint32(0);
    const payload = data.subarray(12);
    if (hi & 0x80000000) return; // 会话包
    if (hi & 0x40000000) { config = payload.slice(); configured = false; return; } // config 包：SPS/PPS
    if (!config || typeof VideoDecoder === 'undefined') { streamStatus.textContent = '浏览器不支持 WebCodecs'; return; }
    const key = (hi & 0x20000000) !== 0;
    if (!configured) {
      if (!key) return;
      const sps = nalUnits(config).find(n => (n[0] & 0x1f) === 7);
      if (!sps) return;
      decoder = new VideoDecoder({
        output: frame => {
          if (canvas.width !== frame.displayWidth) { canvas.width = frame.displayWidth; canvas.height = frame.displayHeight; }
          ctx2d.drawImage(frame, 0, 0); frame.close();
        },
        error: e => { streamStatus.textContent = '解码错误：' + e.message; configured = false; },
      });
      decoder.configure({ codec: avcCodec(sps), optimizeForLatency: true });
      configured = true;
      streamStatus.textContent = '播放中';
    }
    const chunk = new Uint8Array(config.length + payload.length);
    chunk.set(key ? config : new Uint8Array(0)); chunk.set(payload, key ? config.length : 0);
    decoder.decode(new EncodedVideoChunk({ type: key ? 'key' : 'delta', timestamp: performance.now() * 1000,
      data: key ? chunk : payload }));
  };
  ws.onclose = () => { streamStatus.textContent = '视频已断开，稍后重连'; if (decoder) try { decoder.close(); } catch (e) {} setTimeout(openStream, 3000); };
}

function framePoint(ev) {
  const r = canvas.getBoundingClientRect();
  return { x: Math.round((ev.clientX - r.left) * canvas.width / r.width), y: Math.round((ev.clientY - r.top) * canvas.height / r.height) };
}
let down = null;
canvas.addEventListener('mousedown', ev => { down = { ...framePoint(ev), t: performance.now() }; });
canvas.addEventListener('mouseup', ev => {
  if (!down) return;
  const up = framePoint(ev), w = canvas.width, h = canvas.height;
  if (Math.hypot(up.x - down.x, up.y - down.y) < 8) send({ type: 'tap', x: up.x, y: up.y, w, h });
  else send({ type: 'swipe', x1: down.x, y1: down.y, x2: up.x, y2: up.y, w, h, durationMs: Math.max(100, Math.round(performance.now() - down.t)) });
  down = null;
});
canvas.addEventListener('wheel', ev => {
  ev.preventDefault();
  const p = framePoint(ev);
  send({ type: 'scroll', x: p.x, y: p.y, w: canvas.width, h: canvas.height, hscroll: -Math.sign(ev.deltaX), vscroll: -Math.sign(ev.deltaY) });
}, { passive: false });
document.querySelectorAll('[data-key]').forEach(b => b.addEventListener('click', () => send({ type: 'key', key: b.dataset.key })));
document.getElementById('keyframe').addEventListener('click', () => send({ type: 'keyframe' }));
openControl();
openStream();
