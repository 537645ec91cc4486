'use strict';
// The companion's citation engine: citeproc-js formats, citation-js reads RIS and BibTeX, and the
// styles and locales bundled with @citation-js/plugin-csl are the engine's. One JSON request per
// line on standard input, one JSON answer per line on standard output: {ok, result} or {ok, error}.
// `node engine.js --locales DIR` writes the bundled locales as DIR/locales-<code>.xml instead.
const crypto = require('crypto');
const fs = require('fs');
const path = require('path');
const readline = require('readline');
const CSL = require('citeproc');
const { plugins } = require('@citation-js/core');
require('@citation-js/plugin-bibtex');
require('@citation-js/plugin-ris');
require('@citation-js/plugin-csl');

// citeproc and citation-js log through console; standard output carries only answers.
console.log = console.info = console.debug = console.error;
const { styles, locales } = plugins.config.get('@csl');
const ID = /^[A-Za-z0-9][A-Za-z0-9._-]{0,159}$/;

const decode = text => text.replace(/&(#x[0-9a-f]+|#\d+|amp|lt|gt|quot|apos|nbsp);/gi, (_, name) =>
  name[0] === '#' ? String.fromCodePoint(name[1] === 'x' || name[1] === 'X' ? parseInt(name.slice(2), 16) : +name.slice(1))
    : { amp: '&', lt: '<', gt: '>', quot: '"', apos: "'", nbsp: '\u00a0' }[name.toLowerCase()]);

function listStyles() {
  return styles.list().map(id => ({ id, title: decode((styles.get(id).match(/<title>([^<]*)<\/title>/) || [, id])[1]) }));
}

// Splits a file into entries so one unreadable entry costs only itself.
function parseEntries(text, extension) {
  let chunks, type, name, macros = '';
  if (extension === '.ris') {
    chunks = text.split(/(?<=^ER {2}-.*$)/m).filter(chunk => /^TY {2}-/m.test(chunk));
    type = '@ris/file'; name = 'RIS record';
  } else {
    const all = text.split(/^(?=[ \t]*@)/m).filter(chunk => /^\s*@/.test(chunk));
    macros = all.filter(chunk => /^\s*@string\b/i.test(chunk)).join('');
    chunks = all.filter(chunk => !/^\s*@(string|comment|preamble)\b/i.test(chunk)).map(chunk => macros + chunk);
    type = '@biblatex/text'; name = 'BibTeX entry';
  }
  const records = [], warnings = [];
  chunks.forEach((chunk, index) => {
    try {
      const parsed = plugins.input.chain(chunk, { forceType: type, generateGraph: false });
      if (parsed.length === 0) throw new Error('nothing readable');
      records.push(...parsed);
    } catch (error) {
      const key = (chunk.slice(macros.length).match(/@\w+\s*[{(]\s*([^,\s]+)/) || [])[1];
      warnings.push(`${name} ${key ? `"${key}"` : index + 1} could not be read: ${String(error.message).split('\n')[0]}`);
    }
  });
  return { records, warnings };
}

function importText({ text, extension }) {
  let found;
  if (extension === '.json') {
    const data = JSON.parse(text);
    if (data === null || typeof data !== 'object') throw new Error('The JSON file holds neither a CSL-JSON array nor a CSL-JSON object.');
    found = { records: Array.isArray(data) ? data : [data], warnings: [] };
  } else if (extension === '.ris' || extension === '.bib') {
    found = parseEntries(text, extension);
  } else {
    throw new Error('Choose a .ris, .bib or .json reference file.');
  }
  const records = [], used = new Set();
  found.records.forEach((record, index) => {
    const label = record && record.id ? `Reference "${record.id}"` : `Reference ${index + 1}`;
    if (record === null || typeof record !== 'object' || Array.isArray(record)) return found.warnings.push(`${label} was skipped: it is not a CSL-JSON object.`);
    if (typeof record.type !== 'string' || !record.type) return found.warnings.push(`${label} was skipped: it has no type.`);
    if (typeof record.title !== 'string' || !record.title.trim()) return found.warnings.push(`${label} was skipped: it has no title.`);
    let id = record.id === undefined || record.id === null ? '' : String(record.id);
    if (!ID.test(id)) {
      // A broken id keeps its usable characters; a missing one comes from the record's content,
      // so importing the same file again gives the same ids. A valid id used twice stays, so the
      // library can skip the repeat.
      const base = id.replace(/[^A-Za-z0-9._-]+/g, '_').replace(/^[^A-Za-z0-9]+/, '').slice(0, 150)
        || 'ref_' + crypto.createHash('sha256').update(JSON.stringify(record)).digest('hex').slice(0, 16);
      id = base;
      for (let n = 2; used.has(id); n++) id = `${base}-${n}`;
    }
    used.add(id);
    records.push({ ...record, id });
  });
  return { records, warnings: found.warnings };
}

// citeproc's HTML becomes runs: each tag sets or clears a format for its content.
const TAGS = { i: ['Italic', true], em: ['Italic', true], b: ['Bold', true], sup: ['Superscript', true], sub: ['Subscript', true] };
const SPANS = { 'font-style:normal': ['Italic', false], 'font-style:italic': ['Italic', true], 'font-weight:normal': ['Bold', false],
  'font-weight:bold': ['Bold', true], 'font-variant:small-caps': ['SmallCaps', true], 'font-variant:normal': ['SmallCaps', false] };

function toRuns(html) {
  const runs = [], stack = [{}];
  html = html.replace(/\s*\n\s*(?=<)|(?<=>)\s*\n\s*/g, '');
  for (const [, close, tag, attributes, text] of html.matchAll(/<(\/?)([a-z]+)([^>]*)>|([^<]+)/gi)) {
    if (text !== undefined) {
      const value = decode(text).replace(/[\u0000-\u001f]+/g, ' ');
      const format = stack[stack.length - 1], last = runs[runs.length - 1];
      if (last && JSON.stringify(last.format) === JSON.stringify(format)) last.text += value;
      else runs.push({ text: value, format });
    } else if (close) {
      if (stack.length > 1) stack.pop();
    } else if (!/\/\s*$/.test(attributes) && tag.toLowerCase() !== 'br') {
      // A block after text (a numeric style's "1." then its entry) is set off by a space.
      if (tag.toLowerCase() === 'div' && runs.length && !/\s$/.test(runs[runs.length - 1].text)) runs[runs.length - 1].text += ' ';
      const style = (attributes.match(/style="([^"]*)"/) || [, ''])[1].replace(/\s|;$/g, '');
      const change = TAGS[tag.toLowerCase()] || SPANS[style];
      stack.push(change ? { ...stack[stack.length - 1], [change[0]]: change[1] } : stack[stack.length - 1]);
    }
  }
  if (runs.length) { runs[0].text = runs[0].text.trimStart(); runs[runs.length - 1].text = runs[runs.length - 1].text.trimEnd(); }
  const kept = runs.filter(run => run.text.length > 0);
  return { text: kept.map(run => run.text).join(''), runs: kept };
}

function format({ citations, options }) {
  const styleXml = options.styleXml || (styles.has(options.styleId) ? styles.get(options.styleId) : '');
  if (!styleXml) throw new Error(`The citation style "${options.styleId}" is not available.`);
  const items = new Map();
  for (const source of citations.flatMap(citation => citation.items.map(item => item.source)).concat(options.bibliographySources || []))
    if (!items.has(String(source.id))) items.set(String(source.id), source);
  const sys = {
    retrieveLocale: lang => locales.has(lang) ? locales.get(lang) : locales.get('en-US'),
    retrieveItem: id => items.get(String(id))
  };
  let engine;
  try {
    engine = new CSL.Engine(sys, styleXml, options.locale || 'en-US', true);
  } catch (error) {
    throw new Error('The citation processor cannot use this CSL style: ' + (error instanceof Error ? error.message : String(error)));
  }
  const category = (styleXml.match(/citation-format="([^"]+)"/) || [])[1];
  const supportsNarrative = engine.opt.xclass === 'in-text' && (category ? category === 'author-date' || category === 'author'
    : !/citation-number/.test((styleXml.match(/<citation[\s>][\s\S]*?<\/citation>/) || [''])[0]));
  if (!supportsNarrative && citations.some(citation => citation.displayMode === 'narrative'))
    throw new Error('Narrative citations require an author-date style. Choose one in Style, or cite this source in parentheses.');
  const clusters = citations.map(citation => ({
    citationID: citation.id,
    citationItems: citation.items.map(item => ({
      id: String(item.source.id), locator: item.locator || undefined, label: item.locator ? item.label || 'page' : undefined,
      prefix: item.prefix || undefined, suffix: item.suffix || undefined, 'suppress-author': !!item.suppressAuthor
    })),
    properties: citation.displayMode === 'narrative' ? { noteIndex: citation.noteIndex, mode: 'composite' } : { noteIndex: citation.noteIndex }
  }));
  const rendered = new Map(engine.rebuildProcessorState(clusters, 'html',
    (options.bibliographySources || []).map(source => String(source.id))).map(([id, , html]) => [id, html]));
  const bibliography = engine.bibliography ? engine.makeBibliography() : false;
  const params = bibliography ? bibliography[0] : {};
  return {
    citations: citations.map(citation => ({ id: citation.id, ...toRuns(rendered.get(citation.id) || '') })),
    bibliography: bibliography ? bibliography[1].map(toRuns) : [],
    hangingIndent: !!params.hangingindent,
    entrySpacing: params.entryspacing || 0,
    lineSpacing: params.linespacing || 0,
    engineVersion: 'citeproc-js ' + CSL.PROCESSOR_VERSION,
    styleDigest: crypto.createHash('sha256').update(styleXml).digest('hex'),
    supportsNarrative
  };
}

if (process.argv[2] === '--locales') {
  fs.mkdirSync(process.argv[3], { recursive: true });
  for (const code of locales.list()) fs.writeFileSync(path.join(process.argv[3], `locales-${code}.xml`), locales.get(code));
} else {
  const commands = { styles: listStyles, import: importText, format };
  readline.createInterface({ input: process.stdin }).on('line', line => {
    let answer;
    try {
      const request = JSON.parse(line);
      if (!commands[request.command]) throw new Error(`Unknown engine command "${request.command}".`);
      answer = { ok: true, result: commands[request.command](request) };
    } catch (error) {
      answer = { ok: false, error: error instanceof Error ? error.message : String(error) };
    }
    process.stdout.write(JSON.stringify(answer) + '\n');
  });
}
