// The page's second half: filling in forms (spelling, voice typing, the field's own font),
// digital signatures, the AI assistant, and the AI apps that work with Eldano PDF.
import {
  $, on, send, ask, byId, typed, waitFor, notice, docs, state, changed, save, base64, failedWords, pdfjs, actions,
} from './app.js';

const { PDFDocument, PDFTextField, PDFName } = window.PDFLib;
const fromBase64 = (s) => Uint8Array.from(atob(s), (c) => c.charCodeAt(0));
const lang = navigator.language || 'en-US';

function need() {
  if (!state.shown) notice('Open a document first.', 'error', 'need');
  return state.shown;
}

// ------------------------------------------------------------------ forms

let form = null;    // { doc, pdf, fields: [{ field, input }] }
let lastInput = null;

async function fill() {
  const doc = need();
  if (!doc) return;
  const pdf = await PDFDocument.load(doc.bytes);
  const fields = pdf.getForm().getFields().filter((f) => f instanceof PDFTextField);
  const box = $('#fields');
  box.replaceChildren();
  form = { doc, pdf, fields: [] };
  if (!fields.length) box.textContent = 'This document has no text fields to fill in.';
  for (const field of fields) {
    const label = document.createElement('label');
    const input = document.createElement('input');
    input.value = field.getText() || '';
    input.onfocus = () => { lastInput = input; };
    const suggest = document.createElement('div');
    suggest.className = 'suggest';
    label.append(field.getName(), input, suggest);
    box.append(label);
    form.fields.push({ field, input, suggest });
  }
  $('#fillDlg').showModal();
}

async function spell() {
  if (!form?.fields.length) return;
  const m = await ask('spell', { lang, texts: form.fields.map((f) => f.input.value) }, byId('spell'));
  if (m.error) { notice(m.error, 'error'); return; }
  form.fields.forEach((f, i) => {
    f.suggest.replaceChildren();
    const text = f.input.value;
    for (const issue of m.results[i]) {
      const word = text.substr(issue.start, issue.length);
      const line = document.createElement('div');
      line.append(`“${word}”: `);
      for (const s of issue.suggestions) {
        const b = document.createElement('button');
        b.textContent = s;
        b.onclick = () => {
          const v = f.input.value;
          f.input.value = v.slice(0, issue.start) + s + v.slice(issue.start + issue.length);
          // The mistakes after this one move by as much as the fix changed the text's length.
          for (const later of m.results[i]) if (later.start > issue.start) later.start += s.length - issue.length;
          line.remove();
        };
        line.append(b);
      }
      if (!issue.suggestions.length) line.append('no suggestions');
      f.suggest.append(line);
    }
  });
}

/** The font the field's own text is set in: its family and style, or the nearest PDF base font. */
function fontsFor(pdf, field) {
  const da = field.acroField.getDefaultAppearance() || '';
  const resource = /\/([^\s/]+)\s+[\d.]+\s+Tf/.exec(da)?.[1];
  const dr = pdf.catalog.getAcroForm()?.dict.lookup(PDFName.of('DR'));
  const font = resource && dr?.lookup(PDFName.of('Font'))?.lookup(PDFName.of(resource));
  const base = (font?.lookup(PDFName.of('BaseFont'))?.decodeText?.() || font?.lookup(PDFName.of('BaseFont'))?.asString?.() || 'Helvetica')
    .replace(/^\//, '').replace(/^[A-Z]{6}\+/, '');
  const style = /bold/i.test(base) ? (/italic|oblique/i.test(base) ? 'bolditalic' : 'bold') : /italic|oblique/i.test(base) ? 'italic' : '';
  const family = base.split(/[-,]/)[0].replace(/(PSMT|MT|PS)$/, '').replace(/([a-z])([A-Z])/g, '$1 $2');
  const kind = /courier|mono|consol/i.test(family) ? 'mono' : /times|serif|garamond|georgia|roman/i.test(family) ? 'serif' : 'sans';
  const alias = kind + (style ? '-' + style : '');
  return /^(Helvetica|Times|Courier|Helv|Zapf|Symbol)/i.test(family) ? [alias] : [`family:${family}:${style}`, alias];
}

export async function fontBytes(names) {
  for (const name of names) {
    const m = await ask('font', { name }, (r) => r.type === 'font' && r.name === name);
    if (m.url) return new Uint8Array(await (await fetch(m.url)).arrayBuffer());
  }
  return null;
}

/**
 * Embeds a font the window handed over. From a collection (.ttc) it is the face whose full name is
 * the field's family and style, as the window's lookup matched them; pdf-lib embeds only a face.
 */
function embedFont(pdf, bytes, name) {
  const faces = String.fromCharCode(...bytes.subarray(0, 4)) === 'ttcf' && window.fontkit.create(bytes).fonts;
  if (!faces) return pdf.embedFont(bytes, { subset: true });
  const [, family = '', style = ''] = name.split(':');
  const want = (family + ({ bold: ' Bold', italic: ' Italic', bolditalic: ' Bold Italic' }[style] || '')).toLowerCase();
  const face = faces.find((f) => [want, want + ' regular'].includes(f.fullName?.toLowerCase())) || faces[0];
  pdf.registerFontkit({ create: (data) => window.fontkit.create(data, face.postscriptName) });
  return pdf.embedFont(bytes, { subset: true }).finally(() => pdf.registerFontkit(window.fontkit));
}

async function applyFields() {
  if (!form) return;
  const { doc, pdf } = form;
  pdf.registerFontkit(window.fontkit);
  const embedded = {};
  for (const { field, input } of form.fields) {
    if ((field.getText() || '') === input.value) continue;
    try {
      field.setText(input.value);
      const names = fontsFor(pdf, field);
      embedded[names[0]] ??= await fontBytes(names).then((b) => (b ? embedFont(pdf, b, names[0]) : null));
      if (embedded[names[0]]) field.updateAppearances(embedded[names[0]]);
    } catch (err) {
      notice(`${field.getName()}: ${err.message}`, 'error');
    }
  }
  changed(doc, await pdf.save());
  $('#fillDlg').close();
}

// Voice typing: a recording at 16 kHz, mono, sent as WAV for the window to turn into text.
let voice = { ready: false };
let recording = null;

on('voiceStatus', (m) => {
  voice = m;
  $('#voiceState').textContent = m.error ? 'Voice typing could not be set up: ' + m.error
    : m.ready ? 'Voice typing is ready: click into a field, then Voice typing.' : '';
});
on('voiceProgress', (m) => {
  $('#voiceState').textContent = `Downloading the ${m.what}: ${m.pct >= 0 ? m.pct + ' %' : m.mb + ' MB'}`;
});

function wav(samples, rate) {
  const out = new DataView(new ArrayBuffer(44 + samples.length * 2));
  const text = (at, s) => [...s].forEach((c, i) => out.setUint8(at + i, c.charCodeAt(0)));
  text(0, 'RIFF'); out.setUint32(4, 36 + samples.length * 2, true); text(8, 'WAVE');
  text(12, 'fmt '); out.setUint32(16, 16, true); out.setUint16(20, 1, true); out.setUint16(22, 1, true);
  out.setUint32(24, rate, true); out.setUint32(28, rate * 2, true); out.setUint16(32, 2, true); out.setUint16(34, 16, true);
  text(36, 'data'); out.setUint32(40, samples.length * 2, true);
  samples.forEach((v, i) => out.setInt16(44 + i * 2, Math.max(-1, Math.min(1, v)) * 0x7fff, true));
  return new Uint8Array(out.buffer);
}

async function voiceTyping() {
  if (!voice.ready) {
    const mb = voice.models?.base;
    if (confirm(`Voice typing works on this PC, without sending your voice anywhere. It needs a one-time download${mb ? ` of about ${mb} MB` : ''}. Download it now?`))
      send('voiceSetup', { model: 'base' });
    return;
  }
  if (recording) {
    const { stream, context, chunks, input } = recording;
    recording = null;
    stream.getTracks().forEach((t) => t.stop());
    await context.close();
    const samples = new Float32Array(chunks.reduce((n, c) => n + c.length, 0));
    chunks.reduce((at, c) => (samples.set(c, at), at + c.length), 0);
    $('#voiceState').textContent = 'Turning your words into text…';
    const m = await ask('transcribe', { data: base64(wav(samples, 16000)), lang: lang.slice(0, 2) }, byId('transcribed'));
    $('#voiceState').textContent = m.error || '';
    if (m.text && input) input.value = (input.value ? input.value + ' ' : '') + m.text;
    return;
  }
  const stream = await navigator.mediaDevices.getUserMedia({ audio: true });
  const context = new AudioContext({ sampleRate: 16000 });
  const source = context.createMediaStreamSource(stream);
  const node = context.createScriptProcessor(4096, 1, 1);
  recording = { stream, context, chunks: [], input: lastInput };
  node.onaudioprocess = (e) => recording?.chunks.push(new Float32Array(e.inputBuffer.getChannelData(0)));
  source.connect(node);
  node.connect(context.destination);
  $('#voiceState').textContent = 'Listening… click Voice typing again to stop.';
}

// ------------------------------------------------------------------ signatures

let chosen = null;
let pfxPath = null;

async function signatures() {
  $('#tsa').value = localStorage.getItem('tsa') || '';
  $('#sigMessage').textContent = '';
  $('#sigDlg').showModal();
  send('sigList');
}

on('sigList', (m) => {
  const box = $('#ids');
  box.replaceChildren();
  if (!m.ids.length) box.textContent = 'You have no digital IDs yet. Make one, or open a .pfx file.';
  for (const id of m.ids) {
    const label = document.createElement('label');
    const radio = Object.assign(document.createElement('input'), { type: 'radio', name: 'id', checked: id.thumb === chosen });
    radio.onchange = () => { chosen = id.thumb; };
    label.append(radio, ` ${id.name}${id.email ? ` <${id.email}>` : ''}, from ${id.selfSigned ? 'yourself' : id.issuer},` +
      ` until ${id.expires}${id.kept ? '' : ' (for this session)'}`);
    box.append(label, document.createElement('br'));
  }
});

on('sigCreated', (m) => { chosen = m.ident.thumb; send('sigList'); $('#pfxArea').hidden = true; $('#sigMessage').textContent = ''; });
on('error', (m) => { if (['sigCreate', 'sigPfxOpen', 'sigList'].includes(m.cmd)) $('#sigMessage').textContent = m.message; });
on('files', (m) => {
  if (m.purpose !== 'pfx') return;
  pfxPath = m.files[0].path;
  $('#pfxName').textContent = m.files[0].name;
  $('#pfxArea').hidden = false;
  $('#pfxPassword').focus();
});

function sigWords(m) {
  if (m.error) return (m.offline ? 'You seem to be offline. ' : '') + m.error;
  const ltv = m.ltv ? ` Added for checking later: ${m.ltv.certs} certificates, ${m.ltv.ocsps} OCSP answers, ${m.ltv.crls} CRLs.` : '';
  return m.signer ? `Signed by ${m.signer} at ${new Date(m.signedAt).toLocaleString()}${m.timestamped ? ', time stamped' : ''}.${ltv}` : ltv.trim();
}

async function signOrLtv(cmd) {
  const doc = need();
  if (!doc) return;
  if (cmd === 'sign' && !chosen) { $('#sigMessage').textContent = 'Choose a digital ID first.'; return; }
  localStorage.setItem('tsa', $('#tsa').value.trim());
  $('#sigMessage').textContent = cmd === 'sign' ? 'Signing…' : 'Adding…';
  const m = await ask(cmd, { data: base64(doc.bytes), thumb: chosen, tsa: $('#tsa').value.trim() || null, ltv: $('#ltv').checked },
    byId(cmd === 'sign' ? 'signed' : 'ltvAdded'));
  $('#sigMessage').textContent = sigWords(m);
  if (!m.error) changed(doc, fromBase64(m.data));
}

async function verify() {
  const doc = need();
  if (!doc) return;
  const m = await ask('verify', { data: base64(doc.bytes), dss: null }, byId('verified'));
  const box = $('#sigMessage');
  box.replaceChildren(m.error ? m.error : m.list.length ? '' : 'This document has no signatures.');
  for (const s of m.list) {
    const p = document.createElement('p');
    p.textContent = `${s.field}: signed by ${s.signer}${s.signedAt ? ' at ' + new Date(s.signedAt).toLocaleString() : ''}` +
      `${s.timestamp ? `, time stamped by ${s.timestamp.authority || 'a time stamp server'}` : ''}. ` +
      `${s.intact ? 'Unchanged since it was signed' : 'Changed or damaged'}` +
      `${s.changedAfter.length ? `; changed later: ${s.changedAfter.join(', ')}` : ''}. ` +
      `${s.trusted ? 'The signer is trusted by this PC' : s.selfSigned ? 'The signer made their own ID' : 'The signer is not trusted by this PC'}; ` +
      `revocation: ${s.revocation}. ${s.problem || 'All is well.'}`;
    box.append(p);
  }
}

// ------------------------------------------------------------------ the AI assistant

const secretName = 'ai';
let asking = null;

async function documentText(doc) {
  const pdf = await pdfjs.getDocument({ data: doc.bytes.slice() }).promise;
  const pages = [];
  for (let n = 1; n <= pdf.numPages; n++) {
    const content = await (await pdf.getPage(n)).getTextContent();
    pages.push(content.items.map((i) => i.str + (i.hasEOL ? '\n' : '')).join(''));
  }
  return pages;
}

async function assistant() {
  $('#aiUrl').value = localStorage.getItem('aiUrl') || '';
  $('#aiModel').value = localStorage.getItem('aiModel') || '';
  const m = await ask('secretGet', { name: secretName }, byId('secret'));
  $('#aiKeyState').textContent = m.value ? 'A key is saved on this PC.' : 'No key is saved.';
  state.aiKey = !!m.value;
  $('#aiDlg').open || $('#aiDlg').showModal();
}

async function saveKey() {
  await ask('secretSet', { name: secretName, value: $('#aiKey').value }, byId('secretSaved'));
  $('#aiKey').value = '';
  await assistant();
}

async function aiAsk() {
  const doc = need();
  const question = $('#aiQuestion').value.trim();
  if (!doc || !question || asking) return;
  const base = $('#aiUrl').value.trim().replace(/\/+$/, '');
  localStorage.setItem('aiUrl', base);
  localStorage.setItem('aiModel', $('#aiModel').value.trim());
  const text = (await documentText(doc)).map((t, i) => `--- page ${i + 1} ---\n${t}`).join('\n').slice(0, 100000);
  const id = 'ai' + Date.now();
  asking = { id, answer: '', raw: '', status: 0 };
  $('#aiAnswer').textContent = '…';
  $('[data-do=aiStop]').disabled = false;
  send('aiRequest', {
    id, method: 'POST',
    url: /\/chat\/completions$/.test(base) ? base : base + '/chat/completions',
    headers: state.aiKey ? { Authorization: `Bearer {{secret:${secretName}}}` } : {},
    body: JSON.stringify({
      model: $('#aiModel').value.trim(), stream: true,
      messages: [
        { role: 'system', content: `You help with the PDF document "${doc.name}". Its text follows.\n\n${text}` },
        { role: 'user', content: question },
      ],
    }),
  });
}

on('aiStart', (m) => { if (asking?.id === m.id) asking.status = m.status; });
on('aiData', (m) => {
  if (asking?.id !== m.id) return;
  asking.raw += m.data;
  for (const line of m.data.split('\n')) {
    if (!line.startsWith('data:') || line.includes('[DONE]')) continue;
    try { asking.answer += JSON.parse(line.slice(5)).choices?.[0]?.delta?.content || ''; } catch { /* not a chunk */ }
  }
  $('#aiAnswer').textContent = asking.answer || '…';
});
on('aiEnd', (m) => {
  if (asking?.id !== m.id) return;
  const a = asking;
  asking = null;
  $('[data-do=aiStop]').disabled = true;
  if (m.cancelled) $('#aiAnswer').textContent = a.answer + '\n(Stopped.)';
  else if (m.error) $('#aiAnswer').textContent = 'The assistant could not answer: ' + m.error;
  else if (a.status >= 400) $('#aiAnswer').textContent = `The service answered ${a.status}: ${a.raw.slice(0, 500)}`;
});

// ------------------------------------------------------------------ AI apps

async function aiApps() {
  const m = await ask('aiApps', {}, typed('aiApps'));
  $('#appsAllow').checked = m.allow;
  $('#claudeCode').value = m.claudeCode;
  $('#appsJson').value = m.json;
  const box = $('#apps');
  box.replaceChildren();
  for (const app of m.apps) {
    const p = document.createElement('p');
    p.append(`${app.name}: ${app.installed ? 'installed' : 'not found on this PC'}, ${app.connected ? 'connected' : 'not connected'} `);
    if (!app.connected) {
      const b = document.createElement('button');
      b.textContent = 'Connect';
      b.onclick = async () => {
        const r = await ask('aiAppsAdd', { app: app.id }, byId('aiAppsDone'));
        $('#appsMessage').textContent = r.error || `${app.name} is connected. Start it again to use Eldano PDF there.`;
        aiApps();
      };
      p.append(b);
    }
    box.append(p);
  }
  $('#appsDlg').open || $('#appsDlg').showModal();
}

$('#appsAllow').onchange = async (e) => { await ask('aiAppsAllow', { value: e.target.checked }, byId('aiAppsDone')); aiApps(); };

function copy(input) {
  input.select();
  navigator.clipboard?.writeText(input.value).catch(() => document.execCommand('copy'));
}

/** Waits for what opening or converting for a tool ends in: files for the window, or a cancel. */
async function opened() {
  state.lastError = null;
  const m = await waitFor((r) => (r.type === 'files' || r.type === 'cancel') && r.purpose === 'main');
  if (m.type === 'cancel') return { error: state.lastError || 'It could not be opened.' };
  await state.opening;
  if (state.lastError) return { error: state.lastError };
  return { opened: state.shown?.name, pages: (await pdfjs.getDocument({ data: state.shown.bytes.slice() }).promise).numPages };
}

const tools = {
  async open_file({ path }) {
    const whenOpened = opened();
    const gone = waitFor((r) => r.type === 'error' && r.message === 'That file has moved or been deleted.');
    send('openPath', { path });
    return Promise.race([whenOpened, gone.then((r) => ({ error: r.message }))]);
  },
  async read_text() {
    if (!state.shown) return { error: 'No document is open in Eldano PDF.' };
    return { name: state.shown.name, pages: await documentText(state.shown) };
  },
  async web_page_to_pdf({ url }) {
    const whenOpened = opened();
    send('convertUrl', { purpose: 'main', url });
    return whenOpened;
  },
  async save_as({ path }) {
    if (!state.shown) return { error: 'No document is open in Eldano PDF.' };
    const m = await save(state.shown, false, path);
    return m.type === 'saved' ? { saved: m.path }
      : { error: m.type === 'saveFailed' ? `Not saved: ${failedWords[m.reason] || m.message}` : state.licence?.reason || 'Not saved.' };
  },
};

// The calls are carried out one after another, in the order they come: a waiting open_file or
// web_page_to_pdf takes the next document the window opens.
let agentCalls = Promise.resolve();
on('agent', (m) => { agentCalls = agentCalls.then(() => agentCall(m)); });

async function agentCall(m) {
  const working = notice(`${m.from} is working with Eldano PDF (${m.tool}).`, '', 'agent-' + m.id);
  let result;
  try {
    result = tools[m.tool] ? await tools[m.tool](m.args || {}) : { error: `Eldano PDF has no tool named ${m.tool}.` };
  } catch (err) {
    result = { error: err.message };
  }
  working.remove();
  send('agentResult', { id: m.id, result });
}

// ------------------------------------------------------------------ the buttons

Object.assign(actions, {
  fill,
  spell,
  voice: voiceTyping,
  applyFields,
  signatures,
  idCreate: () => send('sigCreate', {
    name: $('#idName').value.trim(), email: $('#idEmail').value.trim(), org: $('#idOrg').value.trim(), keep: $('#idKeep').checked,
  }),
  pfxOpen: () => send('open', { purpose: 'pfx', filter: 'pfx' }),
  pfxUnlock: () => send('sigPfxOpen', { path: pfxPath, password: $('#pfxPassword').value }),
  sign: () => signOrLtv('sign'),
  addLtv: () => signOrLtv('addLtv'),
  verify,
  assistant,
  aiKeySave: saveKey,
  aiAsk,
  aiStop: () => asking && send('aiCancel', { id: asking.id }),
  aiApps,
  copyLine: () => copy($('#claudeCode')),
  copyJson: () => copy($('#appsJson')),
});

send('agentReady');
send('voiceStatus');
