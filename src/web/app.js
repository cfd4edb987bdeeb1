// Eldano PDF's page. It shows PDFs with pdf.js and writes them with pdf-lib; whatever a page
// can't do by itself (files, saving, printing, the licence, updates) it asks the window for with
// chrome.webview.postMessage, and the window answers with messages of its own.
import * as pdfjs from './lib/pdf.min.mjs';

pdfjs.GlobalWorkerOptions.workerSrc = './lib/pdf.worker.min.mjs';
const { PDFDocument, StandardFonts, PDFName, PDFString } = window.PDFLib;
const host = window.chrome.webview;
export const $ = (selector) => document.querySelector(selector);

// ------------------------------------------------------------------ talking to the window

const handlers = {};
const waits = [];
let lastId = 0;

export function on(type, handler) { (handlers[type] ||= []).push(handler); }
export function send(cmd, fields = {}) { host.postMessage({ cmd, ...fields }); }

/** Sends a command with a fresh id, and resolves with the first reply that answers it. */
export function ask(cmd, fields, answers) {
  const id = 'p' + ++lastId;
  return new Promise((resolve) => {
    waits.push({ answers: (m) => answers(m, id), resolve });
    send(cmd, { ...fields, id });
  });
}
export const byId = (...types) => (m, id) => types.includes(m.type) && m.id === id;

/** The next message that fits, for commands whose answer carries no id. */
export function waitFor(fits) { return new Promise((resolve) => waits.push({ answers: fits, resolve })); }
/** Matches the answer to a command that carries no id back: the next message of its type. */
export const typed = (type) => (m) => m.type === type;

host.addEventListener('message', (e) => {
  const m = e.data;
  for (let i = waits.length - 1; i >= 0; i--)
    if (waits[i].answers(m)) waits.splice(i, 1)[0].resolve(m);
  for (const handler of handlers[m.type] || []) handler(m);
});

// ------------------------------------------------------------------ what is shown

export const docs = [];
export const state = { shown: null, licence: null, opening: null, lastError: null };

export function notice(text, kind = '', key = null) {
  if (key) document.querySelector(`#notices [data-key="${key}"]`)?.remove();
  const div = document.createElement('div');
  div.className = kind;
  if (key) div.dataset.key = key;
  div.append(text);
  const close = document.createElement('button');
  close.textContent = 'Dismiss';
  close.onclick = () => div.remove();
  div.append(' ', close);
  $('#notices').append(div);
  return div;
}

on('busy', (m) => { $('#busy').hidden = !m.text; $('#busy').textContent = m.text ? m.text + '…' : ''; });
on('error', (m) => { $('#busy').hidden = true; state.lastError = m.message; notice(m.message, 'error'); });
on('cancel', () => { $('#busy').hidden = true; });

function setDirty() { send('dirty', { value: docs.some((d) => d.dirty) }); }

export function changed(doc, bytes) {
  doc.bytes = bytes;
  doc.dirty = true;
  setDirty();
  if (state.shown === doc) show(doc);
}

function listDocs() {
  const nav = $('#docs');
  nav.replaceChildren();
  for (const doc of docs) {
    const b = document.createElement('button');
    b.textContent = (doc.dirty ? '• ' : '') + doc.name;
    b.title = doc.path || doc.name;
    b.className = doc === state.shown ? 'shown' : '';
    b.onclick = () => show(doc);
    nav.append(b);
  }
}

export async function show(doc) {
  state.shown = doc;
  send('title', { text: doc.name });
  listDocs();
  const view = $('#view');
  view.replaceChildren();
  const pdf = await pdfjs.getDocument({ data: doc.bytes.slice() }).promise;
  for (let n = 1; n <= pdf.numPages && state.shown === doc; n++) {
    const page = await pdf.getPage(n);
    const viewport = page.getViewport({ scale: 1.5 });
    const canvas = document.createElement('canvas');
    canvas.width = viewport.width;
    canvas.height = viewport.height;
    canvas.style.width = viewport.width / 1.5 + 'px';
    view.append(canvas);
    await page.render({ canvasContext: canvas.getContext('2d'), viewport }).promise;
  }
}

export async function addDoc(doc) {
  doc.dirty = !!doc.made;
  const before = state.shown;
  docs.push(doc);
  if (doc.dirty) setDirty();
  try {
    await show(doc);
  } catch (err) {
    // A document that can't be shown was never opened.
    dropDoc(doc, before);
    throw err;
  }
}

// A document leaves the list, and what was shown before it comes back.
export function dropDoc(doc, before) {
  docs.splice(docs.indexOf(doc), 1);
  if (doc.dirty) setDirty();
  if (before) return show(before);
  state.shown = null; $('#view').replaceChildren(); send('title'); listDocs();
}

// ------------------------------------------------------------------ opening and making PDFs

const isPicture = (name) => /\.(png|jpe?g)$/i.test(name);

function recent() { return JSON.parse(localStorage.getItem('recent') || '[]'); }

function remember(path, name) {
  const list = [{ path, name }, ...recent().filter((r) => r.path !== path)].slice(0, 10);
  localStorage.setItem('recent', JSON.stringify(list));
  listRecent();
}

function listRecent() {
  const select = $('#recent');
  select.replaceChildren(new Option('Recent', ''));
  for (const r of recent()) select.append(new Option(r.name, r.path));
}

$('#recent').onchange = (e) => {
  $('#fileMenu').open = false;
  if (e.target.value) send('openPath', { path: e.target.value });
  e.target.value = '';
};

/** The sRGB profile, as the output intent of a PDF made from a picture, when the window has one. */
async function outputIntent(pdf) {
  const icc = await ask('icc', {}, typed('icc'));
  if (!icc.url) return;
  const profile = new Uint8Array(await (await fetch(icc.url)).arrayBuffer());
  const stream = pdf.context.flateStream(profile, { N: 3 });
  const intent = pdf.context.obj({
    Type: 'OutputIntent', S: 'GTS_PDFA1',
    OutputConditionIdentifier: PDFString.of('sRGB IEC61966-2.1'),
    DestOutputProfile: pdf.context.register(stream),
  });
  pdf.catalog.set(PDFName.of('OutputIntents'), pdf.context.obj([intent]));
}

export async function pictureToPdf(bytes, name) {
  const pdf = await PDFDocument.create();
  const image = /\.png$/i.test(name) || bytes[0] === 0x89 ? await pdf.embedPng(bytes) : await pdf.embedJpg(bytes);
  const page = pdf.addPage([image.width, image.height]);
  page.drawImage(image, { x: 0, y: 0, width: image.width, height: image.height });
  await outputIntent(pdf);
  return pdf.save();
}

export async function textToPdf(text) {
  const pdf = await PDFDocument.create();
  const font = await pdf.embedFont(StandardFonts.Helvetica);
  const size = 11, width = 595 - 2 * 56, height = 842;
  // Helvetica has only the Windows Latin characters; any other is shown as '?'.
  const known = new Set(font.getCharacterSet());
  const plain = [...text.replace(/\r/g, '').replace(/\t/g, '    ')]
    .map((c) => (c === '\n' || known.has(c.codePointAt(0)) ? c : '?')).join('');
  let page = pdf.addPage([595, height]), y = height - 56 - size;
  for (const paragraph of plain.split('\n')) {
    const lines = [];
    let line = '';
    for (const word of paragraph.split(' ')) {
      const longer = line ? line + ' ' + word : word;
      if (line && font.widthOfTextAtSize(longer, size) > width) { lines.push(line); line = word; } else line = longer;
    }
    lines.push(line);
    for (const l of lines) {
      if (y < 56) { page = pdf.addPage([595, height]); y = height - 56 - size; }
      page.drawText(l, { x: 56, y, size, font });
      y -= size * 1.4;
    }
  }
  return pdf.save();
}

const baseName = (name) => name.replace(/\.[^.]+$/, '');

/** The files the window hands over: PDFs to show, pictures to turn into PDFs first. */
export async function openFiles(files) {
  for (const f of files) {
    try {
      const bytes = new Uint8Array(await (await fetch(f.url)).arrayBuffer());
      if (isPicture(f.name)) {
        await addDoc({ name: baseName(f.name) + '.pdf', bytes: await pictureToPdf(bytes, f.name), made: true });
      } else {
        await addDoc({ name: f.name, path: f.path, bytes, converted: f.converted, made: f.converted });
        if (!f.converted) remember(f.path, f.name);
      }
    } catch (err) {
      state.lastError = `${f.name} could not be opened: ${err.message}`;
      notice(state.lastError, 'error');
    }
  }
}

const openPurposes = ['main', 'create', 'scan'];
on('files', (m) => { if (openPurposes.includes(m.purpose)) state.opening = openFiles(m.files); });

on('clipboard', async (m) => {
  if (m.paths) for (const path of m.paths) send('openPath', { path });
  else if (m.image) {
    const bytes = Uint8Array.from(atob(m.image), (c) => c.charCodeAt(0));
    await addDoc({ name: 'Clipboard picture.pdf', bytes: await pictureToPdf(bytes, 'clipboard.png'), made: true });
  } else if (m.text) await addDoc({ name: 'Clipboard text.pdf', bytes: await textToPdf(m.text), made: true });
  else notice('The clipboard holds nothing Eldano PDF can make a PDF of.');
});

// ------------------------------------------------------------------ saving

export function base64(bytes) {
  let s = '';
  for (let i = 0; i < bytes.length; i += 0x8000) s += String.fromCharCode(...bytes.subarray(i, i + 0x8000));
  return btoa(s);
}

export const failedWords = {
  readonly: 'the file is read-only. Save it under another name (Save As).',
  locked: 'another program has the file open. Close it there, or save under another name.',
  full: 'the disk is full.',
  folder: 'that folder can no longer be found.',
  denied: 'Eldano PDF may not write there. Choose another folder.',
};

/** Saves in place a PDF that was opened; one that was made or converted, or Save As, asks where. */
export async function save(doc, saveAs = false, path = null) {
  const inPlace = !!doc.path && !doc.made && !doc.converted;
  const m = await ask('save', {
    path: path ?? (inPlace ? doc.path : ''), name: doc.name, data: base64(doc.bytes), ask: saveAs || (!path && !inPlace),
  }, (m, id) => ['saved', 'saveFailed', 'cancel'].includes(m.type) && m.id === id);
  if (m.type === 'saved') {
    Object.assign(doc, { path: m.path, name: m.name, made: false, converted: false, dirty: false });
    notice(`Saved ${m.name}.`, '', 'saved');
    remember(m.path, m.name);
    setDirty();
    if (state.shown === doc) send('title', { text: doc.name });
    listDocs();
  } else if (m.type === 'saveFailed') {
    notice(`${m.name} was not saved: ${failedWords[m.reason] || m.message}`, 'error');
  }
  return m;
}

on('storeLimit', (m) => { showLicence(m, 'Saving needs a licence. ' + (m.reason || '')); });

/** The names made unique as Windows compares them, so that no document overwrites another in one folder. */
function uniqueNames(names) {
  const taken = new Set();
  return names.map((name) => {
    let unique = name;
    for (let n = 2; taken.has(unique.toLowerCase()); n++) unique = `${baseName(name)} (${n})${name.slice(baseName(name).length)}`;
    taken.add(unique.toLowerCase());
    return unique;
  });
}

async function saveAll() {
  if (!docs.length) return;
  const names = uniqueNames(docs.map((d) => d.name));
  const m = await ask('saveMany', { files: docs.map((d, i) => ({ name: names[i], data: base64(d.bytes) })) },
    (m) => m.type === 'savedMany' || (m.type === 'cancel' && m.purpose === 'saveMany'));
  if (m.type === 'savedMany') {
    docs.forEach((d, i) => Object.assign(d, { name: names[i], path: m.paths[i], made: false, converted: false, dirty: false }));
    notice(`Saved ${m.paths.length} files in ${m.folder}.`, '', 'saved');
    setDirty();
    if (state.shown) send('title', { text: state.shown.name });
    listDocs();
  }
}

// ------------------------------------------------------------------ printing

const papers = { A4: [8.27, 11.69], Letter: [8.5, 11], Legal: [8.5, 14], A3: [11.69, 16.54], A5: [5.83, 8.27], Tabloid: [11, 17] };

async function openPrint() {
  if (!state.shown) return;
  const m = await ask('printers', {}, typed('printers'));
  const printer = $('#printer');
  printer.replaceChildren(...m.printers.map((p) => new Option(p.name, p.name, false, p.name === m.def)));
  printer.onchange = () => {
    const p = m.printers.find((x) => x.name === printer.value) || {};
    $('#duplex').disabled = p.duplex === false;
    $('#color').disabled = p.color === false;
    if (p.paper) $('#paper').value = p.paper;
  };
  $('#paper').replaceChildren(...Object.keys(papers).map((k) => new Option(k, k)));
  printer.onchange();
  $('#printDlg').showModal();
}

/** Lays the shown document's pages out at the paper's size, then has the window print the page. */
async function printNow() {
  $('#printDlg').close();
  const landscape = $('#orientation').value === 'landscape';
  let [w, h] = papers[$('#paper').value];
  if (landscape) [w, h] = [h, w];
  const style = document.createElement('style');
  style.textContent = `@page { size: ${w}in ${h}in; margin: 0; } #printPages img { width: ${w}in; height: ${h}in; object-fit: contain; }`;
  document.head.append(style);
  const pages = $('#printPages');
  const pdf = await pdfjs.getDocument({ data: state.shown.bytes.slice() }).promise;
  for (let n = 1; n <= pdf.numPages; n++) {
    const page = await pdf.getPage(n);
    const viewport = page.getViewport({ scale: 2 });
    const canvas = document.createElement('canvas');
    canvas.width = viewport.width;
    canvas.height = viewport.height;
    await page.render({ canvasContext: canvas.getContext('2d'), viewport }).promise;
    const img = new Image();
    img.src = canvas.toDataURL('image/png');
    await img.decode();
    pages.append(img);
  }
  const r = await ask('print', {
    printer: $('#printer').value, copies: Number($('#copies').value) || 1, landscape,
    duplex: $('#duplex').disabled ? '' : $('#duplex').value, color: $('#color').disabled ? 'color' : $('#color').value,
    collate: $('#collate').checked, paperW: papers[$('#paper').value][0], paperH: papers[$('#paper').value][1],
  }, typed('printed'));
  pages.replaceChildren();
  style.remove();
  notice(r.error ? 'Printing failed: ' + r.error : r.status === 'ok' ? 'Sent to the printer.'
    : r.status === 'printerUnavailable' ? 'The printer is not available.' : 'Printing failed.', r.status === 'ok' ? '' : 'error', 'printed');
}

// ------------------------------------------------------------------ licence

function licenceWords(s) {
  const words = {
    unpackaged: 'This copy of Eldano PDF is not licensed through the Microsoft Store or a licence key.',
    checking: 'Checking your licence…',
    full: 'Licensed through the Microsoft Store. Thank you!',
    trial: `Free trial: ${s.daysLeft} day${s.daysLeft === 1 ? '' : 's'} left${s.trialEnds ? ` (it ends on ${s.trialEnds})` : ''}.`,
    trialEnded: 'Your free trial has ended. Saving needs a licence; you can still open, read and print PDFs.',
    licensed: `Licensed: ${s.plan || ''}${s.pcs ? `, for ${s.pcs} PC${s.pcs === 1 ? '' : 's'}` : ''}` +
      `${s.expires ? `, until ${s.expires}${s.autoRenew ? ' (renewed by itself)' : ''}` : ''}.`,
    locked: 'Your licence needs attention.',
    unknown: 'Your licence could not be read just now; saving is allowed.',
  };
  return [words[s.mode] || words.unknown, s.key ? `Key: ${s.key}.` : '', s.reason || '',
    s.moved ? 'The key stored here was for another PC, so it was removed.' : ''].filter(Boolean).join(' ');
}

export function showLicence(s, message = '', url = s.buyUrl) {
  state.licence = s;
  $('#licenceState').textContent = licenceWords(s);
  $('#licenceMessage').textContent = message;
  if (url) {
    const a = document.createElement('a');
    a.href = a.textContent = url;
    $('#licenceMessage').append(message ? ' ' : 'Prices: ', a);
  }
  $('#keyArea').hidden = !s.shop;
  $('#licenceDlg').open || $('#licenceDlg').showModal();
}

on('storeLicence', (m) => {
  state.licence = m;
  if ($('#licenceDlg').open) $('#licenceState').textContent = licenceWords(m);
  if (m.mode === 'trialEnded' || m.mode === 'locked') notice(licenceWords(m), 'error', 'licence');
  else document.querySelector('#notices [data-key="licence"]')?.remove();
});
on('shopResult', (m) => showLicence(m.state, m.message));
on('storeBought', (m) => showLicence(m.state, m.opened ? 'The shop opened in your browser:'
  : m.ok ? 'Thank you! Eldano PDF is now licensed.' : m.message, m.url));
window.addEventListener('focus', () => send('shopWindow'));

// ------------------------------------------------------------------ updates

on('updateInfo', (m) => {
  $('#version').textContent = `This is Eldano PDF ${m.current}.` + (m.enabled ? '' : ' Updates are not looked for in this copy.');
  $('[data-do=updateCheck]').disabled = !m.enabled;
});
on('updateAvailable', (m) => notice(`Eldano PDF ${m.version} is available. ${m.notes || ''} Open Updates to install it.`, '', 'update'));

async function updateCheck() {
  $('#updateMessage').textContent = 'Looking for updates…';
  const m = await ask('updateCheck', {}, byId('updateChecked'));
  $('#updateMessage').textContent = m.error || (m.available ? `Eldano PDF ${m.version} is available. ${m.notes || ''}`
    : `Eldano PDF ${m.current} is up to date.`);
  $('[data-do=updateInstall]').disabled = !m.available;
}

async function updateInstall() {
  const m = await ask('updateInstall', {}, byId('updateVerified'));
  $('#updateMessage').textContent = m.error || `Eldano PDF ${m.version} is downloaded and checked. Install it when you are ready.`;
  $('[data-do=updateRun]').disabled = !m.ok;
}

async function updateRun() {
  const m = await ask('updateRun', {}, byId('updateRan'));
  $('#updateMessage').textContent = m.ok ? 'Installing: Eldano PDF closes now and starts again.' : m.error;
}

// ------------------------------------------------------------------ default app, theme

on('defaultApp', (m) => {
  if (m.error || m.isDefault) return;
  const div = notice(`Eldano PDF is not the app that opens your PDF files${m.name ? ` (${m.name} is)` : ''}. `, '', 'default');
  const open = document.createElement('button');
  open.textContent = 'Open Windows settings';
  open.onclick = async () => {
    const r = await ask('openDefaultApps', {}, byId('openDefaultApps'));
    if (r.opened) div.remove();
    else if (r.error) notice('Windows settings could not be opened: ' + r.error, 'error');
  };
  div.insertBefore(open, div.lastChild);
});

function theme(dark) {
  document.documentElement.classList.toggle('dark', dark);
  localStorage.setItem('theme', dark ? 'dark' : 'light');
  send('theme', { dark });
}

// ------------------------------------------------------------------ the buttons

const actions = {
  open: () => send('open', { purpose: 'main', filter: 'any', multi: true }),
  make: () => $('#makeDlg').showModal(),
  makeFile: () => { $('#makeDlg').close(); send('open', { purpose: 'create', filter: 'create', multi: true }); },
  makeUrl: () => { $('#makeDlg').close(); $('#url').value = ''; $('#urlDlg').showModal(); },
  makeScan: () => { $('#makeDlg').close(); send('scan'); },
  makeClipboard: () => { $('#makeDlg').close(); send('clipboard'); },
  save: () => state.shown && save(state.shown),
  saveAs: () => state.shown && save(state.shown, true),
  saveAll,
  print: openPrint,
  printNow,
  reveal: () => state.shown?.path && send('reveal', { path: state.shown.path }),
  licence: () => { send('storeLicence'); showLicence(state.licence || { mode: 'checking' }); },
  activate: async () => send('shopActivate', { id: 'k' + ++lastId, key: $('#key').value }),
  release: () => send('shopRelease', { id: 'r' + ++lastId }),
  recheck: () => { $('#licenceMessage').textContent = 'Checking…'; send('shopRecheck', { id: 'c' + ++lastId }); },
  buy: () => send('storeBuy'),
  updates: () => $('#updatesDlg').showModal(),
  updateCheck,
  updateInstall,
  updateRun,
  theme: () => theme(!document.documentElement.classList.contains('dark')),
  close: (button) => button.closest('dialog').close(),
};

export { pdfjs, actions };

document.addEventListener('click', (e) => {
  // The File menu closes on any click but one that opens it or picks a recent file, as a menu does.
  if (!e.target.closest('#fileMenu summary, #recent')) $('#fileMenu').open = false;
  // Outside addresses open in the browser, never in the window.
  const link = e.target.closest('a[href]');
  if (link) { e.preventDefault(); send('link', { url: link.href }); return; }
  const button = e.target.closest('[data-do]');
  if (button && !button.disabled) actions[button.dataset.do](button);
});

$('#urlDlg').addEventListener('close', () => {
  if ($('#urlDlg').returnValue === 'ok') send('convertUrl', { purpose: 'main', url: $('#url').value.trim() });
});

// ------------------------------------------------------------------ start

listRecent();
theme(localStorage.getItem('theme') !== 'light');
send('storeLicence');
send('updateInfo');
send('defaultApp', { id: 'start' });
