// Local server of Dordetro Cosmos, started by Orbita.exe as `node server.mjs --desktop` in this
// folder. It serves the folder's files on 127.0.0.1 and prints its address as its first output
// line. When port.txt names a port where a server of this app still answers, it prints that
// server's address instead and exits, so a second start reuses the first one.
import { createServer } from 'node:http';
import { readFile, writeFile } from 'node:fs/promises';
import { basename, dirname, extname, join } from 'node:path';
import { fileURLToPath } from 'node:url';

const dir = dirname(fileURLToPath(import.meta.url));
const portFile = join(dir, 'port.txt');
const types = {
  '.html': 'text/html; charset=utf-8', '.js': 'text/javascript; charset=utf-8', '.mjs': 'text/javascript; charset=utf-8',
  '.css': 'text/css; charset=utf-8', '.svg': 'image/svg+xml', '.md': 'text/markdown; charset=utf-8', '.txt': 'text/plain; charset=utf-8',
};
const address = (port) => `http://127.0.0.1:${port}`;

async function running() {
  try {
    const port = Number((await readFile(portFile, 'utf8')).trim());
    const state = await fetch(address(port) + '/state', { signal: AbortSignal.timeout(2000) });
    if ((await state.text()).includes('orbita')) return port;
  } catch {}
  return null;
}

const server = createServer(async (req, res) => {
  const path = new URL(req.url, 'http://localhost').pathname;
  if (path === '/state') {
    res.writeHead(200, { 'Content-Type': 'application/json' });
    return res.end(JSON.stringify({ app: 'orbita' }));
  }
  const name = path === '/' ? 'index.html' : basename(path);
  try {
    const body = await readFile(join(dir, name));
    res.writeHead(200, { 'Content-Type': types[extname(name)] || 'application/octet-stream' });
    res.end(body);
  } catch {
    res.writeHead(404, { 'Content-Type': types['.txt'] });
    res.end('No encontrado');
  }
});

function listen(port) {
  return new Promise((resolve, reject) => {
    server.once('error', reject);
    server.listen(port, '127.0.0.1', () => resolve(server.address().port));
  });
}

const reused = await running();
if (reused) {
  console.log(address(reused));
  process.exit(0);
}
const wanted = Number(process.env.ORBITA_PORT || 5173);
const port = await listen(wanted).catch((e) => (e.code === 'EADDRINUSE' ? listen(0) : Promise.reject(e)));
await writeFile(portFile, String(port));
console.log(address(port));
