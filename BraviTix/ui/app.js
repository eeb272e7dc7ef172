'use strict';
// BRAVITIX – die Oberfläche. Sie spricht über chrome.webview mit dem Fenster und dem Dienst;
// die Nachrichten beschreibt PROTOKOLL.md.

// ――― Texte ―――

const TEXTE = {
  de: {
    neu: 'Neue Verbindung', ordnerNeu: 'Neuer Ordner', import: 'Import', export: 'Export', symbole: 'Symbole',
    einstellungen: 'Einstellungen', lizenz: 'Lizenz', update: 'Update', info: 'Info',
    willkommen: 'Doppelklick auf eine Verbindung links öffnet sie in einem eigenen Reiter.',
    bearbeiten: 'Bearbeiten', duplizieren: 'Duplizieren', loeschen: 'Löschen', abbrechen: 'Abbrechen', speichern: 'Speichern',
    schliessen: 'Schließen', ja: 'Ja', nein: 'Nein', ok: 'OK', name: 'Name', symbol: 'Symbol', keinSymbol: 'ohne',
    protokoll: 'Protokoll', host: 'Server', port: 'Port', benutzer: 'Benutzer', anmeldung: 'Anmeldung', passwort: 'Passwort',
    schluessel: 'Schlüssel', schluesseldatei: 'Schlüsseldatei', waehlen: 'Wählen …', passphrase: 'Passphrase',
    gespeichert: '(gespeichert)', passwortLoeschen: 'Gespeichertes Passwort löschen', passphraseLoeschen: 'Gespeicherte Passphrase löschen',
    startordner: 'Startordner', terminalDesign: 'Terminal-Design', notiz: 'Notiz', fingerabdruck: 'Fingerabdruck',
    fingerabdruckVergessen: 'Fingerabdruck vergessen', standard: 'Standard', hell: 'Hell', gruen: 'Grün',
    verbindungBearbeiten: 'Verbindung', ordnerBearbeiten: 'Ordner', wirklichLoeschen: 'Wirklich löschen?',
    importTitel: 'Server holen', importArt: 'Aus', importEigen: 'BRAVITIX-Favoriten (.json)',
    importAndere: 'Andere Programme (PuTTY, KiTTY, MobaXterm, WinSCP, FileZilla, Cyberduck, OpenSSH)',
    passwoerterMit: 'Passwörter übernehmen, wo die Datei sie enthält', importiert: '{0} neu, {1} schon vorhanden.',
    exportTitel: 'Server speichern für', format: 'Format', gespeichertIn: 'Gespeichert: ',
    verbinde: 'Verbinde mit', passwortFuer: 'Passwort für', passphraseFuer: 'Passphrase des Schlüssels für',
    hostFrage: 'Der Server ist noch nicht bekannt. Dem Schlüssel vertrauen?', vertrauen: 'Vertrauen', ablehnen: 'Ablehnen',
    pc: 'PC', server: 'Server', terminal: 'Terminal', tauschen: 'Tauschen', trennen: 'Trennen', ueberschreiben: 'Überschreiben',
    hoch: 'Zurück nach oben', neuLaden: 'Neu laden', versteckte: 'Versteckte', umbenennen: 'Umbenennen', rechte: 'Rechte',
    hochladen: 'Hochladen ⇢', hochladenDialog: 'Hochladen …', herunterladen: '⇠ Herunterladen', oeffnen: 'Öffnen',
    ordnerName: 'Name des neuen Ordners', neuerName: 'Neuer Name', rechteOktal: 'Rechte als Oktalzahl (z. B. 644)',
    nichtsGewaehlt: 'Bitte zuerst etwas auswählen.', einesWaehlen: 'Bitte genau einen Eintrag auswählen.',
    getrennt: 'Verbindung getrennt', keinSftp: 'Keine Datei-Verbindung',
    st_wartet: 'wartet', st_laeuft: 'läuft', st_fertig: 'fertig', st_abgebrochen: 'abgebrochen', st_fehler: 'Fehler',
    geaendertFrage: '„{0}“ wurde gespeichert. Die Änderung auf den Server hochladen?',
    beendenFrage: 'BRAVITIX beenden? Offene Verbindungen werden getrennt.', beenden: 'Beenden',
    sprache: 'Sprache', hintergrund: 'Hintergrundfarbe',
    token: 'Token', freischalten: 'Freischalten', freigeschaltet: 'Freigeschaltet.', neuPruefen: 'Neu prüfen',
    tokenEntfernen: 'Token entfernen', rechner: 'Rechner', bis: 'bis',
    updateSuche: 'Suche nach einer neuen Version …', aktuell: 'BRAVITIX ist aktuell.', neueVersion: 'Neue Version:',
    laden: 'Herunterladen', geladen: 'Geladen und geprüft.', installieren: 'Installieren',
    shop: 'Lizenz kaufen', feedback: 'Rückmeldung', kategorieNeu: 'Neue Kategorie', kategorieName: 'Name der Kategorie',
    ordnerUebernehmen: 'Ordner übernehmen …', vorlage: 'Vorlagen zurückholen', bilderHinzu: 'Bilder hinzufügen …',
    entfernen: 'Entfernen', symboleNeu: 'Symbole übernommen.', ablegen: 'Bilder hierher ziehen',
    ftpsExplizit: 'FTPS (explizit)', ftpsImplizit: 'FTPS (implizit, 990)',
  },
  en: {
    neu: 'New connection', ordnerNeu: 'New folder', import: 'Import', export: 'Export', symbole: 'Icons',
    einstellungen: 'Settings', lizenz: 'Licence', update: 'Update', info: 'Info',
    willkommen: 'Double-click a connection on the left to open it in its own tab.',
    bearbeiten: 'Edit', duplizieren: 'Duplicate', loeschen: 'Delete', abbrechen: 'Cancel', speichern: 'Save',
    schliessen: 'Close', ja: 'Yes', nein: 'No', ok: 'OK', name: 'Name', symbol: 'Icon', keinSymbol: 'none',
    protokoll: 'Protocol', host: 'Server', port: 'Port', benutzer: 'User', anmeldung: 'Login', passwort: 'Password',
    schluessel: 'Key', schluesseldatei: 'Key file', waehlen: 'Choose …', passphrase: 'Passphrase',
    gespeichert: '(stored)', passwortLoeschen: 'Delete the stored password', passphraseLoeschen: 'Delete the stored passphrase',
    startordner: 'Start folder', terminalDesign: 'Terminal design', notiz: 'Note', fingerabdruck: 'Fingerprint',
    fingerabdruckVergessen: 'Forget the fingerprint', standard: 'Default', hell: 'Light', gruen: 'Green',
    verbindungBearbeiten: 'Connection', ordnerBearbeiten: 'Folder', wirklichLoeschen: 'Really delete?',
    importTitel: 'Import servers', importArt: 'From', importEigen: 'BRAVITIX favourites (.json)',
    importAndere: 'Other programs (PuTTY, KiTTY, MobaXterm, WinSCP, FileZilla, Cyberduck, OpenSSH)',
    passwoerterMit: 'Take passwords where the file holds them', importiert: '{0} new, {1} already there.',
    exportTitel: 'Save servers for', format: 'Format', gespeichertIn: 'Saved: ',
    verbinde: 'Connecting to', passwortFuer: 'Password for', passphraseFuer: 'Passphrase of the key for',
    hostFrage: 'This server is not known yet. Trust its key?', vertrauen: 'Trust', ablehnen: 'Refuse',
    pc: 'PC', server: 'Server', terminal: 'Terminal', tauschen: 'Swap', trennen: 'Disconnect', ueberschreiben: 'Overwrite',
    hoch: 'Up', neuLaden: 'Refresh', versteckte: 'Hidden', umbenennen: 'Rename', rechte: 'Rights',
    hochladen: 'Upload ⇢', hochladenDialog: 'Upload …', herunterladen: '⇠ Download', oeffnen: 'Open',
    ordnerName: 'Name of the new folder', neuerName: 'New name', rechteOktal: 'Rights as an octal number (e.g. 644)',
    nichtsGewaehlt: 'Please select something first.', einesWaehlen: 'Please select exactly one entry.',
    getrennt: 'Disconnected', keinSftp: 'No file connection',
    st_wartet: 'waiting', st_laeuft: 'running', st_fertig: 'done', st_abgebrochen: 'cancelled', st_fehler: 'error',
    geaendertFrage: '“{0}” was saved. Upload the change to the server?',
    beendenFrage: 'Quit BRAVITIX? Open connections will be closed.', beenden: 'Quit',
    sprache: 'Language', hintergrund: 'Background colour',
    token: 'Token', freischalten: 'Activate', freigeschaltet: 'Activated.', neuPruefen: 'Check again',
    tokenEntfernen: 'Remove token', rechner: 'Computer', bis: 'until',
    updateSuche: 'Looking for a new version …', aktuell: 'BRAVITIX is up to date.', neueVersion: 'New version:',
    laden: 'Download', geladen: 'Downloaded and checked.', installieren: 'Install',
    shop: 'Buy a licence', feedback: 'Feedback', kategorieNeu: 'New category', kategorieName: 'Name of the category',
    ordnerUebernehmen: 'Take over a folder …', vorlage: 'Restore the templates', bilderHinzu: 'Add pictures …',
    entfernen: 'Remove', symboleNeu: 'icons taken over.', ablegen: 'Drop pictures here',
    ftpsExplizit: 'FTPS (explicit)', ftpsImplizit: 'FTPS (implicit, 990)',
  },
};
let sprache = 'de';
const t = k => TEXTE[sprache][k] ?? k;

// ――― Hilfen ―――

const $ = (s, w = document) => w.querySelector(s);

function el(tag, eig, ...kinder) {
  const e = document.createElement(tag);
  for (const [k, v] of Object.entries(eig || {})) {
    if (k.startsWith('on')) e.addEventListener(k.slice(2), v);
    else if (k === 'text') e.textContent = v;
    else if (k === 'value') e.value = v;
    else if (v === true) e.setAttribute(k, '');
    else if (v !== false && v != null) e.setAttribute(k, v);
  }
  for (const k of kinder.flat()) if (k != null) e.append(k);
  return e;
}

/** Ein Knopf mit übersetzter Aufschrift; texteSetzen schreibt sie bei einem Sprachwechsel neu. */
const knopf = (k, f, titel) => el('button', { 'data-t': k, text: t(k), title: titel, onclick: f });
const auswahl = (werte, wert, namen) => el('select', {}, werte.map(w => el('option', { value: w, text: namen[w] ?? w, selected: w === wert })));
const symbolQuelle = datei => 'symbole/' + datei.split('/').map(encodeURIComponent).join('/');
const verbinde = (ordner, name) => (ordner.replace(/\/+$/, '') + '/' + name).replace(/\/\/+/g, '/');
const elternPfad = p => { const i = p.replace(/\/+$/, '').lastIndexOf('/'); return i <= 0 ? '/' : p.slice(0, i); };

function texteSetzen() {
  document.documentElement.lang = sprache;
  document.querySelectorAll('[data-t]').forEach(e => { e.textContent = t(e.dataset.t); });
}

let meldungUhr;
function melden(text, istFehler) {
  const m = $('#meldung');
  m.textContent = text;
  m.className = istFehler ? 'fehler' : '';
  m.hidden = false;
  clearTimeout(meldungUhr);
  meldungUhr = setTimeout(() => { m.hidden = true; }, istFehler ? 8000 : 4000);
}
const fehler = e => melden(e.message || String(e), true);

/** Ein Dialog über allem; gibt den Wert des gewählten Knopfs zurück, null bei Escape. */
function dialog(titel, inhalt, knoepfe) {
  return new Promise(fertig => {
    const huelle = el('div', { class: 'huelle' });
    const zu = w => { huelle.remove(); fertig(w); };
    huelle.append(el('div', { class: 'dialog' }, el('h2', { text: titel }), inhalt,
      el('div', { class: 'knoepfe' }, knoepfe.map(([text, wert, haupt]) => el('button', { class: haupt ? 'haupt' : '', text, onclick: () => zu(wert) })))));
    huelle.addEventListener('keydown', e => {
      if (e.key === 'Escape') zu(null);
      const haupt = knoepfe.find(k => k[2]);
      if (e.key === 'Enter' && haupt && !['TEXTAREA', 'BUTTON'].includes(e.target.tagName)) zu(haupt[1]);
    });
    document.body.append(huelle);
    (huelle.querySelector('input:not([type=checkbox]),select,textarea') || huelle.querySelector('button.haupt')).focus();
  });
}
const frage = (text, ja, nein) => dialog('BRAVITIX', el('p', { text }), [[nein || t('nein'), false], [ja || t('ja'), true, true]]);
async function eingabe(titel, wert = '', typ = 'text') {
  const feld = el('input', { type: typ, value: wert, style: 'width:100%' });
  return await dialog(titel, feld, [[t('abbrechen'), false], [t('ok'), true, true]]) === true ? feld.value : null;
}
const haken = (text, an) => { const h = el('input', { type: 'checkbox', checked: !!an }); return [h, el('label', {}, el('span', { text: '' }), h, el('span', { text }))]; };

// ――― Nachrichten ―――

let naechste = 1;
const warten = {};

function senden(m, p, dateien) {
  return new Promise((ok, nein) => {
    const id = naechste++;
    warten[id] = { ok, nein };
    const text = JSON.stringify({ id, m, p: p || {} });
    if (dateien) chrome.webview.postMessageWithAdditionalObjects(text, dateien);
    else chrome.webview.postMessage(text);
  });
}
const rufe = (m, p) => senden(m, p);

chrome.webview.addEventListener('message', e => {
  const o = JSON.parse(e.data);
  if ('e' in o) return ereignis(o.e, o.p);
  const w = warten[o.id];
  if (!w) return;
  delete warten[o.id];
  if (o.ok) w.ok(o.wert); else w.nein(new Error(o.fehler));
});

function ereignis(e, p) {
  switch (e) {
    case 'lizenz': lizenzZeigen(p); break;
    case 'term': terminalDaten(p); break;
    case 'getrennt': getrennt(p); break;
    case 'transfer': transfer(p); break;
    case 'hostFragen': hostFragen(p); break;
    case 'update': if (updateBalken) updateBalken.value = p.gesamt > 0 ? p.bisher * 100 / p.gesamt : 0; break;
    case 'geaendert': geaendert(p); break;
    case 'schliessenFragen': schliessenFragen(); break;
    case 'fenster': maxZeigen(p.max); break;
  }
}

// ――― Rahmen ―――

const maxZeigen = max => { $('#kMax').textContent = max ? '❐' : '□'; };
const maximieren = async () => maxZeigen((await rufe('fenster.max')).max);

$('#leiste').addEventListener('mousedown', e => {
  if (e.button !== 0 || e.target.closest('button')) return;
  if (e.detail === 2) maximieren(); else rufe('fenster.ziehen');
});
$('#kMin').onclick = () => rufe('fenster.min');
$('#kMax').onclick = maximieren;
$('#kZu').onclick = () => rufe('fenster.zu');
document.querySelectorAll('.rand').forEach(r => r.addEventListener('mousedown', e => { e.preventDefault(); rufe('fenster.groesse', { r: r.dataset.r }); }));
// Vom Desktop gezogene Dateien, die nirgends abgelegt werden, öffnen sonst die Datei im Fenster.
document.addEventListener('dragover', e => e.preventDefault());
document.addEventListener('drop', e => e.preventDefault());

let schliessenOffen = false;
async function schliessenFragen() {
  if (schliessenOffen) return;
  schliessenOffen = true;
  const ja = await frage(t('beendenFrage'), t('beenden'), t('abbrechen'));
  schliessenOffen = false;
  if (ja) rufe('fenster.beenden');
}

let einst = {};
async function einstellungenLaden() {
  einst = await rufe('einstellungen.alle');
  sprache = einst.sprache === 'en' ? 'en' : 'de';
  if (einst.hgFarbe) document.body.style.background = einst.hgFarbe;
  texteSetzen();
}

// ――― Favoriten ―――

let baum = [], gewaehlt = null;

async function baumLaden() {
  try { baum = await rufe('favoriten.liste'); } catch (e) { fehler(e); }
  baumZeigen();
}

function finden(id, liste = baum, eltern = null) {
  for (const [i, k] of liste.entries()) {
    if (k.id === id) return { k, eltern, i };
    const f = k.kinder && finden(id, k.kinder, k);
    if (f) return f;
  }
  return null;
}

function symbolBild(k) {
  return k.symbol
    ? el('img', { class: 'symbol', src: symbolQuelle(k.symbol) })
    : el('span', { class: 'symbol', text: k.art === 'ordner' ? (k.offen ? '📂' : '📁') : '🖥' });
}

function baumZeigen() { $('#baum').replaceChildren(zweig(baum, 0)); }

function zweig(liste, tiefe) {
  const z = el('div');
  liste.forEach((k, i) => {
    const zeile = el('div', {
      class: 'knoten' + (k.id === gewaehlt ? ' gewaehlt' : ''), draggable: 'true', style: `padding-left:${4 + tiefe * 14}px`,
      title: k.art === 'verbindung' ? `${k.protokoll || 'sftp'}://${k.benutzer ? k.benutzer + '@' : ''}${k.host || ''}` : null,
    }, symbolBild(k), el('span', { class: 'name', text: k.name || '' }), el('span', { class: 'aktionen' },
      el('button', { text: '✎', title: t('bearbeiten'), onclick: e => { e.stopPropagation(); bearbeiten(k); } }),
      el('button', { text: '⧉', title: t('duplizieren'), onclick: e => { e.stopPropagation(); duplizieren(k); } }),
      el('button', { text: '🗑', title: t('loeschen'), onclick: e => { e.stopPropagation(); loeschen(k); } })));
    zeile.onclick = () => {
      gewaehlt = k.id;
      if (k.art === 'ordner') {
        k.offen = !k.offen;
        rufe('favoriten.setzen', { id: k.id, feld: 'offen', wert: k.offen }).catch(fehler);
      }
      baumZeigen();
    };
    zeile.ondblclick = () => { if (k.art === 'verbindung') verbinden(k); };
    zeile.ondragstart = e => e.dataTransfer.setData('bravitix/favorit', k.id);
    zeile.ondrop = e => {
      const id = e.dataTransfer.getData('bravitix/favorit');
      if (!id) return;
      e.stopPropagation();
      if (id === k.id) return;
      // Auf einen Ordner: hinein; auf das obere Drittel einer Zeile oder auf eine Verbindung: davor.
      const r = zeile.getBoundingClientRect();
      if (k.art === 'ordner' && e.clientY - r.top > r.height / 3) verschieben(id, k.id, -1);
      else verschieben(id, finden(k.id).eltern?.id || '', i);
    };
    z.append(zeile);
    if (k.art === 'ordner' && k.offen && k.kinder) z.append(zweig(k.kinder, tiefe + 1));
  });
  return z;
}

$('#baum').addEventListener('drop', e => {
  const id = e.dataTransfer.getData('bravitix/favorit');
  if (id) verschieben(id, '', -1);
});

function verschieben(id, ziel, index) {
  rufe('favoriten.verschieben', { id, ziel, index }).then(baumLaden, fehler);
}

/** Neue Einträge kommen in den gewählten Ordner oder in den Ordner der gewählten Verbindung. */
function zielOrdner() {
  const f = gewaehlt && finden(gewaehlt);
  if (!f) return '';
  return f.k.art === 'ordner' ? f.k.id : f.eltern?.id || '';
}

async function duplizieren(k) {
  try { gewaehlt = await rufe('favoriten.duplizieren', { id: k.id }); } catch (e) { fehler(e); }
  baumLaden();
}

async function loeschen(k) {
  if (!await frage(t('wirklichLoeschen') + '\n' + k.name)) return;
  rufe('favoriten.loeschen', { id: k.id }).then(baumLaden, fehler);
}

async function bearbeiten(k) {
  const ordner = k.art === 'ordner';
  const felder = {};
  const feld = (name, eingabeFeld, ...dazu) => {
    felder[name] = eingabeFeld;
    return el('label', {}, el('span', { text: t(name === 'schluessel' ? 'schluesseldatei' : name) }), eingabeFeld, ...dazu);
  };
  let symbol = k.symbol || '';
  const wahl = el('div', { class: 'symbolwahl' });
  const symboleZeigen = kats => wahl.replaceChildren(
    el('button', { text: t('keinSymbol'), onclick: () => { symbol = ''; symboleZeigen(kats); } }),
    ...kats.flatMap(kat => kat.symbole).map(s => el('img', {
      src: symbolQuelle(s.datei), title: s.datei, class: s.datei === symbol ? 'gewaehlt' : null,
      onclick: () => { symbol = s.datei; symboleZeigen(kats); },
    })));
  rufe('symbole.liste').then(symboleZeigen, fehler);
  const inhalt = el('div', { class: 'formular' }, feld('name', el('input', { value: k.name || '' })),
    el('div', { class: 'zeile' }, el('span', { text: t('symbol') }), wahl));
  if (!ordner) {
    const schluessel = el('input', { value: k.schluessel || '' });
    const waehlen = el('button', {
      text: t('waehlen'), onclick: async () => {
        try {
          const p = await rufe('waehlen.dateien', { titel: t('schluesseldatei'), filter: 'schluessel', mehrere: false });
          if (p.length) schluessel.value = p[0];
        } catch (e) { fehler(e); }
      },
    });
    inhalt.append(
      feld('protokoll', auswahl(['sftp', 'ftp', 'ftps', 'ftpsi'], k.protokoll || 'sftp',
        { sftp: 'SFTP (SSH)', ftp: 'FTP', ftps: t('ftpsExplizit'), ftpsi: t('ftpsImplizit') })),
      feld('host', el('input', { value: k.host || '' })),
      feld('port', el('input', { type: 'number', value: k.port || '', placeholder: '22 / 21 / 990' })),
      feld('benutzer', el('input', { value: k.benutzer || '' })),
      feld('anmeldung', auswahl(['passwort', 'schluessel'], k.anmeldung || 'passwort', { passwort: t('passwort'), schluessel: t('schluessel') })),
      feld('passwort', el('input', { type: 'password', placeholder: k.hatPasswort ? t('gespeichert') : '' })));
    if (k.hatPasswort) { const [h, zeile] = haken(t('passwortLoeschen')); felder.passwortLoeschen = h; inhalt.append(zeile); }
    inhalt.append(feld('schluessel', schluessel, waehlen),
      feld('passphrase', el('input', { type: 'password', placeholder: k.hatPassphrase ? t('gespeichert') : '' })));
    if (k.hatPassphrase) { const [h, zeile] = haken(t('passphraseLoeschen')); felder.passphraseLoeschen = h; inhalt.append(zeile); }
    inhalt.append(feld('startordner', el('input', { value: k.startordner || '' })),
      feld('terminalDesign', auswahl(['', 'hell', 'gruen'], k.terminalDesign || '', { '': t('standard'), hell: t('hell'), gruen: t('gruen') })),
      feld('notiz', el('textarea', { rows: 3, value: k.notiz || '' })));
    if (k.fingerabdruck) {
      const [h, zeile] = haken(t('fingerabdruckVergessen'));
      felder.fingerabdruckVergessen = h;
      inhalt.append(el('p', { text: t('fingerabdruck') + ': ' + k.fingerabdruck }), zeile);
    }
  }
  const titel = t(ordner ? 'ordnerBearbeiten' : 'verbindungBearbeiten') + (k.name ? ' – ' + k.name : '');
  if (await dialog(titel, inhalt, [[t('abbrechen'), false], [t('speichern'), true, true]]) !== true) return;
  const p = { art: k.art, symbol };
  if (k.id) p.id = k.id; else p.ordner = zielOrdner();
  for (const [n, e] of Object.entries(felder)) p[n] = e.type === 'checkbox' ? e.checked : e.value;
  if ('port' in p) p.port = parseInt(p.port, 10) || 0;
  try { gewaehlt = await rufe('favoriten.speichern', p); } catch (e) { fehler(e); }
  baumLaden();
}

$('#kNeu').onclick = () => bearbeiten({ art: 'verbindung' });
$('#kOrdner').onclick = () => bearbeiten({ art: 'ordner' });

$('#kImport').onclick = async () => {
  const art = auswahl(['import', 'json'], 'import', { import: t('importAndere'), json: t('importEigen') });
  const [mit, zeile] = haken(t('passwoerterMit'));
  const inhalt = el('div', { class: 'formular' }, el('label', {}, el('span', { text: t('importArt') }), art), zeile);
  if (await dialog(t('importTitel'), inhalt, [[t('abbrechen'), false], [t('ok'), true, true]]) !== true) return;
  try {
    const r = await rufe('favoriten.import', { filter: art.value, passwoerter: mit.checked });
    if (r) melden(t('importiert').replace('{0}', r.neu).replace('{1}', r.doppelt));
  } catch (e) { fehler(e); }
  baumLaden();
};

$('#kExport').onclick = async () => {
  const format = auswahl(['lanvedor', 'putty', 'moba', 'winscp', 'filezilla', 'cyberduck', 'openssh'], 'lanvedor', {
    lanvedor: 'BRAVITIX (.json)', putty: 'PuTTY / KiTTY (.reg)', moba: 'MobaXterm (.mxtsessions)', winscp: 'WinSCP (.ini)',
    filezilla: 'FileZilla (sitemanager.xml)', cyberduck: 'Cyberduck (.duck)', openssh: 'OpenSSH (config)',
  });
  const inhalt = el('div', { class: 'formular' }, el('label', {}, el('span', { text: t('format') }), format));
  if (await dialog(t('exportTitel'), inhalt, [[t('abbrechen'), false], [t('ok'), true, true]]) !== true) return;
  try {
    const pfad = await rufe('favoriten.export', { format: format.value });
    if (pfad) melden(t('gespeichertIn') + pfad);
  } catch (e) { fehler(e); }
};

// ――― Verbindungen und Reiter ―――

const sitzungen = {};
const frueh = {};   // Terminal-Ausgaben, die vor der Antwort auf sitzung.verbinden kommen

async function verbinden(k, extra = {}) {
  melden(t('verbinde') + ' ' + k.name + ' …');
  const flaeche = $('#inhalt');
  try {
    const r = await rufe('sitzung.verbinden', {
      id: k.id, ...extra, spalten: Math.max(80, Math.floor(flaeche.clientWidth / 16)), zeilen: Math.max(24, Math.floor(flaeche.clientHeight / 18)),
    });
    $('#meldung').hidden = true;
    reiterNeu(k, r);
    baumLaden();
  } catch (e) {
    if (e.message !== 'PASSWORT_FEHLT' && e.message !== 'PASSPHRASE_FEHLT') return fehler(e);
    const pw = e.message === 'PASSWORT_FEHLT';
    const w = await eingabe(t(pw ? 'passwortFuer' : 'passphraseFuer') + ' ' + k.name, '', 'password');
    if (w) verbinden(k, { ...extra, [pw ? 'passwort' : 'passphrase']: w });
  }
}

async function hostFragen(p) {
  const ja = await frage(`${t('hostFrage')}\n\n${p.host}\n${p.art}\n${p.fingerabdruck}`, t('vertrauen'), t('ablehnen'));
  rufe('hostAntwort', { frage: p.frage, ja: !!ja }).catch(fehler);
}

function reiterNeu(k, antwort) {
  const r = { sid: antwort.sitzung, name: k.name, favorit: k, hatFern: antwort.ordner != null, hatTerminal: antwort.terminal };
  r.pc = dateiFenster(r, 'pc');
  r.server = dateiFenster(r, 'server');
  r.term = terminalFenster(r);
  r.links = r.hatFern ? 'pc' : 'terminal';
  r.rechts = r.hatFern ? 'server' : 'pc';
  r.ueberschreiben = el('input', { type: 'checkbox', checked: true });
  const arten = ['pc', 'server', 'terminal'].filter(a => (a !== 'server' || r.hatFern) && (a !== 'terminal' || r.hatTerminal));
  const seitenWahl = seite => {
    const s = el('select', {}, arten.map(a => el('option', { value: a, 'data-t': a, text: t(a) })));
    s.value = r[seite];
    s.onchange = () => {
      // Dieselbe Art auf beiden Seiten geht nicht: dann tauschen die Seiten.
      const andere = seite === 'links' ? 'rechts' : 'links';
      if (r[andere] === s.value) r[andere] = r[seite];
      r[seite] = s.value;
      seitenZeigen(r);
    };
    return s;
  };
  r.wahlLinks = seitenWahl('links');
  r.wahlRechts = seitenWahl('rechts');
  r.seiteLinks = el('div', { class: 'seite' });
  r.seiteRechts = el('div', { class: 'seite' });
  r.el = el('div', { class: 'sitzung' },
    el('div', { class: 'werkzeuge' }, r.wahlLinks,
      knopf('tauschen', () => { [r.links, r.rechts] = [r.rechts, r.links]; seitenZeigen(r); }),
      r.wahlRechts, el('label', {}, r.ueberschreiben, el('span', { 'data-t': 'ueberschreiben', text: t('ueberschreiben') })),
      el('span', { style: 'flex:1' }), antwort.sftpFehler ? el('span', { text: antwort.sftpFehler, class: 'hinweis' }) : null,
      knopf('trennen', () => trennen(r))),
    el('div', { class: 'seiten' }, r.seiteLinks, r.seiteRechts));
  r.tab = el('span', { class: 'tab', text: k.name, onclick: () => zeigen(r) });
  $('#reiter').append(r.tab);
  sitzungen[r.sid] = r;
  seitenZeigen(r);
  zeigen(r);
  (frueh[r.sid] || []).forEach(terminalDaten);
  delete frueh[r.sid];
  rufe('lokal.start').then(p => laden(r, r.pc, p), fehler);
  if (r.hatFern) laden(r, r.server, antwort.ordner);
}

function seitenZeigen(r) {
  r.wahlLinks.value = r.links;
  r.wahlRechts.value = r.rechts;
  r.seiteLinks.replaceChildren(r[r.links === 'terminal' ? 'term' : r.links].el);
  r.seiteRechts.replaceChildren(r[r.rechts === 'terminal' ? 'term' : r.rechts].el);
}

function zeigen(r) {
  document.querySelectorAll('#reiter .tab').forEach(x => x.classList.toggle('aktiv', x === r.tab));
  $('#inhalt').replaceChildren(r.el);
}

function trennen(r) {
  rufe('sitzung.trennen', { sitzung: r.sid }).catch(fehler);
  delete sitzungen[r.sid];
  r.tab.remove();
  const naechster = Object.values(sitzungen)[0];
  if (naechster) zeigen(naechster);
  else { $('#inhalt').replaceChildren(el('p', { id: 'willkommen', 'data-t': 'willkommen', text: t('willkommen') })); }
}

function getrennt(p) {
  const r = sitzungen[p.sitzung];
  if (!r) return;
  r.tab.classList.add('getrennt');
  terminalSchreiben(r.term, `\r\n[${t('getrennt')}]\r\n`);
}

// ――― Datei-Fenster: PC und Server ―――

function dateiFenster(r, art) {
  const f = { art, pfad: '', eltern: null, eintraege: [], wahl: new Set(), versteckte: false };
  const server = art === 'server';
  f.pfadFeld = el('input', { class: 'pfad', onkeydown: e => { if (e.key === 'Enter') laden(r, f, f.pfadFeld.value); } });
  const gewaehlte = () => f.eintraege.filter(x => f.wahl.has(x.pfad));
  const eines = () => { const g = gewaehlte(); if (g.length !== 1) { melden(t('einesWaehlen'), true); return null; } return g[0]; };
  const mehrere = () => { const g = gewaehlte(); if (!g.length) melden(t('nichtsGewaehlt'), true); return g; };
  const versteckte = el('input', { type: 'checkbox', onchange: e => { f.versteckte = e.target.checked; laden(r, f, f.pfad); } });
  const danach = p => p.then(() => laden(r, f, f.pfad), fehler);
  const werkzeuge = el('div', { class: 'werkzeuge' }, f.pfadFeld,
    el('button', { text: '↑', title: t('hoch'), onclick: () => { if (f.eltern != null) laden(r, f, f.eltern); } }),
    el('button', { text: '⟳', title: t('neuLaden'), onclick: () => laden(r, f, f.pfad) }),
    el('label', {}, versteckte, el('span', { 'data-t': 'versteckte', text: t('versteckte') })),
    knopf('ordnerNeu', async () => {
      const name = await eingabe(t('ordnerName'));
      if (name) danach(server ? rufe('sitzung.ordnerNeu', { sitzung: r.sid, pfad: verbinde(f.pfad, name) }) : rufe('lokal.ordnerNeu', { ordner: f.pfad, name }));
    }),
    knopf('umbenennen', async () => {
      const e = eines();
      const name = e && await eingabe(t('neuerName'), e.name);
      if (name) danach(server ? rufe('sitzung.umbenennen', { sitzung: r.sid, alt: e.pfad, neu: verbinde(f.pfad, name) }) : rufe('lokal.umbenennen', { alt: e.pfad, neu: name }));
    }),
    knopf('loeschen', async () => {
      const g = mehrere();
      if (!g.length || !await frage(t('wirklichLoeschen') + '\n' + g.map(x => x.name).join('\n'))) return;
      const pfade = g.map(x => x.pfad);
      danach(server ? rufe('sitzung.loeschen', { sitzung: r.sid, pfade }) : rufe('lokal.loeschen', { pfade }));
    }),
    server ? knopf('rechte', async () => {
      const e = eines();
      const w = e && await eingabe(t('rechteOktal'), oktal(e.rechte));
      if (w == null) return;
      if (!/^[0-7]{3}$/.test(w)) return melden(t('rechteOktal'), true);
      danach(rufe('sitzung.rechte', { sitzung: r.sid, pfad: e.pfad, modus: parseInt(w, 10) }));
    }) : null,
    server ? knopf('herunterladen', () => { const g = mehrere(); if (g.length) herunterladen(r, g.map(x => x.pfad)); }) : knopf('hochladen', () => {
      const g = mehrere();
      if (g.length) hochladen(r, { pfade: g.map(x => x.pfad) });
    }),
    server ? knopf('hochladenDialog', () => hochladen(r, {})) : null,
    knopf('oeffnen', () => { const e = eines(); if (e) oeffnen(r, f, e); }));
  f.liste = el('div', { class: 'liste' });
  f.el = el('div', { class: 'fenster' }, werkzeuge, f.liste);
  // Ziehen zwischen den Fenstern überträgt; vom Desktop auf den Server lädt hoch.
  f.el.addEventListener('dragover', e => { e.preventDefault(); f.el.classList.add('ziel'); });
  f.el.addEventListener('dragleave', () => f.el.classList.remove('ziel'));
  f.el.addEventListener('drop', e => {
    e.preventDefault();
    f.el.classList.remove('ziel');
    const intern = e.dataTransfer.getData('bravitix/dateien');
    if (intern) {
      const d = JSON.parse(intern);
      if (d.art === 'pc' && server) hochladen(r, { pfade: d.pfade });
      if (d.art === 'server' && !server) herunterladen(r, d.pfade);
    } else if (server && e.dataTransfer.files.length) hochladen(r, {}, e.dataTransfer.files);
  });
  return f;
}

/** "-rw-r--r--" als "644". */
function oktal(rechte) {
  if (!rechte || rechte.length < 10) return '644';
  let s = '';
  for (let i = 1; i < 10; i += 3) s += (rechte[i] === 'r' ? 4 : 0) + (rechte[i + 1] === 'w' ? 2 : 0) + ('xst'.includes(rechte[i + 2]) ? 1 : 0);
  return s;
}

async function laden(r, f, pfad) {
  try {
    const w = f.art === 'pc'
      ? await rufe('lokal.liste', { pfad, versteckte: f.versteckte })
      : await rufe('sitzung.liste', { sitzung: r.sid, pfad, versteckte: f.versteckte });
    Object.assign(f, { pfad: w.pfad, eltern: w.eltern, eintraege: w.eintraege });
    f.wahl.clear();
    f.pfadFeld.value = w.pfad;
    listeZeigen(r, f);
  } catch (e) { fehler(e); }
}

const groesse = n => n < 1024 ? n + ' B' : n < 1048576 ? (n / 1024).toFixed(1) + ' KB' : n < 1073741824 ? (n / 1048576).toFixed(1) + ' MB' : (n / 1073741824).toFixed(2) + ' GB';

function listeZeigen(r, f) {
  const zeilen = f.eintraege.map(x => {
    const z = el('tr', { class: f.wahl.has(x.pfad) ? 'gewaehlt' : null, draggable: 'true' },
      el('td', { text: (x.ordner ? '📁 ' : '📄 ') + x.name }), el('td', { class: 'zahl', text: x.ordner ? '' : groesse(x.groesse) }),
      el('td', { text: (x.geaendert || '').replace('T', ' ') }), el('td', { text: x.rechte || x.art || '' }));
    z.onclick = e => {
      if (!e.ctrlKey) f.wahl.clear();
      if (f.wahl.has(x.pfad)) f.wahl.delete(x.pfad); else f.wahl.add(x.pfad);
      listeZeigen(r, f);
    };
    z.ondblclick = () => { if (x.ordner) laden(r, f, x.pfad); else oeffnen(r, f, x); };
    z.ondragstart = e => {
      if (!f.wahl.has(x.pfad)) { f.wahl.clear(); f.wahl.add(x.pfad); }
      e.dataTransfer.setData('bravitix/dateien', JSON.stringify({ art: f.art, pfade: [...f.wahl] }));
    };
    return z;
  });
  const hoch = f.eltern != null ? el('tr', { ondblclick: () => laden(r, f, f.eltern) }, el('td', { text: '📁 ..' })) : null;
  f.liste.replaceChildren(el('table', {}, hoch, zeilen));
}

/** Hochladen in den Ordner des Server-Fensters: gewählte Pfade, vom Desktop gezogene Dateien oder der Dateidialog. */
function hochladen(r, p, dateien) {
  senden('sitzung.hochladen', { sitzung: r.sid, ziel: r.server.pfad, ueberschreiben: r.ueberschreiben.checked, ...p }, dateien).catch(fehler);
}

/** Herunterladen in den Ordner des PC-Fensters; zeigt es die Laufwerke, fragt der Ordnerdialog. */
function herunterladen(r, quellen) {
  const p = { sitzung: r.sid, quellen, ueberschreiben: r.ueberschreiben.checked };
  if (r.pc.pfad) p.ziel = r.pc.pfad;
  rufe('sitzung.herunterladen', p).catch(fehler);
}

function oeffnen(r, f, x) {
  if (x.ordner) return laden(r, f, x.pfad);
  (f.art === 'server' ? rufe('sitzung.oeffnen', { sitzung: r.sid, pfad: x.pfad }) : rufe('oeffnen', { ziel: x.pfad })).catch(fehler);
}

const geaendertOffen = new Set();
async function geaendert(p) {
  if (geaendertOffen.has(p.lokal)) return;
  geaendertOffen.add(p.lokal);
  const name = p.ziel.split('/').pop();
  if (await frage(t('geaendertFrage').replace('{0}', name), t('hochladen').replace(' ⇢', ''), t('nein')))
    await rufe('sitzung.hochladen', { sitzung: p.sitzung, ziel: elternPfad(p.ziel), pfade: [p.lokal], ueberschreiben: true }).catch(fehler);
  geaendertOffen.delete(p.lokal);
}

// ――― Übertragungen ―――

const transfers = {};
/** Die Zeile bleibt dieselbe und wird nur nachgeführt: ein Klick auf ihren Knopf geht sonst beim nächsten Stand verloren. */
function transfer(p) {
  const z = transfers[p.tid] ??= el('div', { class: 'transfer' }, el('span'), el('progress', { max: 100 }), el('span'), el('button'));
  if (!z.isConnected) $('#transfers').append(z);
  const prozent = p.gesamt > 0 ? Math.floor(p.erreicht * 100 / p.gesamt) : p.status === 'fertig' ? 100 : 0;
  const laeuft = p.status === 'wartet' || p.status === 'laeuft';
  const [name, balken, stand, taste] = z.children;
  name.textContent = (p.art === 'hoch' ? '⇡ ' : '⇣ ') + p.name + (p.von > 1 ? ` (${p.nr}/${p.von})` : '');
  balken.value = prozent;
  stand.textContent = `${prozent} % · ${t('st_' + p.status)}${p.fehler ? ': ' + p.fehler : ''}`;
  taste.textContent = laeuft ? t('abbrechen') : '✕';
  taste.onclick = laeuft
    ? () => rufe('sitzung.abbrechen', { sitzung: p.sitzung, tid: p.tid }).catch(fehler)
    : () => { z.remove(); delete transfers[p.tid]; };
  const r = sitzungen[p.sitzung];
  if (r && p.status === 'fertig') {
    if (p.art === 'hoch') laden(r, r.server, r.server.pfad);
    else if (r.pc.pfad) laden(r, r.pc, r.pc.pfad);
  }
}

// ――― Terminal ―――

function terminalFenster(r) {
  const f = { zeilen: [''], x: 0, rest: '', dekoder: new TextDecoder('utf-8') };
  f.el = el('pre', { class: 'terminal design-' + (r.favorit.terminalDesign || 'standard'), tabindex: 0 });
  // Eine Eingabe nach der anderen, sonst kommen schnell getippte Tasten vertauscht an; was währenddessen getippt wird, geht gesammelt mit.
  let puffer = '', unterwegs = false;
  const tippen = async text => {
    puffer += text;
    if (unterwegs) return;
    unterwegs = true;
    while (puffer) {
      const stueck = puffer;
      puffer = '';
      await rufe('sitzung.eingabe', { sitzung: r.sid, text: stueck }).catch(fehler);
    }
    unterwegs = false;
  };
  const tasten = { Enter: '\r', Backspace: '\x7f', Tab: '\t', Escape: '\x1b', ArrowUp: '\x1b[A', ArrowDown: '\x1b[B', ArrowRight: '\x1b[C',
    ArrowLeft: '\x1b[D', Home: '\x1b[H', End: '\x1b[F', Delete: '\x1b[3~', PageUp: '\x1b[5~', PageDown: '\x1b[6~' };
  f.el.addEventListener('keydown', e => {
    let text = tasten[e.key];
    if (e.ctrlKey && !e.altKey && e.key.length === 1 && /[a-z@\[\\\]^_]/i.test(e.key)) {
      if (e.key.toLowerCase() === 'v') return;   // Einfügen kommt über "paste"
      text = String.fromCharCode(e.key.toUpperCase().charCodeAt(0) & 31);
    } else if (!text && e.key.length === 1 && !e.ctrlKey && !e.metaKey) text = e.key;
    if (!text) return;
    e.preventDefault();
    tippen(text);
  });
  f.el.addEventListener('paste', e => { e.preventDefault(); tippen(e.clipboardData.getData('text')); });
  // Die Größe in Zeichen geht an den Server, sobald sich das Fenster ändert.
  let uhr, alt = '';
  new ResizeObserver(() => {
    clearTimeout(uhr);
    uhr = setTimeout(() => {
      if (!f.el.isConnected) return;
      const probe = el('span', { text: 'M'.repeat(10) });
      f.el.append(probe);
      const b = probe.getBoundingClientRect();
      probe.remove();
      const spalten = Math.floor((f.el.clientWidth - 12) / (b.width / 10)), zeilen = Math.floor((f.el.clientHeight - 12) / b.height);
      if (spalten > 0 && zeilen > 0 && alt !== spalten + 'x' + zeilen) {
        alt = spalten + 'x' + zeilen;
        rufe('sitzung.groesse', { sitzung: r.sid, spalten, zeilen }).catch(() => {});
      }
    }, 200);
  }).observe(f.el);
  return f;
}

function terminalDaten(p) {
  const r = sitzungen[p.sitzung];
  if (!r) { (frueh[p.sitzung] ??= []).push(p); return; }
  const bytes = Uint8Array.from(atob(p.daten), c => c.charCodeAt(0));
  terminalSchreiben(r.term, r.term.dekoder.decode(bytes, { stream: true }));
}

/** Schreibt Text ins Terminal: Steuerfolgen fallen weg, \r springt an den Zeilenanfang, \b einen Schritt zurück. */
function terminalSchreiben(f, neu) {
  let text = f.rest + neu;
  // Eine Steuerfolge, die am Ende des Stücks abreißt, wartet auf das nächste.
  const ende = text.lastIndexOf('\x1b');
  f.rest = ende >= 0 && /^\x1b(\[[0-?]*[ -\/]*|\][^\x07\x1b]*|[()#])?$/.test(text.slice(ende)) ? text.slice(ende) : '';
  if (f.rest) text = text.slice(0, ende);
  text = text.replace(/\x1b\[[0-?]*[ -\/]*[@-~]|\x1b\][^\x07\x1b]*(\x07|\x1b\\)|\x1b[()#]./g, '').replace(/\x1b./g, '');
  for (const z of text) {
    if (z === '\n') { f.zeilen.push(''); f.x = 0; }
    else if (z === '\r') f.x = 0;
    else if (z === '\b') f.x = Math.max(0, f.x - 1);
    else if (z === '\t') f.x = (Math.floor(f.x / 8) + 1) * 8;
    else if (z >= ' ') {
      const l = f.zeilen[f.zeilen.length - 1];
      f.zeilen[f.zeilen.length - 1] = l.slice(0, f.x).padEnd(f.x) + z + l.slice(f.x + 1);
      f.x++;
    }
  }
  if (f.zeilen.length > 3000) f.zeilen.splice(0, f.zeilen.length - 3000);
  f.el.textContent = f.zeilen.join('\n');
  f.el.scrollTop = f.el.scrollHeight;
}

// ――― Symbole ―――

$('#kSymbole').onclick = async () => {
  const inhalt = el('div', { class: 'symbole' });
  const anzahl = n => { melden(n + ' ' + t('symboleNeu')); neu(); };
  // Ein abgebrochener Dialog liefert 0: dann gibt es nichts zu melden.
  const ausDialog = n => { if (n) anzahl(n); };
  const neu = async () => {
    let kats = [];
    try { kats = await rufe('symbole.liste'); } catch (e) { fehler(e); }
    inhalt.replaceChildren(el('div', { class: 'reihe' },
      knopf('kategorieNeu', async () => {
        const name = await eingabe(t('kategorieName'));
        if (name) rufe('symbole.kategorieNeu', { name }).then(neu, fehler);
      }),
      knopf('ordnerUebernehmen', () => rufe('symbole.ordner').then(ausDialog, fehler)),
      knopf('vorlage', () => rufe('symbole.vorlage').then(anzahl, fehler))),
    ...kats.map(k => {
      const box = el('div', { class: 'kategorie', title: t('ablegen') }, el('h3', { text: k.name }), el('div', { class: 'reihe' },
        knopf('bilderHinzu', () => rufe('symbole.hinzufuegen', { kategorie: k.name }).then(ausDialog, fehler)),
        knopf('umbenennen', async () => {
          const name = await eingabe(t('neuerName'), k.name);
          if (name) rufe('symbole.kategorieUmbenennen', { alt: k.name, neu: name }).then(neu, fehler);
        }),
        knopf('loeschen', async () => {
          if (await frage(t('wirklichLoeschen') + '\n' + k.name)) rufe('symbole.kategorieLoeschen', { name: k.name }).then(neu, fehler);
        })),
      el('div', { class: 'bilder' }, k.symbole.map(s => el('span', { class: 'bild', title: s.name }, el('img', { src: symbolQuelle(s.datei) }),
        el('button', { text: '✕', title: t('entfernen'), onclick: () => rufe('symbole.entfernen', { datei: s.datei }).then(neu, fehler) })))));
      box.addEventListener('drop', e => {
        if (!e.dataTransfer.files.length) return;
        e.preventDefault();
        senden('symbole.hinzufuegen', { kategorie: k.name }, e.dataTransfer.files).then(anzahl, fehler);
      });
      return box;
    }));
  };
  await neu();
  await dialog(t('symbole'), inhalt, [[t('schliessen'), null, true]]);
  baumLaden();
};

// ――― Einstellungen, Lizenz, Update, Info ―――

$('#kEinstellungen').onclick = async () => {
  const sp = auswahl(['de', 'en'], sprache, { de: 'Deutsch', en: 'English' });
  const farbe = el('input', { type: 'color', value: einst.hgFarbe || '#070d16' });
  const inhalt = el('div', { class: 'formular' }, el('label', {}, el('span', { text: t('sprache') }), sp),
    el('label', {}, el('span', { text: t('hintergrund') }), farbe));
  if (await dialog(t('einstellungen'), inhalt, [[t('abbrechen'), false], [t('speichern'), true, true]]) !== true) return;
  try {
    await rufe('einstellungen.setzen', { name: 'sprache', wert: sp.value });
    await rufe('fenster.farbe', { hg: farbe.value });
    await einstellungenLaden();
    document.body.style.background = farbe.value;
    baumZeigen();
  } catch (e) { fehler(e); }
};

function lizenzZeigen(z) {
  const l = $('#lizenzText');
  l.textContent = z.text || '';
  l.classList.toggle('warnung', !z.darf);
}

$('#kLizenz').onclick = async () => {
  const text = el('p'), angaben = el('p'), token = el('input', { placeholder: 'LANVEDOR-…' });
  const zeigen = z => {
    lizenzZeigen(z);
    text.textContent = z.text;
    angaben.textContent = [z.inhaber, z.email, z.bis && t('bis') + ' ' + z.bis, z.abgelehnt].filter(Boolean).concat(t('rechner') + ': ' + z.rechner).join('\n');
  };
  const mit = f => async () => { try { await f(); } catch (e) { fehler(e); } };
  try { zeigen(await rufe('lizenz.zustand')); } catch (e) { return fehler(e); }
  const freischalten = mit(async () => {
    const a = await rufe('lizenz.aktivieren', { token: token.value });
    zeigen(a.zustand);
    melden(a.ok ? t('freigeschaltet') : a.fehler, !a.ok);
  });
  // Enter im Token-Feld schaltet frei, statt den Dialog zu schließen.
  token.addEventListener('keydown', e => { if (e.key === 'Enter') { e.stopPropagation(); freischalten(); } });
  const inhalt = el('div', { class: 'formular' }, text, angaben, el('label', {}, el('span', { text: t('token') }), token), el('div', { class: 'reihe' },
    el('button', { text: t('freischalten'), onclick: freischalten }),
    el('button', { text: t('neuPruefen'), onclick: mit(async () => zeigen(await rufe('lizenz.pruefen'))) }),
    el('button', { text: t('tokenEntfernen'), onclick: mit(async () => zeigen(await rufe('lizenz.entfernen'))) })));
  await dialog(t('lizenz'), inhalt, [[t('schliessen'), null, true]]);
};

let updateBalken = null;
$('#kUpdate').onclick = async () => {
  const text = el('p', { text: t('updateSuche') }), knopfLaden = el('button', { hidden: true });
  updateBalken = el('progress', { max: 100, value: 0, hidden: true });
  const offen = dialog(t('update'), el('div', {}, text, updateBalken, knopfLaden), [[t('schliessen'), null, true]]);
  try {
    const r = await rufe('update.pruefen');
    text.textContent = r.neu ? t('neueVersion') + ' ' + r.version : r.fehler || t('aktuell');
    if (r.neu) {
      knopfLaden.hidden = false;
      knopfLaden.textContent = t('laden');
      knopfLaden.onclick = async () => {
        knopfLaden.disabled = true;
        updateBalken.hidden = false;
        const h = await rufe('update.holen');
        if (!h.ok) { text.textContent = h.fehler; return; }
        text.textContent = t('geladen');
        knopfLaden.disabled = false;
        knopfLaden.textContent = t('installieren');
        knopfLaden.onclick = async () => {
          const s = await rufe('update.starten', { pfad: h.pfad });
          if (!s.ok) text.textContent = s.fehler;
        };
      };
    }
  } catch (e) { text.textContent = e.message; }
  await offen;
  updateBalken = null;
};

$('#kInfo').onclick = async () => {
  let i;
  try { i = await rufe('programm.info'); } catch (e) { return fehler(e); }
  const link = (k, ziel) => el('button', { text: t(k), onclick: () => rufe('oeffnen', { ziel }).catch(fehler) });
  await dialog(t('info'), el('div', {}, el('p', { text: `${i.name} ${i.version}` }),
    el('pre', { class: 'neu', text: sprache === 'en' ? i.whatsNew : i.wasIstNeu }),
    el('div', { class: 'reihe' }, link('shop', i.shop), link('feedback', i.feedback))), [[t('schliessen'), null, true]]);
};

// ――― Start ―――

(async () => {
  try { await einstellungenLaden(); } catch (e) { fehler(e); }
  await baumLaden();
  rufe('lizenz.zustand').then(lizenzZeigen, fehler);
  rufe('fenster.bereit').then(w => maxZeigen(w.max));
})();
