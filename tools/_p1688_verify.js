// Reads the current price shown on each 1688 offer page, for the 复核低价 button of the Douyin tab.
//   node _p1688_verify.js <offerId,offerId,...> <out.csv>
// Writes "offerId,price" rows (UTF-8); the price is blank where the page gave none (not found,
// a login or risk page), so the caller can tell "unknown" from "changed".
// Plain Node, no packages. Like the program's PlatformHttp.Resolve, KSU_STANDIN_BASE (when set)
// sends https://HOST/PATH to KSU_STANDIN_BASE/HOST/PATH.
'use strict';
const fs = require('fs');
const http = require('http');
const https = require('https');

const TIMEOUT_MS = 20000;
const PARALLEL = 3;
const UA = 'Mozilla/5.0 (Windows NT 10.0; Win64; x64) AppleWebKit/537.36 (KHTML, like Gecko) Chrome/124.0 Safari/537.36';

function resolve(url) {
  const base = (process.env.KSU_STANDIN_BASE || '').trim();
  if (!base) return url;
  const u = new URL(url);
  return base.replace(/\/+$/, '') + '/' + u.host + u.pathname + u.search;
}

function get(url, redirects = 3) {
  return new Promise((ok, fail) => {
    const lib = url.startsWith('https:') ? https : http;
    const req = lib.get(url, { headers: { 'User-Agent': UA, 'Accept-Language': 'zh-CN,zh;q=0.9' } }, res => {
      if (res.statusCode >= 300 && res.statusCode < 400 && res.headers.location && redirects > 0) {
        res.resume();
        ok(get(new URL(res.headers.location, url).toString(), redirects - 1));
        return;
      }
      const chunks = [];
      res.on('data', c => chunks.push(c));
      res.on('end', () => ok({ status: res.statusCode, body: Buffer.concat(chunks).toString('utf8') }));
    });
    req.setTimeout(TIMEOUT_MS, () => req.destroy(new Error('timeout')));
    req.on('error', fail);
  });
}

// The offer page carries its data as JSON in a script; the displayed price is the first of these.
const PRICE_PATTERNS = [
  /"priceDisplay"\s*:\s*"?(\d+(?:\.\d+)?)/,
  /"price"\s*:\s*"?(\d+(?:\.\d+)?)/,
];

function priceOf(html) {
  for (const re of PRICE_PATTERNS) {
    const m = re.exec(html);
    if (m && parseFloat(m[1]) > 0) return m[1];
  }
  return '';
}

async function priceFor(id) {
  try {
    const page = await get(resolve(`https://detail.1688.com/offer/${id}.html`));
    return page.status === 200 ? priceOf(page.body) : '';
  } catch (e) {
    process.stderr.write(`${id}: ${e.message}\n`);
    return '';
  }
}

function csvField(s) {
  return /[",\r\n]/.test(s) ? '"' + s.replace(/"/g, '""') + '"' : s;
}

async function main() {
  const [idsArg, out] = process.argv.slice(2);
  if (!idsArg || !out) {
    process.stderr.write('usage: node _p1688_verify.js <offerId,...> <out.csv>\n');
    process.exit(2);
  }
  const ids = [...new Set(idsArg.split(',').map(s => s.trim()).filter(Boolean))];
  const prices = new Map();
  let next = 0;
  async function worker() {
    while (next < ids.length) {
      const id = ids[next++];
      prices.set(id, await priceFor(id));
    }
  }
  await Promise.all(Array.from({ length: Math.min(PARALLEL, ids.length) }, worker));
  const lines = ['offerId,price', ...ids.map(id => csvField(id) + ',' + csvField(prices.get(id) || ''))];
  fs.writeFileSync(out, lines.join('\n') + '\n', 'utf8');
  process.stdout.write(`checked ${ids.length}, priced ${[...prices.values()].filter(Boolean).length}\n`);
}

main().catch(e => { process.stderr.write(String(e && e.stack || e) + '\n'); process.exit(1); });
