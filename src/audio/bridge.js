// The app's audio page: answers AudioBridge's JSON commands (voice rooms through LiveKit, the
// microphone, notes, playback, effects, devices, camera) and reports events back to the app.
(function () {
  'use strict';
  var LK = window.LivekitClient;
  var host = window.chrome && window.chrome.webview;
  var NOTE_LIMIT = 16 * 1024 * 1024;
  var state = {
    prefs: { earconsEnabled: true, earconVolume: 0.7, bitrate: 128000, ignoreSilence: true },
    inputId: '', outputId: '',
    room: null, leaving: false, roomAudio: null, musicMuted: false, micOn: false, remoteMuted: false, voiceVolume: 1,
    pttRoom: null,
    effects: {}, effect: null,
    recorder: null, playback: null, meter: null,
    callRecorder: null
  };
  var ctx = null;

  function post(msg) { if (host) host.postMessage(msg); }
  function sleep(ms) { return new Promise(function (r) { setTimeout(r, ms); }); }
  function fail(reason, message) { var e = new Error(message || reason); e.reason = reason; return e; }

  function audioContext() {
    if (!ctx) ctx = new AudioContext();
    if (ctx.state === 'suspended') ctx.resume();
    if (ctx.setSinkId && ctx.sinkId !== state.outputId) ctx.setSinkId(state.outputId).catch(function () { });
    return ctx;
  }

  function toBase64(blob) {
    return new Promise(function (resolve, reject) {
      var r = new FileReader();
      r.onload = function () { resolve(String(r.result).split(',')[1] || ''); };
      r.onerror = function () { reject(r.error); };
      r.readAsDataURL(blob);
    });
  }

  function fromBase64(b64) {
    var bin = atob(b64), bytes = new Uint8Array(bin.length);
    for (var i = 0; i < bin.length; i++) bytes[i] = bin.charCodeAt(i);
    return bytes.buffer;
  }

  // ---------- earcons: short tone patterns, one per name ----------
  var EARCONS = {
    error: [[220, 0.12], [165, 0.2]], success: [[660, 0.08], [990, 0.12]],
    micOpen: [[520, 0.06], [780, 0.08]], micClose: [[780, 0.06], [520, 0.08]],
    cancelled: [[400, 0.1], [300, 0.1]], chatSent: [[880, 0.05]], msgSent: [[740, 0.05], [980, 0.05]],
    newMsg: [[988, 0.07], [1319, 0.09]], privateMsg: [[1175, 0.07], [880, 0.07], [1175, 0.09]],
    dmOpen: [[600, 0.05], [900, 0.05]], treeNav: [[1400, 0.02]], announcement: [[523, 0.1], [659, 0.1], [784, 0.14]],
    roomJoin: [[440, 0.08], [554, 0.08], [659, 0.12]], roomLeave: [[659, 0.08], [554, 0.08], [440, 0.12]],
    callConnected: [[587, 0.08], [880, 0.14]], callEnded: [[880, 0.08], [440, 0.16]],
    connectionLost: [[300, 0.15], [200, 0.25]], connectionRestored: [[300, 0.08], [450, 0.08], [600, 0.12]],
    ring: [[480, 0.4], [0, 0.1], [480, 0.4]], ringback: [[440, 0.6]],
    pttStart: [[1000, 0.04]], pttStop: [[700, 0.04]], pttBusy: [[350, 0.08], [350, 0.08]], pttIncoming: [[1200, 0.05], [1500, 0.05]],
    playlistLoop: [[660, 0.05], [660, 0.05]]
  };

  function earcon(name, outputId) {
    if (!state.prefs.earconsEnabled) return;
    var notes = EARCONS[name] || [[600, 0.08]];
    var c = audioContext(), t = c.currentTime;
    var gain = c.createGain();
    gain.gain.value = 0.3 * state.prefs.earconVolume;
    if (outputId && outputId !== state.outputId) {
      // Another device than the page's: the tones go through an audio element set to that sink.
      var dest = c.createMediaStreamDestination(), el = new Audio();
      gain.connect(dest);
      el.srcObject = dest.stream;
      el.setSinkId(outputId).then(function () { return el.play(); }).catch(function () { });
      setTimeout(function () { el.pause(); }, 3000);
    } else gain.connect(c.destination);
    notes.forEach(function (n) {
      if (n[0] > 0) {
        var o = c.createOscillator();
        o.frequency.value = n[0];
        o.connect(gain);
        o.start(t);
        o.stop(t + n[1]);
      }
      t += n[1] + 0.02;
    });
  }

  // ---------- capture and publishing options from the room's audio settings ----------
  function captureOptions() {
    var a = state.roomAudio || {};
    var voice = a.application !== 'music';
    var o = {
      echoCancellation: voice, autoGainControl: voice,
      noiseSuppression: voice || state.prefs.ignoreSilence,
      channelCount: a.channels || 1
    };
    if (a.sample_rate) o.sampleRate = a.sample_rate;
    if (state.inputId) o.deviceId = state.inputId;
    return o;
  }

  function publishOptions() {
    var a = state.roomAudio || {};
    return {
      audioPreset: { maxBitrate: (a.bitrate_kbps || 128) * 1000 },
      dtx: !!a.dtx || state.prefs.ignoreSilence,
      red: a.fec !== false,
      forceStereo: a.channels === 2
    };
  }

  // ---------- microphone level ----------
  function meter(stream) {
    if (state.meter) { clearInterval(state.meter.timer); state.meter.source.disconnect(); state.meter = null; }
    if (!stream) { post({ event: 'micLevel', pct: 0 }); return; }
    var c = audioContext(), source = c.createMediaStreamSource(stream), analyser = c.createAnalyser();
    analyser.fftSize = 512;
    source.connect(analyser);
    var data = new Float32Array(analyser.fftSize), m = { source: source, peak: 0, sum: 0, count: 0 };
    m.timer = setInterval(function () {
      analyser.getFloatTimeDomainData(data);
      var p = 0;
      for (var i = 0; i < data.length; i++) p = Math.max(p, Math.abs(data[i]));
      var pct = Math.min(100, Math.round(p * 100));
      m.peak = Math.max(m.peak, pct);
      m.sum += pct;
      m.count++;
      post({ event: 'micLevel', pct: pct });
    }, 200);
    state.meter = m;
  }

  function micTrack(room) {
    var pub = room && room.localParticipant.getTrackPublication(LK.Track.Source.Microphone);
    return pub && pub.track ? pub.track : null;
  }

  // ---------- rooms ----------
  function sendRoster() {
    var r = state.room, list = [];
    if (r) {
      list.push(r.localParticipant);
      r.remoteParticipants.forEach(function (p) { list.push(p); });
    }
    post({ event: 'roster', participants: list.map(function (p) { return { id: p.identity, name: p.name || p.identity, speaking: !!p.isSpeaking }; }) });
  }

  function sendVideoCount() {
    post({ event: 'videoCount', count: document.querySelectorAll('#media video').length });
  }

  function attach(track, pub) {
    var el = track.attach();
    if (track.kind === 'audio') {
      if (track.setVolume) track.setVolume(state.voiceVolume);
      el.muted = state.remoteMuted || (state.musicMuted && pub && pub.trackName === 'music');
      if (state.outputId && el.setSinkId) el.setSinkId(state.outputId).catch(function () { });
    }
    document.getElementById('media').appendChild(el);
    if (track.kind === 'video') sendVideoCount();
  }

  async function connect(url, token, main) {
    var room = new LK.Room({ adaptiveStream: false, dynacast: false, webAudioMix: true });
    room.on(LK.RoomEvent.TrackSubscribed, function (track, pub) { attach(track, pub); });
    room.on(LK.RoomEvent.TrackUnsubscribed, function (track) {
      track.detach().forEach(function (el) { el.remove(); });
      sendVideoCount();
    });
    if (main) {
      [LK.RoomEvent.ParticipantConnected, LK.RoomEvent.ParticipantDisconnected, LK.RoomEvent.ActiveSpeakersChanged]
        .forEach(function (e) { room.on(e, sendRoster); });
      room.on(LK.RoomEvent.Reconnecting, function () { post({ event: 'reconnecting' }); });
      room.on(LK.RoomEvent.Reconnected, function () { post({ event: 'reconnected', mic: state.micOn }); });
      room.on(LK.RoomEvent.Disconnected, function () {
        if (state.room !== room) return;
        state.room = null; state.micOn = false; meter(null);
        if (!state.leaving) post({ event: 'disconnected' });
      });
      room.on(LK.RoomEvent.DataReceived, function (payload, participant) {
        try {
          var d = JSON.parse(new TextDecoder().decode(payload));
          if (d.type === 'sound') post({ event: 'soundReceived', name: d.name, from: participant ? (participant.name || participant.identity) : '' });
        } catch (e) { }
      });
    }
    await room.connect(url, token, { autoSubscribe: true });
    if (state.inputId) await room.switchActiveDevice('audioinput', state.inputId).catch(function () { });
    return room;
  }

  async function leaveMain() {
    var r = state.room;
    if (!r) return;
    state.leaving = true;
    try { await r.disconnect(); } finally { state.leaving = false; state.room = null; state.micOn = false; meter(null); sendRoster(); }
  }

  async function setMic(room, enabled) {
    await room.localParticipant.setMicrophoneEnabled(enabled, captureOptions(), publishOptions());
    if (room === state.room) {
      state.micOn = enabled;
      var t = micTrack(room);
      meter(enabled && t ? new MediaStream([t.mediaStreamTrack]) : null);
      post({ event: 'mic', mic: enabled });
    }
  }

  async function voiceStats() {
    var r = state.room;
    if (!r || r.state !== 'connected') return { connected: false };
    var t = micTrack(r);
    if (!state.micOn || !t || !t.sender) return { connected: true, micOn: false, kbps: 0, fmtp: '' };
    var first = await outbound(t.sender);
    await sleep(2000);
    var second = await outbound(t.sender);
    // bytes * 8 / milliseconds is kilobits per second.
    var kbps = first && second && second.t > first.t ? Math.round((second.bytes - first.bytes) * 8 / (second.t - first.t)) : 0;
    return { connected: true, micOn: true, kbps: kbps, fmtp: second ? second.fmtp : '' };
  }

  async function outbound(sender) {
    var report = await sender.getStats(), out = null, codecs = {};
    report.forEach(function (s) {
      if (s.type === 'outbound-rtp' && s.kind === 'audio') out = s;
      if (s.type === 'codec') codecs[s.id] = s;
    });
    if (!out) return null;
    var c = out.codecId ? codecs[out.codecId] : null;
    return { bytes: out.bytesSent, t: out.timestamp, fmtp: c && c.sdpFmtpLine ? c.sdpFmtpLine : '' };
  }

  function forRemoteAudio(fn) {
    [state.room, state.pttRoom].filter(Boolean).forEach(function (r) {
      r.remoteParticipants.forEach(function (p) {
        p.audioTrackPublications.forEach(function (pub) { if (pub.track) fn(pub.track, pub); });
      });
    });
  }

  // ---------- notes ----------
  function startRecorder(stream, bitrate, done) {
    var mime = MediaRecorder.isTypeSupported('audio/webm;codecs=opus') ? 'audio/webm;codecs=opus' : '';
    var rec = new MediaRecorder(stream, mime ? { mimeType: mime, audioBitsPerSecond: bitrate } : { audioBitsPerSecond: bitrate });
    var chunks = [], started = Date.now();
    rec.ondataavailable = function (e) { if (e.data && e.data.size) chunks.push(e.data); };
    rec.onstop = function () { done(new Blob(chunks, { type: rec.mimeType || 'audio/webm' }), (Date.now() - started) / 1000); };
    rec.start(250);
    return rec;
  }

  async function finishNote(blob, seconds) {
    if (blob.size === 0 || blob.size > NOTE_LIMIT || seconds < 0.5) { post({ event: 'recordingFailed', reason: 'size' }); return; }
    post({ event: 'noteRecorded', mime: blob.type, audio: await toBase64(blob), durationSec: Math.max(1, Math.round(seconds)), sizeBytes: blob.size });
  }

  async function recordStart(bitrate) {
    if (state.recorder) throw fail('busy', 'Já existe uma gravação em andamento.');
    var stream;
    try {
      stream = await navigator.mediaDevices.getUserMedia({ audio: Object.assign(captureOptions(), state.inputId ? { deviceId: { exact: state.inputId } } : {}) });
    } catch (e) { throw fail('microphone_denied', e.message); }
    meter(stream);
    state.recorder = startRecorder(stream, bitrate || state.prefs.bitrate, function (blob, seconds) {
      stream.getTracks().forEach(function (t) { t.stop(); });
      state.recorder = null;
      meter(null);
      finishNote(blob, seconds).catch(function () { post({ event: 'recordingFailed', reason: 'error' }); });
    });
  }

  function recordStop() {
    if (!state.recorder) throw fail('not_recording', 'Nenhuma gravação em andamento.');
    state.recorder.stop();
  }

  async function generateTestAudio(bitrate) {
    var c = audioContext(), dest = c.createMediaStreamDestination(), osc = c.createOscillator(), gain = c.createGain();
    osc.frequency.value = 440;
    gain.gain.value = 0.2;
    osc.connect(gain);
    gain.connect(dest);
    var rec = startRecorder(dest.stream, bitrate || state.prefs.bitrate, function (blob, seconds) {
      finishNote(blob, seconds).catch(function () { post({ event: 'recordingFailed', reason: 'error' }); });
    });
    osc.start();
    await sleep(2000);
    osc.stop();
    rec.stop();
  }

  // ---------- playback ----------
  function stopPlayback() {
    var p = state.playback;
    state.playback = null;
    if (p) { p.pause(); p.removeAttribute('src'); p.load(); }
  }

  async function playRecording(b64, mime, speed) {
    stopPlayback();
    var el = new Audio('data:' + (mime || 'audio/webm') + ';base64,' + b64);
    el.playbackRate = speed || 1;
    if (state.outputId && el.setSinkId) await el.setSinkId(state.outputId).catch(function () { });
    el.onended = function () { if (state.playback === el) { state.playback = null; post({ event: 'playbackEnded' }); } };
    state.playback = el;
    await el.play();
  }

  // ---------- effects ----------
  async function effectLoad(slot, b64) {
    if (!b64) { delete state.effects[slot]; return; }
    state.effects[slot] = await audioContext().decodeAudioData(fromBase64(b64));
  }

  async function effectPlay(slot, toRoom) {
    var buffer = state.effects[slot];
    if (!buffer) throw fail('effect_empty', 'Efeito ' + (slot + 1) + ' vazio.');
    effectStop();
    var c = audioContext(), src = c.createBufferSource();
    src.buffer = buffer;
    src.connect(c.destination);
    var e = { source: src, startedAt: c.currentTime, offset: 0, slot: slot, state: 'playing', published: null };
    if (toRoom && state.room) {
      var dest = c.createMediaStreamDestination();
      src.connect(dest);
      e.dest = dest;
      var track = new LK.LocalAudioTrack(dest.stream.getAudioTracks()[0]);
      e.published = track;
      await state.room.localParticipant.publishTrack(track, { name: 'effect' });
      var name = 'Efeito ' + (slot + 1);
      await state.room.localParticipant.publishData(new TextEncoder().encode(JSON.stringify({ type: 'sound', name: name })), { reliable: true });
    }
    src.onended = function () { if (state.effect === e && e.state === 'playing') finishEffect(e); };
    src.start();
    state.effect = e;
  }

  function finishEffect(e) {
    e.state = 'stopped';
    if (e.published && state.room) state.room.localParticipant.unpublishTrack(e.published).catch(function () { });
    if (state.effect === e) state.effect = null;
  }

  function effectStop() {
    var e = state.effect;
    if (!e) return;
    e.state = 'stopped';
    try { e.source.stop(); } catch (x) { }
    finishEffect(e);
  }

  function effectControl(command) {
    var e = state.effect;
    if (!e) return 'none';
    if (command === 'stop') { effectStop(); return 'stopped'; }
    if (command === 'toggle') command = e.state === 'playing' ? 'pause' : 'resume';
    if (command === 'pause' && e.state === 'playing') {
      e.offset += audioContext().currentTime - e.startedAt;
      e.state = 'paused';
      e.source.stop();
    } else if (command === 'resume' && e.state === 'paused') {
      var c = audioContext(), src = c.createBufferSource();
      src.buffer = state.effects[e.slot];
      src.connect(c.destination);
      if (e.dest) src.connect(e.dest);
      src.onended = e.source.onended;
      e.source = src;
      e.startedAt = c.currentTime;
      e.state = 'playing';
      src.start(0, e.offset);
    }
    return e.state;
  }

  // ---------- devices ----------
  async function listDevices() {
    var probe = await navigator.mediaDevices.getUserMedia({ audio: true }).catch(function () { return null; });
    var all = await navigator.mediaDevices.enumerateDevices();
    if (probe) probe.getTracks().forEach(function (t) { t.stop(); });
    function pick(kind) {
      return all.filter(function (d) { return d.kind === kind && d.deviceId !== 'default' && d.deviceId !== 'communications'; })
        .map(function (d, i) { return { id: d.deviceId, label: d.label || ('Dispositivo ' + (i + 1)) }; });
    }
    return { inputs: pick('audioinput'), outputs: pick('audiooutput') };
  }

  async function setDevices(inputId, outputId) {
    state.inputId = inputId || '';
    state.outputId = outputId || '';
    var rooms = [state.room, state.pttRoom].filter(Boolean);
    for (var i = 0; i < rooms.length; i++) {
      await rooms[i].switchActiveDevice('audioinput', state.inputId || 'default');
      await rooms[i].switchActiveDevice('audiooutput', state.outputId || 'default');
    }
    if (state.outputId || ctx) {
      document.querySelectorAll('#media audio').forEach(function (el) { if (el.setSinkId) el.setSinkId(state.outputId).catch(function () { }); });
      audioContext();
    }
  }

  async function testSpeaker(outputId) {
    var previous = state.outputId;
    if (outputId) state.outputId = outputId;
    try {
      var c = audioContext(), o = c.createOscillator(), g = c.createGain();
      o.frequency.value = 660;
      g.gain.value = 0.25;
      o.connect(g);
      g.connect(c.destination);
      o.start();
      await sleep(800);
      o.stop();
    } finally { state.outputId = previous; }
  }

  async function testMicrophone(inputId, outputId, durationMs, measureOnly) {
    var stream = await navigator.mediaDevices.getUserMedia({ audio: inputId ? { deviceId: { exact: inputId } } : true })
      .catch(function (e) { throw fail('microphone_denied', e.message); });
    meter(stream);
    var peak = 0, avg = 0;
    var blob = await new Promise(function (resolve) {
      var rec = startRecorder(stream, 64000, function (b) { resolve(b); });
      setTimeout(function () {
        var m = state.meter;
        if (m) { peak = m.peak; avg = m.count ? Math.round(m.sum / m.count) : 0; }
        rec.stop();
      }, durationMs || 3000);
    });
    stream.getTracks().forEach(function (t) { t.stop(); });
    meter(null);
    var result = { peak: peak, avg: avg, db: avg > 0 ? 20 * Math.log10(avg / 100) : -90, seconds: (durationMs || 3000) / 1000 };
    if (measureOnly) return result;
    var el = new Audio(URL.createObjectURL(blob));
    if (outputId && el.setSinkId) await el.setSinkId(outputId).catch(function () { });
    await el.play();
    await new Promise(function (r) { el.onended = r; });
    return result;
  }

  // ---------- conversion ----------
  function wav(buffer, mulaw) {
    var ch = buffer.getChannelData(0), n = ch.length, bytesPer = mulaw ? 1 : 2;
    var out = new DataView(new ArrayBuffer(44 + n * bytesPer));
    function str(o, t) { for (var i = 0; i < t.length; i++) out.setUint8(o + i, t.charCodeAt(i)); }
    str(0, 'RIFF'); out.setUint32(4, 36 + n * bytesPer, true); str(8, 'WAVEfmt ');
    out.setUint32(16, 16, true); out.setUint16(20, mulaw ? 7 : 1, true); out.setUint16(22, 1, true);
    out.setUint32(24, buffer.sampleRate, true); out.setUint32(28, buffer.sampleRate * bytesPer, true);
    out.setUint16(32, bytesPer, true); out.setUint16(34, bytesPer * 8, true); str(36, 'data'); out.setUint32(40, n * bytesPer, true);
    for (var i = 0; i < n; i++) {
      var v = Math.max(-1, Math.min(1, ch[i]));
      if (mulaw) out.setUint8(44 + i, muLaw(Math.round(v * 32767)));
      else out.setInt16(44 + i * 2, Math.round(v * 32767), true);
    }
    return new Blob([out.buffer], { type: 'audio/wav' });
  }

  function muLaw(sample) {
    var sign = sample < 0 ? 0x80 : 0, exponent = 7;
    sample = Math.min(32635, Math.abs(sample)) + 132;
    for (var mask = 0x4000; (sample & mask) === 0 && exponent > 0; exponent--, mask >>= 1) { }
    return ~(sign | (exponent << 4) | ((sample >> (exponent + 3)) & 0x0f)) & 0xff;
  }

  function pcm16(buffer) {
    var ch = buffer.getChannelData(0), out = new Int16Array(ch.length);
    for (var i = 0; i < ch.length; i++) out[i] = Math.round(Math.max(-1, Math.min(1, ch[i])) * 32767);
    return out;
  }

  function mp3(buffer) {
    var pcm = pcm16(buffer), enc = new window.lamejs.Mp3Encoder(1, buffer.sampleRate, 128), parts = [];
    for (var i = 0; i < pcm.length; i += 1152) parts.push(enc.encodeBuffer(pcm.subarray(i, i + 1152)));
    parts.push(enc.flush());
    return new Blob(parts, { type: 'audio/mpeg' });
  }

  function sat(v) { return Math.max(-32768, Math.min(32767, v)); }
  function bits(n) { var e = 0; while (n >> e) e++; return e; }

  // G.722 at 64 kbit/s (ITU-T G.722): the transmit QMF splits 16 kHz samples into two 8 kHz sub-bands,
  // each coded by ADPCM (6 bits for the lower, 2 for the higher); one byte per pair of samples.
  var QMF = [3, -11, -11, 53, 12, -156, 32, 362, -210, -805, 951, 3876, 3876, 951, -805, -210, 362, 32, -156, 12, 53, -11, -11, 3];
  var Q6 = [0, 35, 72, 110, 150, 190, 233, 276, 323, 370, 422, 473, 530, 587, 650, 714, 786, 858, 940, 1023, 1121, 1219, 1339, 1458, 1612, 1765, 1980, 2195, 2557, 2919];
  var QM4 = [0, -20456, -12896, -8968, -6288, -4240, -2584, -1200, 20456, 12896, 8968, 6288, 4240, 2584, 1200, 0];
  var WL = [-60, -30, 58, 172, 334, 538, 1198, 3042], RL42 = [0, 7, 6, 5, 4, 3, 2, 1, 7, 6, 5, 4, 3, 2, 1, 0];
  var QM2 = [-7408, -1616, 7408, 1616], WH = [0, -214, 798], RH2 = [2, 1, 2, 1];
  var ILB = [2048, 2093, 2139, 2186, 2233, 2282, 2332, 2383, 2435, 2489, 2543, 2599, 2656, 2714, 2774, 2834,
    2896, 2960, 3025, 3091, 3158, 3228, 3298, 3371, 3444, 3520, 3597, 3676, 3756, 3838, 3922, 4008];

  function subband(det) { return { det: det, nb: 0, s: 0, sz: 0, a: [0, 0, 0], r: [0, 0, 0], p: [0, 0, 0], b: [0, 0, 0, 0, 0, 0, 0], d: [0, 0, 0, 0, 0, 0, 0] }; }

  // LOGSCL/LOGSCH and SCALEL/SCALEH: the log scale factor and the quantizer scale.
  function subbandScale(band, w, limit, shift) {
    band.nb = Math.max(0, Math.min(limit, ((band.nb * 32512) >> 15) + w));
    var m = ILB[(band.nb >> 6) & 31], wd = shift - (band.nb >> 11);
    band.det = (wd < 0 ? m << -wd : m >> wd) << 2;
  }

  // Block 4 (RECONS, PARREC, UPPOL2, UPPOL1, UPZERO, DELAYA, FILTEP, FILTEZ, PREDIC): the sub-band's
  // pole-zero predictor, adapted to the quantized difference dq.
  function subbandPredict(band, dq) {
    var a = band.a, b = band.b, d = band.d, r = sat(band.s + dq), p = sat(dq + band.sz), i;
    var same1 = (p < 0) === (band.p[1] < 0), same2 = (p < 0) === (band.p[2] < 0), wd = sat(a[1] * 4);
    wd = Math.min(32767, same1 ? -wd : wd);
    var a2 = Math.max(-12288, Math.min(12288, (wd >> 7) + (same2 ? 128 : -128) + ((a[2] * 32512) >> 15)));
    var a1 = sat((same1 ? 192 : -192) + ((a[1] * 32640) >> 15)), lim = 15360 - a2;
    for (i = 6; i > 0; i--) b[i] = sat((dq === 0 ? 0 : (d[i] < 0) === (dq < 0) ? 128 : -128) + ((b[i] * 32640) >> 15));
    for (i = 6; i > 1; i--) d[i] = d[i - 1];
    d[1] = dq;
    band.r = [0, r, band.r[1]];
    band.p = [0, p, band.p[1]];
    band.a = a = [0, Math.max(-lim, Math.min(lim, a1)), a2];
    band.sz = 0;
    for (i = 1; i < 7; i++) band.sz += (b[i] * sat(d[i] * 2)) >> 15;
    band.sz = sat(band.sz);
    band.s = sat(sat(((a[1] * sat(band.r[1] * 2)) >> 15) + ((a[2] * sat(band.r[2] * 2)) >> 15)) + band.sz);
  }

  function g722(buffer) {
    var pcm = pcm16(buffer), out = new Uint8Array(pcm.length >> 1), x = new Array(24).fill(0);
    var low = subband(32), high = subband(8);
    for (var n = 0; n < out.length; n++) {
      x.unshift(pcm[2 * n + 1], pcm[2 * n]);
      x.length = 24;
      var xa = 0, xb = 0, i;
      for (i = 0; i < 24; i += 2) { xa += QMF[i] * x[i]; xb += QMF[i + 1] * x[i + 1]; }
      // Lower sub-band (SUBTL, QUANTL, INVQAL, LOGSCL, SCALEL): of the 30 levels' codes, the positive are
      // 61 down to 32 and the negative 63, 62, then 31 down to 4; the predictor gets the 4-bit truncation.
      var el = sat(((xa + xb) >> 14) - low.s), wl = el < 0 ? -(el + 1) : el;
      for (i = 1; i < 30 && wl >= (Q6[i] * low.det) >> 12; i++) { }
      var il = el >= 0 ? 62 - i : i < 3 ? 64 - i : 34 - i, dl = (low.det * QM4[il >> 2]) >> 15;
      subbandScale(low, WL[RL42[il >> 2]], 18432, 8);
      subbandPredict(low, dl);
      // Higher sub-band (SUBTH, QUANTH, INVQAH, LOGSCH, SCALEH).
      var eh = sat(((xa - xb) >> 14) - high.s), wh = eh < 0 ? -(eh + 1) : eh;
      var ih = wh >= (564 * high.det) >> 12 ? (eh < 0 ? 0 : 2) : (eh < 0 ? 1 : 3), dh = (high.det * QM2[ih]) >> 15;
      subbandScale(high, WH[RH2[ih]], 22528, 10);
      subbandPredict(high, dh);
      out[n] = (ih << 6) | il;
    }
    return new Blob([out], { type: 'audio/G722' });
  }

  // G.726 at 32 kbit/s (ITU-T G.726): 4-bit ADPCM of 8 kHz samples, with the adaptive quantizer, the
  // scale factor's speed control and the two-pole, six-zero predictor; two codes a byte, the first low.
  var QTAB = [-124, 80, 178, 246, 300, 349, 400], DQLN = [-2048, 4, 135, 213, 273, 323, 373, 425];
  var WI = [-12, 18, 41, 64, 112, 198, 355, 1122], FI = [0, 0, 0, 1, 1, 1, 3, 7];

  // FLOATA/FLOATB: sign, 4-bit exponent and 6-bit mantissa in one number.
  function float11(mag, neg) { var e = bits(mag); return (neg ? 1024 : 0) + (e << 6) + (mag ? (mag << 6) >> e : 32); }

  // FMULT: a predictor coefficient times a value in float11 form.
  function fmult(an, f) {
    var g = float11(an < 0 ? -(an >> 2) & 8191 : an >> 2, an < 0);
    var e = ((g >> 6) & 15) + ((f >> 6) & 15), m = (((g & 63) * (f & 63) + 48) >> 4) << 7;
    var w = e <= 26 ? m >> (26 - e) : (m << (e - 26)) & 32767;
    return (g >> 10) !== (f >> 10) ? -w : w;
  }

  function g726(buffer) {
    var pcm = pcm16(buffer), out = new Uint8Array((pcm.length + 1) >> 1), i;
    var yl = 34816, yu = 544, dms = 0, dml = 0, ap = 0, td = false, a = [0, 0], b = [0, 0, 0, 0, 0, 0];
    var dqs = [32, 32, 32, 32, 32, 32], srs = [32, 32], pk = [false, false];
    for (var n = 0; n < pcm.length; n++) {
      // FMULT, ACCUM, LIMA, MIX: the signal estimate and the quantizer scale factor.
      var sezi = 0;
      for (i = 0; i < 6; i++) sezi += fmult(b[i], dqs[i]);
      var sez = sezi >> 1, se = (sezi + fmult(a[0], srs[0]) + fmult(a[1], srs[1])) >> 1;
      var al = ap >= 256 ? 64 : ap >> 2, dif = yu - (yl >> 6);
      var y = (yl >> 6) + (dif < 0 ? -((-dif * al) >> 6) : (dif * al) >> 6);
      // LOG, SUBTB, QUAN: the difference's log, less the scale, against the decision levels.
      var d = (pcm[n] >> 2) - se, dm = Math.abs(d), ex = Math.max(0, bits(dm) - 1), mag = 0;
      var dln = (ex << 7) + (((dm << 7) >> ex) & 127) - (y >> 2);
      while (mag < 7 && dln >= QTAB[mag]) mag++;
      var code = d < 0 ? 15 - mag : mag || 15, neg = code > 7, im = neg ? 15 - code : code;
      out[n >> 1] |= code << (n & 1 ? 4 : 0);
      // RECONST, ADDA, ANTILOG, ADDB, ADDC: the quantized difference and the reconstructed signal.
      var dql = DQLN[im] + (y >> 2), dqm = dql < 0 ? 0 : ((128 + (dql & 127)) << 7) >> (14 - ((dql >> 7) & 15));
      var dq = neg ? -dqm : dqm, sr = se + dq, dqsez = sez + dq, pk0 = dqsez < 0;
      // TRANS, then the scale factor (FUNCTW, FILTD, LIMB, FILTE).
      var thr = (yl >> 15) > 9 ? 31 << 10 : (32 + ((yl >> 10) & 31)) << (yl >> 15);
      var tr = td && dqm > (thr + (thr >> 1)) >> 1;
      yu = Math.max(544, Math.min(5120, y + (((WI[im] << 5) - y) >> 5)));
      yl += yu + ((-yl) >> 6);
      // UPA2, LIMC, UPA1, LIMD, UPB; all reset on a transition (TRIGB).
      if (tr) { a = [0, 0]; b = [0, 0, 0, 0, 0, 0]; } else {
        var pks1 = pk0 !== pk[0], fa = Math.max(-8191, Math.min(8191, a[0])) * (pks1 ? 4 : -4);
        var a2 = a[1] - (a[1] >> 7) + (dqsez === 0 ? 0 : ((pk0 !== pk[1] ? -16384 : 16384) + fa) >> 7);
        a2 = Math.max(-12288, Math.min(12288, a2));
        var a1 = a[0] - (a[0] >> 8) + (dqsez === 0 ? 0 : pks1 ? -192 : 192);
        a = [Math.max(a2 - 15360, Math.min(15360 - a2, a1)), a2];
        for (i = 0; i < 6; i++) b[i] = (b[i] + (dqm === 0 ? 0 : neg === (dqs[i] >= 1024) ? 128 : -128) - (b[i] >> 8)) << 16 >> 16;
      }
      // DELAY, FLOATA, FLOATB, TONE, then the speed control (FUNCTF, FILTA, FILTB, SUBTC, FILTC, TRIGB).
      dqs.unshift(float11(dqm, neg));
      dqs.pop();
      srs = [float11(sr < 0 ? -sr & 32767 : sr, sr < 0), srs[0]];
      pk = [pk0, pk[0]];
      td = !tr && a[1] < -11776;
      dms += ((FI[im] << 9) - dms) >> 5;
      dml += ((FI[im] << 11) - dml) >> 7;
      ap = tr ? 256 : ap + (((y < 1536 || td || Math.abs((dms << 2) - dml) >= dml >> 3 ? 512 : 0) - ap) >> 4);
    }
    return new Blob([out], { type: 'audio/G726-32' });
  }

  async function resample(buffer, rate) {
    var off = new OfflineAudioContext(1, Math.ceil(buffer.duration * rate), rate), src = off.createBufferSource();
    src.buffer = buffer;
    src.connect(off.destination);
    src.start();
    return off.startRendering();
  }

  function waveform(buffer) {
    var canvas = document.createElement('canvas'), g = canvas.getContext('2d'), ch = buffer.getChannelData(0);
    canvas.width = 1200; canvas.height = 240;
    g.fillStyle = '#ffffff'; g.fillRect(0, 0, 1200, 240); g.fillStyle = '#003399';
    var step = Math.max(1, Math.floor(ch.length / 1200));
    for (var x = 0; x < 1200; x++) {
      var p = 0;
      for (var i = x * step; i < Math.min(ch.length, (x + 1) * step); i++) p = Math.max(p, Math.abs(ch[i]));
      g.fillRect(x, 120 - p * 118, 1, Math.max(1, p * 236));
    }
    return new Promise(function (r) { canvas.toBlob(r, 'image/png'); });
  }

  async function recordBuffer(buffer, mime) {
    var c = audioContext(), dest = c.createMediaStreamDestination(), src = c.createBufferSource();
    src.buffer = buffer;
    src.connect(dest);
    var blob = await new Promise(function (resolve) {
      var rec = new MediaRecorder(dest.stream, { mimeType: mime, audioBitsPerSecond: state.prefs.bitrate });
      var chunks = [];
      rec.ondataavailable = function (e) { if (e.data.size) chunks.push(e.data); };
      rec.onstop = function () { resolve(new Blob(chunks, { type: mime })); };
      src.onended = function () { rec.stop(); };
      rec.start(250);
      src.start();
    });
    return blob;
  }

  async function convertAudio(b64, format) {
    var buffer = await audioContext().decodeAudioData(fromBase64(b64));
    var blob;
    if (format === 'wav') blob = wav(buffer, false);
    else if (format === 'g711') blob = wav(await resample(buffer, 8000), true);
    else if (format === 'png') blob = await waveform(buffer);
    else if (format === 'mp3' && window.lamejs) blob = mp3(await resample(buffer, 44100));
    else if (format === 'g722') blob = g722(await resample(buffer, 16000));
    else if (format === 'g726') blob = g726(await resample(buffer, 8000));
    else if ((format === 'webm' || format === 'opus') && MediaRecorder.isTypeSupported('audio/webm;codecs=opus')) blob = await recordBuffer(buffer, 'audio/webm;codecs=opus');
    else if (format === 'ogg' && MediaRecorder.isTypeSupported('audio/ogg;codecs=opus')) blob = await recordBuffer(buffer, 'audio/ogg;codecs=opus');
    else throw fail('format_unsupported', 'Formato não suportado para conversão: ' + format);
    return { audio: await toBase64(blob), mime: blob.type };
  }

  // ---------- camera ----------
  async function setCamera(enabled) {
    if (!state.room) throw fail('not_connected', 'Sem conexão de voz.');
    var pub = await state.room.localParticipant.setCameraEnabled(enabled);
    var local = document.getElementById('local-video');
    if (local) local.remove();
    if (enabled && pub && pub.track) {
      var el = pub.track.attach();
      el.id = 'local-video';
      document.getElementById('media').appendChild(el);
    }
    sendVideoCount();
  }

  // ---------- commands ----------
  var actions = {
    setAudioPrefs: function (m) {
      state.prefs = { earconsEnabled: !!m.earconsEnabled, earconVolume: Number(m.earconVolume), bitrate: Number(m.bitrate), ignoreSilence: !!m.ignoreSilence };
    },
    earcon: function (m) { earcon(m.name, m.outputDeviceId); },
    voiceVolume: function (m) {
      state.voiceVolume = Math.max(0, Math.min(2, Number(m.volume)));
      forRemoteAudio(function (t) { if (t.setVolume) t.setVolume(state.voiceVolume); });
    },
    muteRemote: function (m) {
      state.remoteMuted = !!m.muted;
      forRemoteAudio(function (t, pub) {
        t.attachedElements.forEach(function (el) { el.muted = state.remoteMuted || (state.musicMuted && pub.trackName === 'music'); });
      });
    },
    whisper: async function (m) {
      if (!state.room) throw fail('not_connected', 'Sem conexão de voz.');
      var targets = m.targets || [];
      // Only the chosen people may subscribe to this client's tracks; none chosen is everyone.
      state.room.localParticipant.setTrackSubscriptionPermissions(targets.length === 0,
        targets.map(function (id) { return { participantIdentity: id, allowAll: true }; }));
    },
    convertAudio: function (m) { return convertAudio(m.audio, String(m.format || '').toLowerCase()); },
    roomMusicMute: function (m) {
      state.musicMuted = !!m.muted;
      if (state.room) state.room.remoteParticipants.forEach(function (p) {
        p.audioTrackPublications.forEach(function (pub) {
          if (pub.trackName === 'music' && pub.track) pub.track.attachedElements.forEach(function (el) { el.muted = state.musicMuted; });
        });
      });
    },
    join: async function (m) {
      await leaveMain();
      state.musicMuted = !!m.musicMuted;
      state.roomAudio = m.audio || null;
      state.room = await connect(m.url, m.token, true);
      sendRoster();
    },
    roomAudio: async function (m) {
      state.roomAudio = m.audio || null;
      if (state.room && state.micOn) { await setMic(state.room, false); await setMic(state.room, true); }
    },
    voiceStats: voiceStats,
    leave: leaveMain,
    mic: async function (m) {
      if (!state.room) throw fail('not_connected', 'Sem conexão de voz.');
      await setMic(state.room, !!m.enabled);
    },
    pttJoin: async function (m) {
      if (state.pttRoom) await state.pttRoom.disconnect();
      state.pttRoom = await connect(m.url, m.token, false);
      if (m.publish) await state.pttRoom.localParticipant.setMicrophoneEnabled(true, captureOptions(), publishOptions());
    },
    pttSetMic: async function (m) {
      var room = m.usePttRoom ? state.pttRoom : state.room;
      if (!room) throw fail('not_connected', 'Sem conexão de voz.');
      await setMic(room, !!m.enabled);
    },
    pttLeave: async function () {
      var r = state.pttRoom;
      state.pttRoom = null;
      if (r) await r.disconnect();
    },
    effectLoad: function (m) { return effectLoad(m.slot, m.audio); },
    effectPlay: function (m) { return effectPlay(m.slot, !!m.toRoom); },
    effectControl: function (m) { return { state: effectControl(m.command) }; },
    effectStop: function () { effectStop(); },
    camera: function (m) { return setCamera(!!m.enabled); },
    recordStart: function (m) { return recordStart(Number(m.bitrate)); },
    recordStop: recordStop,
    generateTestAudio: function (m) { return generateTestAudio(Number(m.bitrate)); },
    playRecording: function (m) { return playRecording(m.audio, m.mime, Number(m.speed)); },
    setPlaybackSpeed: function (m) { if (state.playback) state.playback.playbackRate = Number(m.speed) || 1; },
    stopPlayback: stopPlayback,
    listDevices: listDevices,
    setDevices: function (m) { return setDevices(m.inputDeviceId, m.outputDeviceId); },
    testSpeaker: function (m) { return testSpeaker(m.outputDeviceId); },
    testMicrophone: function (m) { return testMicrophone(m.inputDeviceId, m.outputDeviceId, Number(m.durationMs) || 0, !!m.measure); }
  };

  async function handle(m) {
    var reply = { event: 'done', id: m.id, ok: true };
    try {
      var fn = actions[m.action];
      if (!fn) throw fail('unknown_action', m.action);
      var result = await fn(m);
      if (result && typeof result === 'object') Object.keys(result).forEach(function (k) { reply[k] = result[k]; });
    } catch (e) {
      reply.ok = false;
      reply.reason = e.reason || 'error';
      reply.message = e.message || String(e);
    }
    post(reply);
  }

  // ---------- the page's own object, for scripts the app runs directly ----------
  window.__quaronia = {
    get captureStatus() {
      var t = micTrack(state.room), settings = t ? t.mediaStreamTrack.getSettings() : {};
      return {
        applied: !!(t && state.micOn), playing: !!state.playback, playback: {},
        audio: { sampleRate: settings.sampleRate || 0 },
        pipelineApplication: (state.roomAudio && state.roomAudio.application) || 'voip'
      };
    },
    get peer() {
      var r = state.room;
      if (!r) return null;
      return {
        getSenders: function () { var t = micTrack(r); return t && t.sender ? [t.sender] : []; },
        getReceivers: function () {
          var list = [];
          r.remoteParticipants.forEach(function (p) {
            p.audioTrackPublications.forEach(function (pub) { if (pub.track && pub.track.receiver) list.push(pub.track.receiver); });
          });
          return list;
        }
      };
    },
    get applied() { var o = publishOptions(); return { bitrate: o.audioPreset.maxBitrate, dtx: o.dtx }; },
    enableVideo: function () { return setCamera(true); },
    setVideoEnabled: function (on) { return setCamera(!!on); },
    stop: async function () { effectStop(); stopPlayback(); if (state.recorder) state.recorder.stop(); await actions.pttLeave(); await leaveMain(); },
    startRecording: function () {
      var c = audioContext(), dest = c.createMediaStreamDestination();
      document.querySelectorAll('#media audio').forEach(function (el) { if (el.srcObject) c.createMediaStreamSource(el.srcObject).connect(dest); });
      var t = micTrack(state.room);
      if (t) c.createMediaStreamSource(new MediaStream([t.mediaStreamTrack])).connect(dest);
      var finished = new Promise(function (resolve) {
        state.callRecorder = startRecorder(dest.stream, state.prefs.bitrate, function (blob) { resolve(blob); });
      });
      state.callRecorder.finished = finished;
    },
    stopRecording: async function () {
      var rec = state.callRecorder;
      state.callRecorder = null;
      if (!rec) return null;
      rec.stop();
      var blob = await rec.finished;
      if (!blob.size) return null;
      return 'data:' + blob.type + ';base64,' + await toBase64(blob);
    }
  };

  if (host) host.addEventListener('message', function (e) { handle(e.data); });
  var opus = window.MediaRecorder && MediaRecorder.isTypeSupported('audio/webm;codecs=opus');
  post({ event: 'ready', codec: opus ? 'Opus (WebM)' : 'WebM', livekitLoaded: !!LK });
})();
