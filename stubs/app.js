// Stand-in for the 校园广播 service (the broadcast server that commands the campus's loudspeakers),
// which is not in this repository. It serves only what the launcher and its window use: /health,
// the shutdown request of --stop, and a console page at / that checks the window token. It runs
// with the launcher's folder as working directory and listens on 127.0.0.1:PORT from .env there.
'use strict';

const crypto = require('crypto');
const fs = require('fs');
const http = require('http');
const path = require('path');

// Same rule as the launcher: the first PORT= line with a valid port wins, else 2022.
function readPort() {
  let text = '';
  try {
    text = fs.readFileSync('.env', 'utf8');
  } catch (err) {
    return 2022;
  }
  for (const rawLine of text.split(/\r?\n/)) {
    const line = rawLine.trim();
    if (!line.toUpperCase().startsWith('PORT=')) {
      continue;
    }
    const value = line.substring(5).trim();
    const port = Number(value);
    if (/^[+-]?\d+$/.test(value) && port > 0 && port <= 65535) {
      return port;
    }
  }
  return 2022;
}

const logDirectory = 'logs';
fs.mkdirSync(logDirectory, { recursive: true });
// A fresh token at each start; the window reads it and opens /?wt=<token>.
const windowToken = crypto.randomBytes(32).toString('hex');
fs.writeFileSync(path.join(logDirectory, 'window_token'), windowToken);

function send(res, status, type, body) {
  res.writeHead(status, { 'Content-Type': type + '; charset=utf-8' });
  res.end(body);
}

const server = http.createServer(function (req, res) {
  fs.appendFileSync(path.join(logDirectory, 'requests.log'),
    new Date().toISOString() + ' ' + req.method + ' ' + req.url + '\n');
  const url = new URL(req.url, 'http://127.0.0.1');
  if (req.method === 'GET' && url.pathname === '/health') {
    send(res, 200, 'application/json', JSON.stringify({ status: 'ok', dataService: 'ok' }));
  } else if (req.method === 'POST' && url.pathname === '/api/internal/shutdown') {
    send(res, 200, 'application/json', JSON.stringify({ ok: true }));
    server.close(function () {
      process.exit(0);
    });
    server.closeAllConnections();
  } else if (req.method === 'GET' && url.pathname === '/') {
    const accepted = url.searchParams.get('wt') === windowToken;
    send(res, 200, 'text/plain', '校园广播控制台\n' + (accepted ? '窗口令牌有效。' : '窗口令牌无效。') + '\n');
  } else {
    send(res, 404, 'text/plain', 'Not Found\n');
  }
});

server.listen(readPort(), '127.0.0.1');
