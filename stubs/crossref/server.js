// Stand-in for Crossref's REST API (https://api.crossref.org), which these machines can't reach.
// It answers the two requests the companion's LibraryService sends, searching works.json beside it:
//   GET /works/{doi}                                 the work as `message`, 404 for an unknown DOI
//   GET /works?rows=N&query.bibliographic=WORDS      `message.items`: at most N works whose title,
//                                                    authors or container hold any of the words,
//                                                    most words matched first
// Start: node stubs/crossref/server.js [PORT]  (0 or none = any free port).
// It listens on 127.0.0.1 and prints the port on its first line of output.
'use strict';
const http = require('http');
const fs = require('fs');
const path = require('path');

const works = JSON.parse(fs.readFileSync(path.join(__dirname, 'works.json'), 'utf8')).works;
const port = Number(process.argv[2] || 0);

function words(text) {
  return text.toLowerCase().split(/[^\p{L}\p{N}]+/u).filter(Boolean);
}

function searchable(work) {
  const names = (work.author || []).map(author => [author.given, author.family, author.name].join(' '));
  return new Set(words([...(work.title || []), ...(work['container-title'] || []), ...names].join(' ')));
}

function send(response, status, type, body) {
  response.writeHead(status, { 'Content-Type': type });
  response.end(body);
}

function json(response, message) {
  send(response, 200, 'application/json', JSON.stringify({ message }));
}

const server = http.createServer((request, response) => {
  const url = new URL(request.url, 'http://127.0.0.1');
  const single = /^\/works\/(.+)$/.exec(url.pathname);
  if (single) {
    const doi = decodeURIComponent(single[1]).toLowerCase();
    const work = works.find(item => item.DOI.toLowerCase() === doi);
    return work ? json(response, work) : send(response, 404, 'text/plain', 'Resource not found.');
  }
  if (url.pathname !== '/works') return send(response, 404, 'text/plain', 'Resource not found.');
  const terms = words(url.searchParams.get('query.bibliographic') || '');
  const rows = Number(url.searchParams.get('rows') || 20);
  const items = works
    .map(work => { const found = searchable(work); return { work, score: terms.filter(term => found.has(term)).length }; })
    .filter(item => item.score > 0)
    .sort((a, b) => b.score - a.score);
  json(response, { items: items.slice(0, rows).map(item => item.work) });
});

server.listen(port, '127.0.0.1', () => console.log(server.address().port));
