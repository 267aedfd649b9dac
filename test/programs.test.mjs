// The built programs as a user runs them, each in a temporary HOME with the browser stand-in on PATH:
// the install dialog, the installed launcher, its --uninstall and the installer's --check.
import { test } from 'node:test';
import assert from 'node:assert/strict';
import { execFileSync, spawn } from 'node:child_process';
import { existsSync, mkdirSync, mkdtempSync, readFileSync, readdirSync, readlinkSync, renameSync, writeFileSync } from 'node:fs';
import { once } from 'node:events';
import { tmpdir } from 'node:os';
import { join } from 'node:path';
import { setTimeout as sleep } from 'node:timers/promises';

const project = new URL('..', import.meta.url).pathname;
const setup = join(project, 'build/OrbitaSetup.exe');
const page = 'http://127.0.0.1:5173 Dordetro Cosmos';
const files = ['Orbita.exe', 'node.exe', 'NODE-LICENSE.txt', 'index.html', 'style.css', 'app.js', 'hills.svg', 'models.mjs', 'server.mjs', 'LEEME.md'];

// A fresh profile: HOME with its Desktop, its own temp folder and the browser stand-in on PATH.
function profile() {
  const home = mkdtempSync(join(tmpdir(), 'orbita-home-'));
  mkdirSync(join(home, 'Desktop'));
  mkdirSync(join(home, 'tmp'));
  const root = join(home, '.local/share/Programs/OrbitaAura');
  const env = { ...process.env, HOME: home, TMPDIR: join(home, 'tmp'), PATH: join(project, 'stubs/browser') + ':' + process.env.PATH };
  const key = join(home, '.mono/registry/CurrentUser/software/microsoft/windows/currentversion/uninstall/orbitaaura/values.xml');
  return { home, root, env, key, exe: join(root, 'Orbita.exe'), start: join(home, 'Dordetro Cosmos.lnk'), desktop: join(home, 'Desktop/Dordetro Cosmos.lnk') };
}
// Runs a program with mono in the profile's HOME (the Start-menu link lands there), gathering its output.
function run(who, exe, ...args) {
  const p = spawn('mono', [exe, ...args], { cwd: who.home, env: who.env });
  p.out = '';
  p.err = '';
  p.stdout.on('data', (data) => (p.out += data));
  p.stderr.on('data', (data) => (p.err += data));
  p.exited = once(p, 'exit').then(([code]) => code);
  return p;
}
async function until(check, what) {
  for (let i = 0; i < 150; i++, await sleep(100)) if (check()) return check();
  throw new Error('no ' + what);
}
// The first top-level window with this title, to which the keys go.
async function press(title, ...keys) {
  const win = await until(() => {
    try { return execFileSync('xdotool', ['search', '--maxdepth', '1', '--name', `^${title}$`]).toString().split('\n')[0]; } catch { return ''; }
  }, title);
  await sleep(500);
  if (keys.length) execFileSync('xdotool', ['windowfocus', '--sync', win, 'key', '--delay', '200', ...keys]);
  return win;
}
async function click(win, x, y) {
  execFileSync('xdotool', ['mousemove', '--window', win, x, y, 'click', '1']);
  await sleep(300);
}
// Ends the installed server, whose process runs in the install folder.
function stopServer(who) {
  for (const pid of readdirSync('/proc').filter((name) => /^\d+$/.test(name)))
    try { if (readlinkSync(`/proc/${pid}/cwd`) === who.root && readFileSync(`/proc/${pid}/cmdline`, 'utf8').includes('server.mjs')) process.kill(pid); } catch {}
}
const target = (link) => readFileSync(link, 'utf8').split('\n')[0];

test('installer --check passes', async () => {
  assert.equal(await run(profile(), setup, '--check').exited, 0);
});

const user = profile();

test('install dialog: Instalar puts the files, key and links in place and starts the launcher', async () => {
  const setupRun = run(user, setup);
  await click(await press('Instalar Dordetro Cosmos'), 385, 262);
  assert.equal(await setupRun.exited, 0);
  await until(() => setupRun.out.includes(page), 'page');
  for (const f of files) assert.ok(existsSync(join(user.root, f)), f);
  assert.equal(readFileSync(user.key, 'utf8').match(/<value /g).length, 7);
  assert.equal(target(user.start), user.exe);
  assert.equal(target(user.desktop), user.exe);
  stopServer(user);
});

test('launcher: opens the page, a second launch reuses it, and it ends with the server', async () => {
  const first = run(user, user.exe);
  await until(() => first.out.includes(page), 'page');
  const second = run(user, user.exe);
  assert.equal(await second.exited, 0);
  await until(() => second.out.includes(page), 'page again');
  await sleep(1000);
  assert.equal(first.exitCode, null);
  stopServer(user);
  assert.equal(await first.exited, 0);
});

test('launcher errors: no server shows the error box, with --check the exception and exit 1; a wrong address ends the server', async () => {
  const server = join(user.root, 'server.mjs');
  renameSync(server, server + '.off');
  const shown = run(user, user.exe);
  await press('Dordetro Cosmos', 'Return');
  assert.equal(await shown.exited, 1);
  const checked = run(user, user.exe, '--check');
  assert.equal(await checked.exited, 1);
  assert.match(checked.err, /No se pudo iniciar Dordetro Cosmos/);
  writeFileSync(server, "console.log('aviso'); setInterval(() => {}, 1000);");
  const warned = run(user, user.exe, '--check');
  assert.equal(await warned.exited, 1);
  assert.match(warned.err, /Dirección local inesperada/);
  await sleep(500);
  assert.ok(!readdirSync('/proc').some((pid) => { try { return readlinkSync(`/proc/${pid}/cwd`) === user.root; } catch { return false; } }), 'server left running');
  renameSync(server + '.off', server);
});

test('uninstall: elsewhere nothing, No keeps everything, Yes removes it all', async () => {
  assert.equal(await run(user, join(project, 'build/Orbita.exe'), '--uninstall').exited, 0);
  const no = run(user, user.exe, '--uninstall');
  await press('Dordetro Cosmos', 'Tab', 'Return');
  assert.equal(await no.exited, 0);
  assert.ok(existsSync(user.exe) && existsSync(join(user.root, 'port.txt')) && existsSync(user.key) && existsSync(user.start));
  const yes = run(user, user.exe, '--uninstall');
  await press('Dordetro Cosmos', 'Return');
  assert.equal(await yes.exited, 0);
  for (const gone of [user.root, user.key, user.start, user.desktop]) assert.ok(!existsSync(gone), gone);
});

test('install dialog errors: a foreign folder keeps the dialog open, Cancelar installs nothing', async () => {
  const other = profile();
  mkdirSync(other.root, { recursive: true });
  writeFileSync(join(other.root, 'notes.txt'), 'mine');
  const setupRun = run(other, setup);
  const win = await press('Instalar Dordetro Cosmos');
  for (let i = 0; i < 2; i++) {
    await click(win, 385, 262);
    await press('Dordetro Cosmos', 'Return');
  }
  await click(win, 255, 262);
  assert.equal(await setupRun.exited, 0);
  assert.deepEqual(readdirSync(other.root), ['notes.txt']);
  assert.ok(!existsSync(other.key) && !existsSync(other.start));
});

test('install dialog: unchecked boxes show the completion box, an old link to the exe is replaced', async () => {
  const other = profile();
  const old = join(other.home, 'Órbita y Aura.lnk');
  writeFileSync(old, [other.exe, other.root, other.exe + ',0'].join('\n'));
  const setupRun = run(other, setup);
  const win = await press('Instalar Dordetro Cosmos');
  await click(win, 40, 177);
  await click(win, 40, 205);
  await click(win, 385, 262);
  await press('Dordetro Cosmos', 'Return');
  assert.equal(await setupRun.exited, 0);
  assert.ok(existsSync(other.exe) && !existsSync(old) && !existsSync(other.desktop));
  assert.equal(target(other.start), other.exe);
  assert.doesNotMatch(setupRun.out, /Dordetro/);
});
