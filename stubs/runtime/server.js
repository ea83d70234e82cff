/*
 * STAND-IN for the kitchen web runtime (the installed `runtime\server.js` that CyreMex starts as
 * `runtime-tools\node.exe runtime\server.js`). It is not the kitchen app: it is a small plain-Node
 * server with the few answers the Windows shell relies on, so the window can open here:
 *   GET  /api/app-version            {"buildId": <runtime/.next/BUILD_ID trimmed>}
 *   GET  /framework[/]?...           the launch page: a hydrated main.fr-page with Home, Pantry and
 *                                    Recipes screens; posts content-ready:<buildId> to the window,
 *                                    shows ?importRecipeId=<id> and handles the window's
 *                                    caldevo-recipe-saver-import message in place; through the
 *                                    window's CyreMexConnection and CyreMexUpdates it sends the
 *                                    phone descriptor, "Connect a phone", the household for a
 *                                    join, the update status request, "Check for updates" and
 *                                    "Install update", and shows the answers
 *   POST /api/import/recipe-source   same-origin only: stores a Recipe Saver capture as a draft and
 *                                    answers {"ok":true,"recipeId","frameworkEditUrl"}
 *   GET  /api/import/recipe-source?id=<id>   the stored draft, for the page's review
 *   GET  /api/ai-updates/manifest    the release published in CYREMEX_UPDATE_RELEASES_DIRECTORY,
 *                                    404 while it holds none; /api/ai-updates/download/<platform>
 *                                    streams that release's file
 *   POST /api/household-sync         the household join the LAN relay forwards, authorised by
 *                                    "Authorization: Bearer <CYREMEX_NATIVE_PAIR_BRIDGE_SECRET>";
 *                                    answers with the join's receipt
 * It listens on 127.0.0.1:$PORT (default 3093) only. Drafts go to
 * CALDEVO_IMPORT_DRAFT_STORAGE_DIRECTORY when set, otherwise they are kept in memory.
 */
'use strict';
const crypto = require('crypto');
const fs = require('fs');
const http = require('http');
const path = require('path');

const port = Number(process.env.PORT || 3093);
const origin = `http://127.0.0.1:${port}`;
const buildId = fs.readFileSync(path.join(__dirname, '.next', 'BUILD_ID'), 'utf8').trim();
const draftDirectory = process.env.CALDEVO_IMPORT_DRAFT_STORAGE_DIRECTORY || '';
const releaseDirectory = process.env.CYREMEX_UPDATE_RELEASES_DIRECTORY || '';
const bridgeSecret = process.env.CYREMEX_NATIVE_PAIR_BRIDGE_SECRET || '';
const drafts = new Map();
const recipeId = /^[A-Za-z0-9._:-]{1,200}$/;
const householdId = /^[A-Za-z0-9_-]{1,128}$/;

function send(response, status, body, type = 'application/json; charset=utf-8') {
  const data = Buffer.from(typeof body === 'string' ? body : JSON.stringify(body));
  response.writeHead(status, { 'Content-Type': type, 'Content-Length': data.length, 'Cache-Control': 'no-store', 'X-Content-Type-Options': 'nosniff' });
  response.end(data);
}

/** Reads a JSON object body of at most limit bytes; resolves null for anything else. */
function readObject(request, limit) {
  return new Promise((resolve) => {
    const chunks = [];
    let size = 0;
    request.on('data', (chunk) => {
      size += chunk.length;
      if (size <= limit) chunks.push(chunk);
    });
    request.on('end', () => {
      if (size > limit) return resolve(null);
      try {
        const value = JSON.parse(Buffer.concat(chunks).toString('utf8'));
        resolve(value && typeof value === 'object' && !Array.isArray(value) ? value : null);
      } catch { resolve(null); }
    });
    request.on('error', () => resolve(null));
  });
}

function draftFile(id) { return path.join(draftDirectory, `${id}.json`); }

function findDraft(id) {
  if (!recipeId.test(id || '')) return null;
  if (drafts.has(id)) return drafts.get(id);
  if (!draftDirectory || !fs.existsSync(draftFile(id))) return null;
  return JSON.parse(fs.readFileSync(draftFile(id), 'utf8'));
}

async function importRecipe(request, response) {
  // Only the app's own pages and the window itself (which sends this origin) may import.
  if (request.headers.origin !== origin) return send(response, 403, { ok: false, error: 'Cross-origin import refused.' });
  const payload = await readObject(request, 16 * 1024 * 1024);
  let source = null;
  try { source = payload && new URL(payload.sourceUrl); } catch { source = null; }
  if (!payload || !['website', 'youtube'].includes(payload.sourceType) || !source || !['http:', 'https:'].includes(source.protocol))
    return send(response, 400, { ok: false, error: 'The recipe capture is invalid.' });
  const id = `recipe.${crypto.randomUUID()}`;
  const draft = { id, sourceType: payload.sourceType, sourceUrl: source.href, title: typeof payload.title === 'string' && payload.title.trim() ? payload.title.trim().slice(0, 200) : source.hostname, createdAt: new Date().toISOString(), payload };
  if (draftDirectory) {
    fs.mkdirSync(draftDirectory, { recursive: true });
    fs.writeFileSync(draftFile(id), JSON.stringify(draft));
  } else drafts.set(id, draft);
  send(response, 200, { ok: true, recipeId: id, frameworkEditUrl: `/framework/?importRecipeId=${encodeURIComponent(id)}` });
}

function release() {
  const file = releaseDirectory && path.join(releaseDirectory, 'cyremex-update.json');
  return file && fs.existsSync(file) ? fs.readFileSync(file, 'utf8') : null;
}

function download(response, platform) {
  const manifest = release();
  const entry = manifest && JSON.parse(manifest).downloads?.[platform];
  const file = entry && typeof entry.fileName === 'string' && path.basename(entry.fileName) === entry.fileName ? path.join(releaseDirectory, entry.fileName) : null;
  if (!file || !fs.existsSync(file)) return send(response, 404, { ok: false, error: 'No release is available.' });
  response.writeHead(200, { 'Content-Type': 'application/octet-stream', 'Content-Length': fs.statSync(file).size, 'Cache-Control': 'no-store' });
  fs.createReadStream(file).pipe(response);
}

async function householdSync(request, response) {
  const given = Buffer.from(String(request.headers.authorization || ''));
  const expected = Buffer.from(`Bearer ${bridgeSecret}`);
  if (!bridgeSecret || given.length !== expected.length || !crypto.timingSafeEqual(given, expected))
    return send(response, 401, { ok: false, error: 'Not authorised.' });
  const join = await readObject(request, 64 * 1024);
  if (!join || join.type !== 'native-join' || !householdId.test(String(join.householdId)) ||
      !['sessionId', 'sessionHash', 'deviceId'].every(key => typeof join[key] === 'string' && join[key]))
    return send(response, 400, { ok: false, error: 'The household join is invalid.' });
  // The receipt names the session, device and household that joined, as the relay checks it.
  const { sessionId, sessionHash, deviceId } = join;
  send(response, 200, { ok: true, receipt: { sessionId, sessionHash, deviceId, householdId: join.householdId },
    householdName: join.householdName });
}

function page() {
  const build = JSON.stringify(buildId).replace(/</g, '\\u003c');
  return `<!doctype html>
<html lang="en"><head><meta charset="utf-8"><title>CyreMex kitchen (stand-in)</title>
<style>
body{margin:0;font:16px "Segoe UI",sans-serif;color:#1d3327}
main.fr-page{display:flex;flex-direction:column;min-height:100vh}
nav{display:flex;gap:8px;padding:12px;background:#ebf7ef}
nav button{font:inherit;padding:8px 16px;border:0;border-radius:6px;background:#fff;cursor:pointer}
nav button[aria-pressed=true]{background:#1e6e45;color:#fff}
.fr-mobile-surface{flex:1;padding:16px}
.fr-screen{min-height:240px;padding:16px;border:1px solid #cfe3d6;border-radius:8px}
.fr-review{margin-top:16px;padding:16px;background:#ebf7ef;border-radius:8px}
</style></head>
<body><main class="fr-page" data-caldevo-hydrated="false">
<nav><button data-screen="home">Home</button><button data-screen="pantry">Pantry</button><button data-screen="recipes">Recipes</button></nav>
<div class="fr-mobile-surface">
<section class="fr-screen fr-dashboard-screen" data-name="home"><h1>Home</h1><p>Stand-in kitchen runtime, build <span id="build"></span>.</p>
<p><button id="connect">Connect a phone</button> <span id="connection"></span></p>
<p><button id="check">Check for updates</button> <button id="install">Install update</button> <span id="updates"></span></p></section>
<section class="fr-screen" data-name="pantry" hidden><h1>Pantry</h1><p>Nothing stored in this stand-in.</p></section>
<section class="fr-screen" data-name="recipes" hidden><h1>Recipes</h1><div id="review"></div></section>
</div></main>
<script>
const buildId = ${build};
const idPattern = /^[A-Za-z0-9._:-]{1,200}$/;
document.getElementById('build').textContent = buildId;
function show(name) {
  for (const screen of document.querySelectorAll('.fr-screen')) screen.hidden = screen.dataset.name !== name;
  for (const button of document.querySelectorAll('nav button')) button.setAttribute('aria-pressed', String(button.dataset.screen === name));
}
async function review(id) {
  if (!idPattern.test(id || '')) return;
  show('recipes');
  const holder = document.getElementById('review');
  const answer = await fetch('/api/import/recipe-source?id=' + encodeURIComponent(id), { cache: 'no-store' });
  const draft = answer.ok ? await answer.json() : null;
  holder.replaceChildren();
  if (!draft) { holder.textContent = 'This recipe import was not found.'; return; }
  const article = document.createElement('article');
  article.className = 'fr-review';
  article.setAttribute('data-caldevo-recipe-review-id', draft.id);
  const title = document.createElement('h2');
  title.textContent = 'Review imported recipe: ' + draft.title;
  const source = document.createElement('p');
  source.textContent = 'From ' + draft.sourceType + ': ' + draft.sourceUrl;
  article.append(title, source);
  holder.append(article);
}
// This browser's device and household ids, made once and kept.
function kept(name) {
  let value = localStorage.getItem(name);
  if (!/^[A-Za-z0-9_-]{1,128}$/.test(value || '')) localStorage.setItem(name, value = crypto.randomUUID());
  return value;
}
const device = { deviceName: 'Kitchen PC', browserDeviceId: kept('cyremex-browser-device-id'), householdId: kept('cyremex-household-id') };
const connection = (value) => window.CyreMexConnection?.postMessage(JSON.stringify({ v: 2, ...value }));
for (const button of document.querySelectorAll('nav button')) button.addEventListener('click', () => show(button.dataset.screen));
document.getElementById('connect').addEventListener('click', () => connection({ type: 'connect', ...device }));
document.getElementById('check').addEventListener('click', () => window.CyreMexUpdates?.postMessage('check-updates'));
document.getElementById('install').addEventListener('click', () => window.CyreMexUpdates?.postMessage('install-update'));
show('home');
window.chrome?.webview?.addEventListener('message', (event) => {
  if (event.data?.type === 'caldevo-recipe-saver-import') review(event.data.importRecipeId);
});
addEventListener('cyremex-connect', (event) => {
  const detail = event.detail || {};
  if (detail.type === 'household-needed')
    connection({ type: 'provide-household', binding: detail.binding, householdId: device.householdId, householdName: 'Kitchen' });
  else if (detail.type === 'membership-committed') document.getElementById('connection').textContent = 'Phone connected.';
  else if (detail.type === 'failed') document.getElementById('connection').textContent = detail.message;
});
addEventListener('cyremex-update-status', (event) => {
  const { state, currentVersion, availableVersion } = event.detail || {};
  document.getElementById('updates').textContent = 'Updates: ' + state + ', version ' + currentVersion + (availableVersion ? ', ' + availableVersion + ' available' : '');
});
addEventListener('load', () => {
  document.querySelector('main.fr-page').setAttribute('data-caldevo-hydrated', 'true');
  const imported = new URLSearchParams(location.search).get('importRecipeId');
  if (imported) review(imported);
  window.chrome?.webview?.postMessage('content-ready:' + buildId);
  connection({ type: 'descriptor', ...device });
  window.CyreMexUpdates?.postMessage('get-update-status');
});
</script></body></html>`;
}

const server = http.createServer(async (request, response) => {
  try {
    const url = new URL(request.url, origin);
    const route = `${request.method} ${url.pathname}`;
    if (route === 'GET /api/app-version') return send(response, 200, { buildId });
    if (route === 'GET /framework' || route === 'GET /framework/') return send(response, 200, page(), 'text/html; charset=utf-8');
    if (route === 'POST /api/import/recipe-source') return await importRecipe(request, response);
    if (route === 'GET /api/import/recipe-source') {
      if (request.headers.origin && request.headers.origin !== origin) return send(response, 403, { ok: false, error: 'Cross-origin read refused.' });
      const draft = findDraft(url.searchParams.get('id'));
      return draft ? send(response, 200, draft) : send(response, 404, { ok: false, error: 'Not found.' });
    }
    if (route === 'GET /api/ai-updates/manifest') {
      const manifest = release();
      return manifest ? send(response, 200, manifest) : send(response, 404, { ok: false, error: 'No release is available.' });
    }
    const platform = /^GET \/api\/ai-updates\/download\/(windows|android)$/.exec(route);
    if (platform) return download(response, platform[1]);
    if (route === 'POST /api/household-sync') return await householdSync(request, response);
    send(response, 404, { ok: false, error: 'Not found.' });
  } catch (error) {
    if (!response.headersSent) send(response, 500, { ok: false, error: 'The stand-in runtime failed.' });
    else response.destroy();
  }
});
server.listen(port, '127.0.0.1', () => console.log(`stand-in kitchen runtime ${buildId} on ${origin}`));
