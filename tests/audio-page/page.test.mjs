// Drives the app's audio page (src/audio) in headless Chromium the way AudioBridge does: JSON
// commands in through a stand-in of WebView2's window.chrome.webview, events and replies out.
import { test, before, after } from 'node:test';
import assert from 'node:assert/strict';
import http from 'node:http';
import fs from 'node:fs';
import path from 'node:path';
import { fileURLToPath } from 'node:url';
import { chromium } from 'playwright-core';

const here = path.dirname(fileURLToPath(import.meta.url));
const pageDir = path.join(here, '..', '..', 'src', 'audio');
const files = {
  '/index.html': path.join(pageDir, 'index.html'),
  '/bridge.js': path.join(pageDir, 'bridge.js'),
  '/livekit.js': path.join(pageDir, 'node_modules', 'livekit-client', 'dist', 'livekit-client.umd.js'),
  '/lamejs.js': path.join(pageDir, 'node_modules', '@breezystack', 'lamejs', 'dist', 'lamejs.iife.js'),
};
let server, browser, page, nextId = 0;

before(async () => {
  server = http.createServer((req, res) => {
    const file = files[req.url];
    if (!file) { res.writeHead(404); res.end(); return; }
    res.writeHead(200, { 'Content-Type': file.endsWith('.html') ? 'text/html' : 'text/javascript' });
    fs.createReadStream(file).pipe(res);
  }).listen(0, '127.0.0.1');
  await new Promise((r) => server.once('listening', r));
  browser = await chromium.launch({
    executablePath: process.env.CHROMIUM || '/usr/bin/chromium',
    args: ['--no-sandbox', '--disable-gpu', '--use-fake-ui-for-media-stream', '--use-fake-device-for-media-stream',
      '--autoplay-policy=no-user-gesture-required', '--disable-background-networking', '--no-first-run'],
  });
  page = await browser.newPage();
  await page.addInitScript(() => {
    window.__out = [];
    window.chrome = window.chrome || {};
    window.chrome.webview = {
      postMessage: (m) => window.__out.push(JSON.parse(JSON.stringify(m))),
      addEventListener: (type, fn) => { window.__deliver = (data) => fn({ data }); },
    };
  });
  await page.goto(`http://127.0.0.1:${server.address().port}/index.html`);
});

after(async () => {
  await browser?.close();
  server?.close();
});

function waitFor(predicate, ms = 10000) {
  return page.waitForFunction(predicate, null, { timeout: ms }).then((h) => h.jsonValue());
}

async function send(action, fields = {}) {
  const id = ++nextId;
  await page.evaluate((m) => window.__deliver(m), { id, action, ...fields });
  return waitFor(`window.__out.find(m => m.event === 'done' && m.id === ${id})`);
}

function nextEvent(name, after) {
  return waitFor(`window.__out.slice(${after}).find(m => m.event === '${name}')`);
}

const mark = () => page.evaluate(() => window.__out.length);

test('the page reports ready with LiveKit loaded', async () => {
  const ready = await waitFor("window.__out.find(m => m.event === 'ready')");
  assert.equal(ready.livekitLoaded, true);
  assert.match(ready.codec, /WebM/);
});

test('a note recorded from the microphone comes back as audio and plays to its end', async () => {
  const at = await mark();
  assert.equal((await send('recordStart', { bitrate: 32000 })).ok, true);
  await new Promise((r) => setTimeout(r, 1200));
  assert.equal((await send('recordStop')).ok, true);
  const note = await nextEvent('noteRecorded', at);
  assert.match(note.mime, /^audio\/webm/);
  assert.ok(note.sizeBytes > 0 && note.durationSec >= 1 && note.audio.length > 0);

  const played = await mark();
  assert.equal((await send('playRecording', { audio: note.audio, mime: note.mime, speed: 2 })).ok, true);
  await nextEvent('playbackEnded', played);
});

test('stopping a recording that never started fails with its reason', async () => {
  const reply = await send('recordStop');
  assert.equal(reply.ok, false);
  assert.equal(reply.reason, 'not_recording');
});

test('effects load, play, pause, resume and stop; an empty slot is refused', async () => {
  const at = await mark();
  await send('generateTestAudio', { bitrate: 32000 });
  const note = await nextEvent('noteRecorded', at);
  assert.equal((await send('effectLoad', { slot: 2, audio: note.audio })).ok, true);
  assert.equal((await send('effectPlay', { slot: 2, toRoom: false })).ok, true);
  assert.equal((await send('effectControl', { command: 'pause' })).state, 'paused');
  assert.equal((await send('effectControl', { command: 'toggle' })).state, 'playing');
  assert.equal((await send('effectControl', { command: 'stop' })).state, 'stopped');
  assert.equal((await send('effectControl', { command: 'pause' })).state, 'none');
  const empty = await send('effectPlay', { slot: 7, toRoom: false });
  assert.equal(empty.ok, false);
  assert.equal(empty.reason, 'effect_empty');
});

test('a note converts to WAV and to G.711 μ-law; an unknown format is refused', async () => {
  const at = await mark();
  await send('generateTestAudio', { bitrate: 32000 });
  const note = await nextEvent('noteRecorded', at);
  const pcm = await send('convertAudio', { audio: note.audio, mime: note.mime, format: 'wav' });
  const g711 = await send('convertAudio', { audio: note.audio, mime: note.mime, format: 'g711' });
  const header = (b64) => Buffer.from(b64, 'base64');
  assert.equal(header(pcm.audio).toString('latin1', 0, 4), 'RIFF');
  assert.equal(header(pcm.audio).readUInt16LE(20), 1);
  assert.equal(header(g711.audio).readUInt16LE(20), 7);
  assert.equal(header(g711.audio).readUInt32LE(24), 8000);
  assert.equal((await send('convertAudio', { audio: note.audio, mime: note.mime, format: 'flac' })).reason, 'format_unsupported');
});

test('devices are listed and voice commands need a room', async () => {
  const level = await send('testMicrophone', { inputDeviceId: '', durationMs: 600, measure: true });
  assert.ok(level.ok && level.peak >= level.avg && level.db <= 0);
  const devices = await send('listDevices');
  assert.ok(devices.inputs.length > 0);
  assert.ok(devices.inputs.every((d) => d.id && d.label));
  const mic = await send('mic', { enabled: true });
  assert.equal(mic.ok, false);
  assert.equal(mic.reason, 'not_connected');
  const stats = await send('voiceStats');
  assert.equal(stats.connected, false);
  assert.equal((await send('noSuchAction')).reason, 'unknown_action');
});

test('a note converts to MP3, G.722 and G.726 at each format\'s bytes per second', async () => {
  const at = await mark();
  await send('generateTestAudio', { bitrate: 32000 });
  const note = await nextEvent('noteRecorded', at);
  const convert = async (format) => {
    const reply = await send('convertAudio', { audio: note.audio, mime: note.mime, format });
    assert.equal(reply.ok, true, format);
    return Object.assign(Buffer.from(reply.audio, 'base64'), { mime: reply.mime });
  };
  const pcm = await convert('wav');
  const seconds = pcm.readUInt32LE(40) / pcm.readUInt32LE(28);
  const [mp3, g722, g726] = [await convert('mp3'), await convert('g722'), await convert('g726')];
  assert.ok(Math.abs(g722.length / seconds - 8000) < 40, `G.722 ${g722.length} bytes in ${seconds} s`);
  assert.ok(Math.abs(g726.length / seconds - 4000) < 20, `G.726 ${g726.length} bytes in ${seconds} s`);
  assert.ok(Math.abs(mp3.length / seconds - 16000) < 1600, `MP3 ${mp3.length} bytes in ${seconds} s`);
  assert.deepEqual([mp3.mime, g722.mime, g726.mime], ['audio/mpeg', 'audio/g722', 'audio/g726-32']);
  // MPEG-1 layer III frame: 11 sync bits, version 11, layer 01; bitrate index 9 (128 kbit/s); mono.
  assert.equal(mp3[0], 0xff);
  assert.equal(mp3[1] & 0xfe, 0xfa);
  assert.equal(mp3[2] >> 4, 9);
  assert.equal(mp3[3] >> 6, 3);
  assert.ok(new Set(g722).size > 8 && new Set(g726).size > 8);
});

test('choosing the system default after a named output moves the page back to the default', async () => {
  const { outputs } = await send('listDevices');
  assert.ok(outputs.length > 0);
  await page.evaluate(() => {
    const setSinkId = AudioContext.prototype.setSinkId;
    AudioContext.prototype.setSinkId = function (id) { window.__sinkContext = this; return setSinkId.call(this, id); };
  });
  assert.equal((await send('setDevices', { inputDeviceId: '', outputDeviceId: outputs[0].id })).ok, true);
  await waitFor(`window.__sinkContext?.sinkId === ${JSON.stringify(outputs[0].id)}`);
  assert.equal((await send('setDevices', { inputDeviceId: '', outputDeviceId: '' })).ok, true);
  await waitFor("window.__sinkContext.sinkId === ''");
});
