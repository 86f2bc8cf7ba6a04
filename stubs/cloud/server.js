// Stand-in for the Elritec Cloud API and its licence server, for tests and hand runs on this
// machine only (127.0.0.1). It is not the real service: it records every request it receives and
// answers as the gateway agent and the configurator expect.
//
//   node stubs/cloud/server.js [port]      prints "cloud stand-in listening on http://127.0.0.1:PORT"
//
// Gateway routes: POST /gateway/events, /gateway/heartbeat, /gateway/activity/batch,
// /gateway/delivery-authorization (a lease that expires after leaseSeconds), GET
// /gateway/updates/latest (204 until a manifest is given), /gateway/entitlement (the licence
// server: always refused, before any fault), GET /packages/<name> (update packages given with the
// manifest). Control routes for tests: GET /_stub/requests[?path=...], POST /_stub/faults
// {path, status, times, retryAfter}, POST /_stub/manifest {manifest, packageName, packageBase64},
// POST /_stub/authorization {authorized, leaseSeconds}.
'use strict';
const http = require('http');

let requests = [];
let faults = [];
let manifest = null;
let packages = {};
let authorization = { authorized: true, leaseSeconds: 300 };

function send(response, status, body, headers = {}) {
  const text = body === undefined ? '' : (Buffer.isBuffer(body) ? body : JSON.stringify(body));
  response.writeHead(status, Object.assign(body === undefined || Buffer.isBuffer(body) ? {} : { 'content-type': 'application/json' }, headers));
  response.end(text);
}

function parse(text) {
  try {
    return text.length ? JSON.parse(text) : null;
  } catch {
    return text;
  }
}

// A fault answers the next `times` requests to its path with `status` (and Retry-After when set).
function takeFault(path) {
  const fault = faults.find(candidate => candidate.path === path && candidate.times !== 0);
  if (!fault) {
    return null;
  }
  if (fault.times > 0) {
    fault.times--;
  }
  return fault;
}

function handleGateway(request, response, path, body) {
  if (!request.headers['x-elritec-api-key']) {
    return send(response, 401, { error: 'x-elritec-api-key header is required' });
  }
  if (path === '/gateway/entitlement') {
    return send(response, 403, { error: 'licence refused: this stand-in issues no entitlement' });
  }
  const fault = takeFault(path);
  if (fault) {
    return send(response, fault.status, { error: 'fault injected by the stand-in' }, fault.retryAfter ? { 'retry-after': String(fault.retryAfter) } : {});
  }
  switch (`${request.method} ${path}`) {
    case 'POST /gateway/events':
      return send(response, 202, { accepted: true, eventId: body && body.eventId });
    case 'POST /gateway/heartbeat':
      return send(response, 200, { accepted: true });
    case 'POST /gateway/activity/batch':
      return send(response, 202, { accepted: body && body.activities ? body.activities.length : 0 });
    case 'POST /gateway/delivery-authorization':
      return send(response, 200, {
        authorized: authorization.authorized,
        expiresAtUtc: new Date(Date.now() + authorization.leaseSeconds * 1000).toISOString(),
      });
    case 'GET /gateway/updates/latest':
      return manifest ? send(response, 200, manifest) : send(response, 204);
    default:
      return send(response, 404, { error: `no route ${request.method} ${path}` });
  }
}

function handleControl(request, response, url, body) {
  switch (`${request.method} ${url.pathname}`) {
    case 'GET /_stub/requests': {
      const path = url.searchParams.get('path');
      return send(response, 200, requests.filter(entry => !path || entry.path === path));
    }
    case 'POST /_stub/faults':
      faults.push({ path: body.path, status: body.status, times: body.times === undefined ? -1 : body.times, retryAfter: body.retryAfter });
      return send(response, 200, faults);
    case 'POST /_stub/manifest':
      manifest = body.manifest;
      if (body.packageName) {
        packages[body.packageName] = Buffer.from(body.packageBase64 || '', 'base64');
      }
      return send(response, 200, { manifest });
    case 'POST /_stub/authorization':
      authorization = { authorized: body.authorized !== false, leaseSeconds: body.leaseSeconds || 300 };
      return send(response, 200, authorization);
    default:
      return send(response, 404, { error: `no control route ${request.method} ${url.pathname}` });
  }
}

const server = http.createServer((request, response) => {
  const chunks = [];
  request.on('data', chunk => chunks.push(chunk));
  request.on('end', () => {
    const url = new URL(request.url, 'http://127.0.0.1');
    const body = parse(Buffer.concat(chunks).toString('utf8'));
    if (url.pathname.startsWith('/_stub/')) {
      return handleControl(request, response, url, body || {});
    }
    requests.push({ method: request.method, path: url.pathname, headers: request.headers, body, receivedAt: new Date().toISOString() });
    if (url.pathname.startsWith('/packages/')) {
      const data = packages[decodeURIComponent(url.pathname.slice('/packages/'.length))];
      return data ? send(response, 200, data, { 'content-type': 'application/octet-stream' }) : send(response, 404, { error: 'no such package' });
    }
    return handleGateway(request, response, url.pathname, body);
  });
});

server.listen(Number(process.argv[2] || 0), '127.0.0.1', () => {
  console.log(`cloud stand-in listening on http://127.0.0.1:${server.address().port}`);
});
