// The self-test (`VelocityPDF.exe --selftest`): the window calls window.__selfTest once the page
// has loaded, with the one scenario VELOCITYPDF_TESTONLY names or "" for all of them. Each
// scenario drives one of the window's test hooks and checks its replies against what the host's
// code says they must be; at the end the run's result goes to the window as "selftest", which
// writes it to selftest.json.
import { send, ask, byId, typed, waitFor, base64, state, pdfjs, addDoc, save, dropDoc } from './app.js';
import { fontBytes } from './tools.js';

const { PDFDocument } = window.PDFLib;

/** A promise that fails, saying what was waited for, when it takes longer than that. */
function within(promise, ms, what) {
  let timer;
  return Promise.race([promise, new Promise((_, no) => { timer = setTimeout(() => no(new Error(`no answer to ${what}`)), ms); })])
    .finally(() => clearTimeout(timer));
}

/** Whether fits() comes true within that time, for what the window does after it has answered. */
async function soon(fits, ms = 5000) {
  for (const end = Date.now() + ms; !fits() && Date.now() < end;) await new Promise((r) => setTimeout(r, 50));
  return fits();
}

const hook = (cmd, fields = {}, ms = 60000) => within(ask(cmd, fields, byId(cmd)), ms, `${cmd} ${fields.action || ''}`.trim());

async function smallPdf() {
  const pdf = await PDFDocument.create();
  pdf.addPage([200, 200]);
  return pdf.save();
}

const saveReply = (m, id) => ['saved', 'saveFailed', 'cancel'].includes(m.type) && m.id === id;
const saveAt = async (path, data, saveAs = false) =>
  within(ask('save', { path, name: path.split('\\').pop(), data: base64(data), ask: saveAs }, saveReply), 30000, 'save');

const scenarios = [
  ['store', async (check) => {
    const r = await hook('teststore', { cases: [
      { active: true, trial: false }, { active: true, trial: true, hoursLeft: 30 }, { active: false, trial: true }, { none: true },
    ] });
    const d = r.decisions;
    check(d[0].mode === 'full' && d[0].canSave, 'an active licence is full');
    check(d[1].mode === 'trial' && d[1].daysLeft === 2 && d[1].canSave, '30 hours of trial are 2 days');
    check(d[2].mode === 'trialEnded' && !d[2].canSave, 'an inactive licence does not save');
    check(d[3].mode === 'unknown' && d[3].canSave, 'an unreadable licence still saves');
    if (r.packaged) return;
    const fake = await hook('teststore', { action: 'fake', active: false, trial: true });
    check(fake.state.mode === 'trialEnded' && !fake.state.canSave, 'the faked ended trial is in force');
    const limit = within(waitFor((m) => m.type === 'storeLimit'), 30000, 'storeLimit');
    const refused = await saveAt(fake.testPath, await smallPdf());
    check(refused.type === 'cancel' && (await limit).mode === 'trialEnded', 'a save after the trial is refused');
    check(!(await hook('teststore', {})).testPathExists, 'the refused save wrote nothing');
    check((await hook('teststore', { action: 'reset' })).state.mode === 'unpackaged', 'reset');
  }],

  ['shop', async (check) => {
    const day = 86400, t0 = 1790000000;
    const shop = (action, fields = {}) => hook('testshop', { action, ...fields });
    const setup = await shop('setup', { now: t0 });
    check(setup.state.mode === 'trial' && setup.state.daysLeft === 30 && setup.state.canSave, 'a fresh trial saves');

    // The trial's start is kept in the file and in the registry: losing either, or a file that
    // can't be written, does not start it again.
    await shop('clock', { now: t0 + 10 * day });
    for (const lost of [{ deleteFolder: true }, { deleteReg: true }, { deleteFolder: true, blockFile: true }]) {
      const r = await shop('restart', lost);
      check(r.state.mode === 'trial' && r.state.daysLeft === 20 && r.fileIsFolder === !!lost.blockFile,
        `a restart with ${Object.keys(lost).join(', ')}: ${r.state.mode}, ${r.state.daysLeft} days`);
    }
    await shop('restart', { deleteFolder: true });

    // A key reads back as it was made, and the program's real keys refuse a test key.
    const { key } = await shop('key', { plan: 1, pcs: 3, expiresDays: 40 });
    const { info, realKeysAccept } = await shop('decode', { key });
    check(info?.product === 2 && info.plan === 'Monthly' && info.pcs === 3 && info.serial === '80000001' && !realKeysAccept,
      'the key reads back: ' + JSON.stringify(info));
    const dm = await shop('decode', { key: (await shop('key', { product: 1 })).key });
    check(/^This is a Velocity Download Manager key/.test(dm.error || '') && !dm.realKeysAccept, 'a Download Manager key: ' + dm.error);

    // Answers that were not made for this activation are refused, and so is a revoked licence.
    for (const mode of ['otherPc', 'dmToken', 'vat1', 'wrongNonce', 'revoked']) {
      await shop('server', { mode });
      const r = await shop('activate', { key });
      check(!r.ok && !r.state.hasKey && (mode === 'revoked' ? /switched off/ : /^The activation server's answer could not be checked/)
        .test(r.error || ''), `${mode}: ${r.error}`);
    }
    await shop('server', { mode: 'online' });
    const activated = await shop('activate', { key });
    const s = activated.state;
    check(activated.ok && s.mode === 'licensed' && s.canSave && s.plan === 'Monthly' && s.pcs === 3 && s.keyDaysLeft === 40 &&
      s.expires === info.expires && s.autoRenew, 'the key activates: ' + JSON.stringify(s));
    check(activated.lastBody?.action === 'activate' && !!activated.lastBody.nonce, 'activation asks with a nonce');

    // The server hands a renewed key back with a check, or with the renewal once the key is
    // about to end.
    const { key: longer } = await shop('key', { plan: 1, pcs: 3, expiresDays: 70 });
    const { key: renewed } = await shop('key', { plan: 1, pcs: 3, expiresDays: 100 });
    await shop('serverKey', { key: longer, on: 'check' });
    const checked = await shop('checkAgain');
    check(checked.state.expires === (await shop('decode', { key: longer })).info.expires, 'a check takes the renewed key');

    await shop('server', { mode: 'offline' });
    await shop('clock', { now: t0 + 32 * day });
    const locked = await shop('recheck', { force: true });
    check(locked.state.mode === 'locked' && !locked.state.canSave &&
      /^Eldano PDF couldn't reach the activation server/.test(locked.state.reason || ''), 'offline past the token\'s days locks');

    await shop('server', { mode: 'online' });
    await shop('serverKey', { key: renewed, on: 'renew' });
    await shop('clock', { now: t0 + 76 * day });
    const renewal = await shop('checkAgain');
    check(renewal.state.mode === 'licensed' && renewal.lastBody?.action === 'renew' &&
      renewal.state.expires === (await shop('decode', { key: renewed })).info.expires, 'a key about to end is renewed');
    await shop('serverKey', {});

    // A clock set back is named as such after a restart, in the words the window has for it,
    // which send the user to a button the page has.
    await shop('clock', { now: t0 + 73 * day });
    const behind = await shop('restart');
    const texts = await shop('clockMessages');
    check(behind.state.mode === 'locked' && behind.state.reason === texts.clockWrong, 'a clock 3 days behind: ' + behind.state.reason);
    const again = document.querySelector('#licenceDlg [data-do=recheck]')?.textContent;
    check(!!document.querySelector('#fileMenu [data-do=licence]') &&
      [texts.clockWrong, texts.clockSsl].every((t) => t.endsWith(`click ${again} in File > Licence.`)), 'the clock messages name the page\'s own button');

    await shop('clock', { now: t0 + 76 * day });
    await shop('server', { mode: 'releaseLimit' });
    const kept = await shop('release');
    check(!kept.ok && /removed from 3 PCs/.test(kept.error || '') && kept.state.hasKey, 'a release the server limits keeps the key');
    await shop('server', { mode: 'online' });
    const released = await shop('release');
    check(released.ok && !released.state.hasKey && released.state.mode === 'trialEnded', 'the key is released, after the trial');

    const limit = within(waitFor((m) => m.type === 'storeLimit'), 30000, 'storeLimit');
    const refused = await saveAt(released.testPath, await smallPdf());
    check(refused.type === 'cancel' && (await limit).mode === 'trialEnded', 'a save after the trial is refused');
    const { offscreen, testPathExists } = await shop('offscreen');
    check(!testPathExists, 'the refused save wrote nothing');
    check(offscreen.mode === 'locked' && !offscreen.canSave && offscreen.testWindow && !offscreen.retry, 'an off-screen window never saves');

    const buy = await shop('buy');
    check(/^https:\/\/eldano\.com\/pricing/.test(buy.url || ''), 'buy points at the shop');
    check((await shop('teardown')).state.mode === 'unpackaged', 'teardown');
  }],

  ['update', async (check) => {
    const { cases: c } = await hook('testupdate', { action: 'cases' }, 120000);
    const want = {
      good: 'ok', launch: '/SILENT /SUPPRESSMSGBOXES /NORESTART /RELAUNCH=1 (file there)',
      unsigned: 'The update information on eldano.com isn\'t signed by Eldano, so Eldano PDF ignored it.',
      productDm: 'The update information on eldano.com is not for Eldano PDF, so Eldano PDF ignored it.',
      http: 'The update\'s download address isn\'t secure (not https), so Eldano PDF ignored it.',
      otherHost: 'The update would come from a website that isn\'t Eldano\'s, so Eldano PDF ignored it.',
      sha: 'The update\'s checksum did not match, so it was not installed.',
      size: 'The update is bigger than it should be, so it was not installed.',
      sizeBig: 'The update didn\'t download completely, so it was not installed. Please try again.',
      version: 'The downloaded installer is version 0.8.9, not 0.9.0 as offered, so it was not installed.',
      noSize: 'The update information on eldano.com doesn\'t look right, so Eldano PDF ignored it.',
      notNewer: 'none',
      otherWindow: 'Another Eldano PDF window is open. Close it (save your work there first), then install the update.',
      otherWindowLaunched: 0, tempLeft: 0, realVersionSame: 'ok', realVersionOther: 'refused', sigRules: 'True|True|True|True',
      canonical: '{"a":"\\u00e9\\n\\"/","b":1,"c":{"y":null,"z":true}}',
    };
    want.tampered = want.dmDomain = want.unsigned;
    want.noProduct = want.productDm;
    want.otherGithub = want.otherHost;
    for (const [name, value] of Object.entries(want)) check(c[name] === value, `${name}: ${c[name]}`);
    check(c.pyVector === 'ok' || /^missing/.test(c.pyVector), 'pyVector: ' + c.pyVector);

    // The page's own update steps against an armed fake: refused while another window is open,
    // then installed.
    for (const others of [1, 0]) {
      await hook('testupdate', { action: 'arm', others });
      const found = await within(ask('updateCheck', {}, byId('updateChecked')), 30000, 'updateCheck');
      check(found.available && found.version === '0.9.0', 'updateCheck offers 0.9.0');
      const got = await within(ask('updateInstall', {}, byId('updateVerified')), 30000, 'updateInstall');
      check(got.ok && got.version === '0.9.0', 'updateInstall downloads it');
      const ran = await within(ask('updateRun', {}, byId('updateRan')), 30000, 'updateRun');
      const { launches } = await hook('testupdate', { action: 'launches' });
      check(others ? !ran.ok && /^Another Eldano PDF window/.test(ran.error) && launches.length === 0
        : ran.ok && launches.length === 1, others ? 'another window stops the install' : 'the installer is launched');
      await hook('testupdate', { action: 'disarm' });
    }
  }],

  ['pki', async (check) => {
    const { cases: c } = await hook('testpki', {}, 120000);
    check(c.signed === 'ok', 'signed: ' + c.signed);
    check(c.changedByte === 'refused', 'changedByte: ' + c.changedByte);
    check(c.appended === 'noticed', 'appended: ' + c.appended);
    check(c.paddedSerial === '020300007F', 'paddedSerial: ' + c.paddedSerial);
    check(/^refused/.test(c.badOcsp || ''), 'badOcsp: ' + c.badOcsp);
    check(!c.error, 'error: ' + c.error);
  }],

  ['save', async (check) => {
    const { dir } = await hook('testsave', { action: 'setup' });
    const data = await smallPdf();
    const saved = `${dir}\\saved.pdf`, locked = `${dir}\\locked.pdf`;
    await hook('testsave', { action: 'dialog', answers: [saved] });
    const first = await saveAt(`${dir}\\selftest.pdf`, data, true);
    check(first.type === 'saved' && first.path === saved, 'a save through the dialog');
    const { seen } = await hook('testsave', { action: 'seen' });
    check(seen?.fileName === 'selftest.pdf' && seen.filter === 'PDF document (*.pdf)|*.pdf', 'the dialog offered the name and filter');
    const info = await hook('testsave', { action: 'info', path: saved });
    check(info.exists && info.pdf && !info.tmpLeft && !info.readOnly, 'a PDF is there, and no scratch file');
    await hook('testsave', { action: 'readonly', path: saved });
    const ro = await saveAt(saved, data);
    check(ro.type === 'saveFailed' && ro.reason === 'readonly', 'read-only: ' + (ro.reason || ro.type));
    const left = await hook('testsave', { action: 'info', path: saved });
    check(left.readOnly && left.size === info.size && !left.tmpLeft, 'the read-only file is left as it was');
    check((await saveAt(locked, data)).type === 'saved', 'a second file');
    await hook('testsave', { action: 'lock', path: locked });
    const lk = await saveAt(locked, data);
    check(lk.type === 'saveFailed' && lk.reason === 'locked', 'locked: ' + (lk.reason || lk.type));
    await hook('testsave', { action: 'unlock' });
    // The page's own save: a document not yet saved marks the window dirty, and saving it clears that.
    const doc = { name: 'dirty.pdf', bytes: data, made: true }, before = state.shown;
    await addDoc(doc);
    check((await hook('testsave', { action: 'info', path: saved })).hostDirty, 'an unsaved document marks the window dirty');
    await hook('testsave', { action: 'dialog', answers: [`${dir}\\dirty.pdf`] });
    check((await save(doc)).type === 'saved' && !(await hook('testsave', { action: 'info', path: saved })).hostDirty,
      'saving it clears the mark');
    // The page is left as it was found, so later scenarios see the window's own title.
    await dropDoc(doc, before);
    await hook('testsave', { action: 'cleanup' });
  }],

  ['view', async (check) => {
    const fitted = await hook('testview', { action: 'fit', areas: [[1280, 720], [1920, 1040]] });
    const { fit } = fitted;
    check(fit[0].w === 1280 && fit[0].h === 720 && fit[0].max && fit[1].w === 1360 && fit[1].h === 880 && !fit[1].max, 'the window fits the screen');
    // The minimums never pass the size the window was fitted to, or WPF would undo the fit.
    check(fitted.minWidth <= Math.min(1360, screen.availWidth) && fitted.minHeight <= Math.min(880, screen.availHeight),
      `minimums: ${fitted.minWidth} x ${fitted.minHeight}`);
    const names = await hook('testview', { action: 'names' });
    check(names.title === 'Eldano PDF' && names.product === 'Eldano PDF' && names.fileTitle === 'Eldano PDF', `names: ${names.title}, ${names.product}, ${names.fileTitle}`);
    check(names.exe === 'VelocityPDF.exe', 'exe: ' + names.exe);
    // Velocity on its own is left only in the name Windows knows the program by, and in the search's own pattern.
    const { registeredName } = await within(ask('defaultApp', {}, byId('defaultApp')), 30000, 'defaultApp');
    check(names.oldName.every((h) => h.includes(registeredName) || h.includes('Velocity(?!')), 'oldName: ' + names.oldName.join(' | '));
    const alt = await hook('testview', { action: 'altmenu' });
    check(alt.plainAlt && !alt.altSpace && !alt.otherCommand && alt.hooked, 'only a lone Alt is swallowed');
    const s = await hook('testview', { action: 'stream' });
    check(s.length === 5000 && s.read === 5000 && s.heldAtStart && s.heldAfterSeekEnd && s.freeAfterEnd && s.reopened &&
      s.freeAgain && s.freeAfterChange && s.changed !== 'no error' && s.touched !== 'no error' && s.openLeft === 0, 'stream: ' + JSON.stringify(s));
    const before = [innerWidth, innerHeight];
    await hook('testview', { action: 'size', width: 800, height: 600, zoom: 1 });
    check(await soon(() => innerWidth === 800 && innerHeight === 600), `size: the page is ${innerWidth} x ${innerHeight}`);
    await hook('testview', { action: 'reset' });
    check(await soon(() => innerWidth === before[0] && innerHeight === before[1]), `reset: the page is ${innerWidth} x ${innerHeight}`);
  }],

  ['font', async (check) => {
    // A font the window fails to find answers with no address, and the page goes on to the next name.
    const failed = await within(ask('font', { name: 'test:fail' }, (r) => r.type === 'font' && r.name === 'test:fail'), 30000, 'font');
    check(failed.url === null, 'test:fail: ' + failed.url);
    const bytes = await fontBytes(['test:fail', 'sans']);
    check(!!bytes && [0x00010000, 0x74727565].includes(new DataView(bytes.buffer).getUint32(0)), 'the page falls back to sans');
  }],

  ['shot', async (check) => {
    const shot = await hook('testshot', { name: 'selftest-shot' });
    check(!shot.error && /selftest-shot\.png$/.test(shot.path || ''), 'a picture: ' + (shot.error || shot.path));
  }],

  ['mouse', async (check) => {
    // A dialog left open by an earlier scenario would take the click.
    document.querySelectorAll('dialog[open]').forEach((d) => d.close());
    const target = document.querySelector('#docs');
    const box = target.getBoundingClientRect();
    const x = box.left + box.width / 2, y = box.top + box.height / 2;
    const clicked = new Promise((resolve) => target.addEventListener('click', resolve, { once: true }));
    const r = await hook('testmouse', { events: [
      { type: 'mouseMoved', x, y }, { type: 'mousePressed', x, y, buttons: 1 }, { wait: 50 }, { type: 'mouseReleased', x, y },
    ] });
    check(!r.error, 'mouse: ' + r.error);
    check(await within(clicked, 5000, 'the click').then(() => true, () => false), 'the page sees the click');
  }],

  ['files', async (check) => {
    // Each hook opens what its variable names, or says cancel; testinput says nothing when unset.
    // testconvert says first how many files it will convert.
    for (const cmd of ['testinput', 'testdir', 'testvoice', 'testconvert']) {
      const answer = within(waitFor((m) => (m.type === 'files' || m.type === 'cancel') && m.purpose === cmd),
        cmd === 'testconvert' ? 600000 : cmd === 'testinput' ? 3000 : 30000, cmd).catch(() => null);
      const convertInfo = cmd === 'testconvert' && within(waitFor(typed('testconvertInfo')), 30000, 'testconvertInfo').catch(() => null);
      send(cmd);
      const m = await answer;
      if (!m) { check(cmd === 'testinput', cmd + ' did not answer'); continue; }
      if (convertInfo) {
        const info = await convertInfo;
        results.skipped = info?.skipped;
        check(info && (m.files?.length ?? 0) >= info.expected, `testconvert: ${m.files?.length ?? 0} of ${info?.expected} files converted`);
      }
      if (m.type === 'cancel' && (cmd === 'testdir' || cmd === 'testvoice')) results.notes.push(`${cmd}: nothing to open; its variable is unset or names nothing there`);
      for (const f of m.files || []) {
        const bytes = new Uint8Array(await (await fetch(f.url)).arrayBuffer());
        check(bytes.length === f.size, `${cmd}: ${f.name} arrived whole`);
        if (/\.pdf$/i.test(f.name)) {
          const ok = await pdfjs.getDocument({ data: bytes }).promise.then(() => true, () => false);
          check(ok, `${cmd}: ${f.name} opens`);
        }
        if (cmd !== 'testvoice') continue;
        // An offline transcription test: the recording is turned into text as voice typing does it.
        if (!(await within(ask('voiceStatus', {}, typed('voiceStatus')), 30000, 'voiceStatus')).ready) {
          results.notes.push('testvoice: voice typing is not set up, so the recording was not transcribed');
          continue;
        }
        const heard = await within(ask('transcribe', { data: base64(bytes), lang: 'auto' }, byId('transcribed')), 200000, 'transcribe');
        check(!heard.error && !!heard.text, `testvoice: ${heard.error || 'no text came back'}`);
      }
    }
    const result = { passed: results.passed.slice(), failed: results.failed.slice(), shown: state.shown?.name ?? null };
    send('testfile', { name: 'selftest-run.json', data: base64(new TextEncoder().encode(JSON.stringify(result, null, 2))) });
  }],
];

const results = { passed: [], failed: [], notes: [] };

window.__selfTest = async (only) => {
  if (only && !scenarios.some(([name]) => name === only)) results.failed.push({ name: only, reasons: ['there is no such scenario'] });
  for (const [name, run] of scenarios) {
    if (only && only !== name) continue;
    const reasons = [];
    try {
      await within(run((ok, what) => { if (!ok) reasons.push(what); }), 900000, name);
    } catch (err) {
      reasons.push(err.message);
    }
    if (reasons.length) results.failed.push({ name, reasons });
    else results.passed.push(name);
  }
  send('selftest', { result: { ok: results.failed.length === 0 && results.passed.length > 0, ...results } });
};
