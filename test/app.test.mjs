// The browser app's own rules: the server's start, reuse and files, and the task rules of models.mjs.
import { test } from 'node:test';
import assert from 'node:assert/strict';
import { spawn } from 'node:child_process';
import { cpSync, mkdtempSync, readFileSync, writeFileSync } from 'node:fs';
import { createServer } from 'node:net';
import { once } from 'node:events';
import { tmpdir } from 'node:os';
import { join } from 'node:path';
import { addTask, toggleTask, removeTask } from '../001_part/app/models.mjs';

const app = new URL('../001_part/app/', import.meta.url).pathname;

// Starts server.mjs as the programs do, in a copy of the app folder, and resolves with its first line.
function start(dir, port) {
  const server = spawn('node', ['server.mjs', '--desktop'], { cwd: dir, env: { ...process.env, ORBITA_PORT: port } });
  server.exited = once(server, 'exit');
  server.line = new Promise((resolve) => server.stdout.once('data', (data) => resolve(data.toString().split('\n')[0])));
  return server;
}
function folder() {
  const dir = mkdtempSync(join(tmpdir(), 'orbita-app-'));
  cpSync(app, dir, { recursive: true });
  return dir;
}

test('server serves its folder and /state on the address it prints', async (t) => {
  const server = start(folder(), '0');
  t.after(() => server.kill());
  const url = await server.line;
  assert.match(url, /^http:\/\/127\.0\.0\.1:\d{1,5}$/);
  assert.match(await (await fetch(url + '/state')).text(), /orbita/);
  for (const [route, type] of [['/', 'text/html'], ['/app.js', 'text/javascript'], ['/models.mjs', 'text/javascript'], ['/style.css', 'text/css'], ['/hills.svg', 'image/svg+xml']]) {
    const res = await fetch(url + route);
    assert.equal(res.status, 200, route);
    assert.ok(res.headers.get('content-type').startsWith(type), route);
  }
  assert.match(await (await fetch(url + '/')).text(), /<title>Dordetro Cosmos<\/title>/);
  assert.equal((await fetch(url + '/missing.js')).status, 404);
});

test('server ports: a busy port gives another, a live port.txt is reused, a stale one is not', async (t) => {
  const dir = folder();
  const hold = createServer().listen(0, '127.0.0.1');
  await once(hold, 'listening');
  const busy = hold.address().port;
  const first = start(dir, String(busy));
  t.after(() => first.kill());
  const url = await first.line;
  assert.notEqual(new URL(url).port, String(busy));
  assert.equal(readFileSync(join(dir, 'port.txt'), 'utf8'), new URL(url).port);
  hold.close();

  const again = start(dir, String(busy));
  assert.equal(await again.line, url);
  assert.deepEqual(await again.exited, [0, null]);

  first.kill();
  await first.exited;
  const fresh = start(dir, String(busy));
  t.after(() => fresh.kill());
  assert.equal(await fresh.line, `http://127.0.0.1:${busy}`);
});

test('tasks: add trims and refuses empty text, toggle and remove touch only their task', () => {
  const one = addTask([], '  Regar las plantas ');
  assert.deepEqual(one, [{ id: 1, title: 'Regar las plantas', done: false }]);
  assert.equal(addTask(one, '   '), one);
  const two = addTask(removeTask(addTask(one, 'b'), 2), 'c');
  assert.deepEqual(two.map((task) => task.id), [1, 2]);
  const done = toggleTask(two, 2);
  assert.deepEqual(done.map((task) => task.done), [false, true]);
  assert.equal(two[1].done, false);
  assert.deepEqual(toggleTask(done, 2)[1].done, false);
  assert.deepEqual(removeTask(done, 1), [{ id: 2, title: 'c', done: true }]);
});
