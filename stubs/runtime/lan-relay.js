/*
 * Stand-in for the phone relay that CyreMex's LanConnection runs as runtime\lan-relay.js with the
 * runtime's Node. Plain Node, no packages. Its standard input carries one JSON configuration line
 * (listen addresses, port, upstream port, the PFX identity, its SHA-256 fingerprint, the bridge
 * secret, the server id, the descriptor and the stored devices) and then one command per line:
 * descriptor, invite, cancel-invitation, pairing, cancel-code, decision, household, revoke. Its
 * standard output carries one JSON event per line: ready, invitation, connect-request,
 * request-cancelled, household-needed, membership-committed, error, qr (with the text that
 * LanConnection turns into a matrix) and devices (token hashes only). A phone on the network reads
 * the open invitation, sends a connect request, learns the decision and completes the household
 * join, which is forwarded to the local app's /api/household-sync with the bridge secret. The end
 * of standard input stops the relay.
 */
'use strict';
const crypto = require('crypto');
const http = require('http');
const https = require('https');
const readline = require('readline');

const emit = value => process.stdout.write(JSON.stringify(value) + '\n');
const now = () => Date.now();
const sha256 = text => crypto.createHash('sha256').update(text).digest('hex');
// The same rules as NativeConnectV2.Id and Name, so the records reported here pass its checks.
const isId = v => typeof v === 'string' && /^[A-Za-z0-9_-]{1,128}$/.test(v);
const isName = v => typeof v === 'string' && v.length >= 1 && v.length <= 80 && v.isWellFormed() && v.normalize('NFC') === v &&
  !/[\u0000-\u001f\u007f-\u009f\u061c\u200e\u200f\u2028\u2029\u202a-\u202e\u2066-\u2069\ufeff]/.test(v) &&
  v.replace(/[ \u00a0\u1680\u2000-\u200a\u202f\u205f\u3000]+/g, ' ').replace(/^ +| +$/g, '') === v;

let config = null;
let descriptor = null;
let devices = [];
let invitation = null;
const servers = [];
const sessions = new Map();
const requests = new Map();

/** Reports the device list after dropping pending records whose time ran out. */
function saveDevices() {
  devices = devices.filter(d => d.state !== 'pending' || d.pendingExpiresAt > now());
  emit({ event: 'devices', devices });
}

/** An invitation lasts three minutes; a pairing code, five, and only a phone that shows it may use it. */
function openSession(code) {
  const session = { sessionId: crypto.randomUUID(), expiresAt: now() + (code ? 300000 : 180000), open: true, code: null };
  if (code) session.code = Array.from({ length: 6 }, () => 'ABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789'[crypto.randomInt(36)]).join('');
  sessions.set(session.sessionId, session);
  return session;
}

/** Closing a session cancels its undecided requests. */
function closeSession(session) {
  if (!session) return;
  session.open = false;
  for (const r of requests.values()) {
    if (r.session === session && r.state === 'pending') {
      r.state = 'cancelled';
      emit({ event: 'request-cancelled', v: 2, sessionId: session.sessionId, requestId: r.requestId, sessionHash: r.sessionHash, state: 'cancelled' });
    }
  }
}

// startRequested appears once a phone has sent a connect request on the invitation.
const invitationView = session => ({ v: 2, friendlyName: descriptor.deviceName, browserDeviceId: descriptor.browserDeviceId, wordlistId: 'en-4',
  sessionId: session.sessionId, expiresAt: session.expiresAt, ...(session.startRequested ? { startRequested: true } : {}) });

const commands = {
  descriptor: c => { descriptor = c.descriptor; },
  invite: () => {
    if (!descriptor) throw new Error('No descriptor');
    closeSession(invitation);
    invitation = openSession(false);
    emit({ event: 'invitation', ...invitationView(invitation) });
  },
  'cancel-invitation': () => { closeSession(invitation); invitation = null; },
  pairing: () => {
    const session = openSession(true);
    const payload = JSON.stringify({ v: 2, type: 'cyremex-connect', serverId: config.serverId, addresses: config.advertised, port: config.port,
      fingerprint: config.fingerprint, sessionId: session.sessionId, code: session.code, expiresAt: session.expiresAt });
    emit({ event: 'qr', payload, expiresAt: session.expiresAt });
  },
  'cancel-code': () => { for (const s of sessions.values()) if (s.code && s.open) closeSession(s); },
  decision: c => {
    const r = requests.get(c.requestId);
    if (!r || r.state !== 'pending' || r.session.sessionId !== c.sessionId || r.sessionHash !== c.sessionHash || r.expiresAt <= now()) throw new Error('Stale decision');
    if (c.approved !== true) {
      r.state = 'rejected';
      emit({ event: 'request-cancelled', v: 2, sessionId: c.sessionId, requestId: r.requestId, sessionHash: r.sessionHash, state: 'rejected' });
      return;
    }
    r.state = 'approved';
    r.token = crypto.randomBytes(32).toString('base64url');
    r.deviceId = crypto.randomUUID();
    devices.push({ deviceId: r.deviceId, deviceName: r.peerName, tokenHash: sha256(r.token), createdAt: now(), connectVersion: 2, state: 'pending',
      clientKeyFingerprint: r.clientKeyFingerprint, sessionId: c.sessionId, sessionHash: r.sessionHash, windowsBrowserDeviceId: r.windowsId,
      windowsDeviceName: r.windowsName, androidBrowserDeviceId: r.androidId, pendingExpiresAt: r.expiresAt });
    saveDevices();
    emit({ event: 'household-needed', v: 2, binding: { sessionId: c.sessionId, sessionHash: r.sessionHash, expectedJoiningDeviceId: r.androidId } });
  },
  household: c => {
    const value = c.value, b = value.binding;
    const r = [...requests.values()].find(x => x.state === 'approved' && x.session.sessionId === b.sessionId && x.sessionHash === b.sessionHash && x.androidId === b.expectedJoiningDeviceId);
    if (!r || (descriptor && descriptor.householdId && descriptor.householdId !== value.householdId)) throw new Error('Household does not match');
    r.household = { householdId: value.householdId, householdName: value.householdName, pairingCode: value.pairingCode, expiresAt: value.expiresAt };
  },
  revoke: c => {
    devices = devices.filter(d => d.deviceId !== c.deviceId);
    for (const r of requests.values()) if (r.deviceId === c.deviceId) r.state = 'revoked';
    saveDevices();
  }
};

/** Reads a JSON body of at most 16 KiB. */
function readBody(req) {
  return new Promise((resolve, reject) => {
    let size = 0;
    const parts = [];
    req.on('data', part => { size += part.length; if (size > 16384) { reject(new Error('Too large')); req.destroy(); } else parts.push(part); });
    req.on('end', () => { try { resolve(JSON.parse(Buffer.concat(parts).toString('utf8') || '{}')); } catch (e) { reject(e); } });
    req.on('error', reject);
  });
}

/** Sends the join to the local app on the upstream port, authenticated by the bridge secret. */
function forwardJoin(r) {
  const body = JSON.stringify({ v: 2, type: 'native-join', sessionId: r.session.sessionId, sessionHash: r.sessionHash, deviceId: r.androidId,
    deviceName: r.peerName, ...r.household });
  return new Promise((resolve, reject) => {
    const req = http.request({ host: '127.0.0.1', port: config.upstreamPort, path: '/api/household-sync', method: 'POST', timeout: 15000,
      headers: { 'content-type': 'application/json', 'content-length': Buffer.byteLength(body), authorization: 'Bearer ' + config.bridgeSecret } }, res => {
      const parts = [];
      res.on('data', part => parts.push(part));
      res.on('end', () => {
        try {
          if (res.statusCode < 200 || res.statusCode > 299) throw new Error('Upstream ' + res.statusCode);
          resolve(JSON.parse(Buffer.concat(parts).toString('utf8')));
        } catch (e) { reject(e); }
      });
    });
    req.on('timeout', () => req.destroy(new Error('Upstream timeout')));
    req.on('error', reject);
    req.end(body);
  });
}

async function route(req, url) {
  if (req.method === 'GET' && url.pathname === '/v2/invitation') {
    if (!invitation || !invitation.open || invitation.expiresAt <= now() || !descriptor) return [404, { error: 'no-invitation' }];
    return [200, { serverId: config.serverId, ...invitationView(invitation) }];
  }
  if (req.method === 'POST' && url.pathname === '/v2/connect') {
    const body = await readBody(req);
    const session = sessions.get(body.sessionId);
    if (!session || !session.open || session.expiresAt <= now() || (session.code && body.code !== session.code) || !descriptor) return [404, { error: 'no-session' }];
    if (!isName(body.peerName) || !isId(body.browserDeviceId) || body.browserDeviceId === descriptor.browserDeviceId ||
      typeof body.phrase !== 'string' || !/^[a-z]+( [a-z]+){3}$/.test(body.phrase) || typeof body.clientKey !== 'string' || body.clientKey.length < 1 || body.clientKey.length > 4096)
      return [400, { error: 'invalid-request' }];
    const r = { requestId: crypto.randomUUID(), session, peerName: body.peerName, androidId: body.browserDeviceId, windowsId: descriptor.browserDeviceId,
      windowsName: descriptor.deviceName, phrase: body.phrase, clientKeyFingerprint: sha256(body.clientKey), expiresAt: session.expiresAt, state: 'pending' };
    r.sessionHash = sha256(JSON.stringify([config.serverId, config.fingerprint, session.sessionId, r.requestId, r.windowsId, r.androidId, r.peerName, r.phrase, r.clientKeyFingerprint]));
    requests.set(r.requestId, r);
    if (session === invitation && !session.startRequested) {
      session.startRequested = true;
      emit({ event: 'invitation', ...invitationView(session) });
    }
    emit({ event: 'connect-request', v: 2, sessionId: session.sessionId, requestId: r.requestId, sessionHash: r.sessionHash, peerName: r.peerName,
      windowsBrowserDeviceId: r.windowsId, androidBrowserDeviceId: r.androidId, expiresAt: r.expiresAt, phrase: r.phrase });
    return [202, { v: 2, requestId: r.requestId, sessionHash: r.sessionHash, expiresAt: r.expiresAt }];
  }
  const decision = req.method === 'GET' && /^\/v2\/requests\/([0-9a-f-]{36})$/.exec(url.pathname);
  if (decision) {
    const r = requests.get(decision[1]);
    if (!r) return [404, { error: 'no-request' }];
    const state = r.state === 'pending' && r.expiresAt <= now() ? 'expired' : r.state;
    const answer = { v: 2, state, deviceId: r.deviceId };
    // The token leaves the relay once; only its hash is kept.
    if (r.token) { answer.deviceToken = r.token; delete r.token; }
    return [200, answer];
  }
  if (req.method === 'POST' && url.pathname === '/v2/join') {
    const body = await readBody(req);
    const r = requests.get(body.requestId);
    const device = r && devices.find(d => d.deviceId === r.deviceId);
    const token = /^Bearer (.+)$/.exec(req.headers.authorization || '');
    if (!r || r.state !== 'approved' || !device || !token || sha256(token[1]) !== device.tokenHash || r.expiresAt <= now()) return [403, { error: 'not-approved' }];
    if (!r.household) return [409, { state: 'waiting' }];
    if (!config.bridgeSecret) { emit({ event: 'error', v: 2, message: 'The local app is not ready for a new device.' }); return [503, { error: 'unavailable' }]; }
    r.state = 'joining';
    let result;
    try {
      result = await forwardJoin(r);
      const receipt = result && result.receipt;
      if (!receipt || receipt.sessionId !== r.session.sessionId || receipt.sessionHash !== r.sessionHash || receipt.deviceId !== r.androidId || receipt.householdId !== r.household.householdId)
        throw new Error('Receipt does not match');
    } catch {
      r.state = 'approved';
      emit({ event: 'error', v: 2, message: 'The kitchen could not add this device. Your saved kitchen is kept.' });
      return [502, { error: 'join-failed' }];
    }
    r.state = 'committed';
    const businessReceipt = { sessionId: r.session.sessionId, sessionHash: r.sessionHash, deviceId: r.androidId, householdId: r.household.householdId };
    const commitId = crypto.randomUUID();
    Object.assign(device, { state: 'active', contextAccepted: true, targetHouseholdId: businessReceipt.householdId, businessReceipt, commitId });
    saveDevices();
    emit({ event: 'membership-committed', v: 2, receipt: businessReceipt, commitId });
    return [200, { v: 2, state: 'committed', deviceId: device.deviceId, household: result }];
  }
  return [404, { error: 'not-found' }];
}

function handle(req, res) {
  route(req, new URL(req.url, 'https://relay')).catch(() => [400, { error: 'invalid-request' }]).then(([status, body]) => {
    res.writeHead(status, { 'content-type': 'application/json', 'cache-control': 'no-store' });
    res.end(JSON.stringify(body));
  });
}

function start(line) {
  config = JSON.parse(line);
  descriptor = config.descriptor || null;
  devices = config.devices || [];
  const options = { pfx: Buffer.from(config.pfx, 'base64'), passphrase: '' };
  let waiting = config.addresses.length;
  for (const address of config.addresses) {
    const server = https.createServer(options, handle);
    server.on('error', () => { emit({ event: 'error', v: 2, message: 'The home Wi-Fi connection could not start.' }); process.exit(1); });
    server.listen(config.port, address, () => { if (--waiting === 0) emit({ event: 'ready' }); });
    servers.push(server);
  }
}

const input = readline.createInterface({ input: process.stdin });
input.on('line', line => {
  try {
    if (!config) return start(line);
    const command = JSON.parse(line);
    const run = commands[command.type];
    if (!run) throw new Error('Unknown command');
    run(command);
  } catch {
    emit({ event: 'error', v: 2, message: 'This connection could not finish. Your saved kitchen is kept.' });
    if (!servers.length) process.exit(1);
  }
});
input.on('close', () => { for (const server of servers) server.close(); process.exit(0); });
