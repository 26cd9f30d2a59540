// Stand-in for the SmartShare Server on the LAN (UDP 19850 discovery, TCP 19851 JSON lines, TCP 8080 streams),
// its socket.io relay and the update server, all over one shared state, on this machine only.
// The printer and the scanner are devices: a print is written into a folder, a scan is a small PDF made here.
// Settings (environment): SMARTSHARE_SERVER_ID, SMARTSHARE_PIN, SMARTSHARE_PRINTERS (names, comma-separated),
// SMARTSHARE_PRINTER_DIR, SMARTSHARE_UPDATE_DIR, SMARTSHARE_HTTP_PORT (relay and updates), SMARTSHARE_LAN=off.
const dgram = require('dgram');
const fs = require('fs');
const http = require('http');
const net = require('net');
const path = require('path');
const { Server } = require('socket.io');

const env = process.env;
const SERVER_ID = env.SMARTSHARE_SERVER_ID || 'SERVER-01';
const PIN = env.SMARTSHARE_PIN || '1234';
const PRINTERS = (env.SMARTSHARE_PRINTERS || 'Printer Kantor').split(',');
const PRINTER_DIR = env.SMARTSHARE_PRINTER_DIR || path.join(__dirname, 'printed');
const UPDATE_DIR = env.SMARTSHARE_UPDATE_DIR || path.join(__dirname, 'update');
const HTTP_PORT = Number(env.SMARTSHARE_HTTP_PORT || 3000);
const HOST = '127.0.0.1';

const clients = new Map();   // name -> { ip, lastSeen }
const transfers = new Map(); // id -> { sender, receiver, fileName, fileSize, status, upload, download }
let nextTransferId = 1;

function refused(req) {
  if (req.pin !== PIN) return { success: false, message: 'PIN salah.' };
  if (req.targetServerId && req.targetServerId !== SERVER_ID) return { success: false, message: 'Server ID tidak cocok.' };
  return null;
}

// A PDF with one page of text a scanned page.
function makePdf(pageTexts) {
  const objects = ['<< /Type /Catalog /Pages 2 0 R >>', '', '<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica >>'];
  const kids = [];
  for (const text of pageTexts) {
    const content = `BT /F1 14 Tf 72 720 Td (${text}) Tj ET`;
    objects.push(`<< /Length ${content.length} >>\nstream\n${content}\nendstream`);
    objects.push(`<< /Type /Page /Parent 2 0 R /MediaBox [0 0 595 842] /Resources << /Font << /F1 3 0 R >> >> /Contents ${objects.length} 0 R >>`);
    kids.push(`${objects.length} 0 R`);
  }
  objects[1] = `<< /Type /Pages /Kids [${kids.join(' ')}] /Count ${kids.length} >>`;
  let pdf = '%PDF-1.4\n';
  const offsets = objects.map((body, i) => {
    const offset = pdf.length;
    pdf += `${i + 1} 0 obj\n${body}\nendobj\n`;
    return offset;
  });
  const xref = pdf.length;
  pdf += `xref\n0 ${objects.length + 1}\n0000000000 65535 f \n`;
  pdf += offsets.map(o => `${String(o).padStart(10, '0')} 00000 n \n`).join('');
  pdf += `trailer\n<< /Size ${objects.length + 1} /Root 1 0 R >>\nstartxref\n${xref}\n%%EOF\n`;
  return Buffer.from(pdf, 'latin1');
}

const scanPage = (source, n) => `Halaman ${n} - sumber ${source || 'AUTO'} - ${new Date().toISOString()}`;
const scanResult = pages => ({ success: true, fileBuffer: makePdf(pages).toString('base64'), fileName: `Scan_${Date.now()}.pdf` });

function setStatus(req, status) {
  const t = transfers.get(String(req.id));
  if (!t || t.receiver !== req.clientName || t.status !== 'Pending') return { success: false, message: 'Transfer tidak ditemukan.' };
  t.status = status;
  return { success: true };
}

const actions = {
  ping(req, ip) {
    clients.set(req.clientName, { ip, lastSeen: Date.now() });
    return { success: true };
  },
  get_printers: () => ({ success: true, printers: PRINTERS }),
  print(req) {
    if (!PRINTERS.includes(req.targetPrinter)) return { success: false, message: `Printer tidak ditemukan: ${req.targetPrinter}` };
    fs.mkdirSync(PRINTER_DIR, { recursive: true });
    fs.writeFileSync(path.join(PRINTER_DIR, path.basename(req.fileName)), Buffer.from(req.fileBuffer, 'base64'));
    return { success: true, message: `${req.fileName} dicetak di ${req.targetPrinter}.` };
  },
  scan: req => scanResult([scanPage(req.scanSource, 1)]),
  get_clients() {
    const now = Date.now();
    const list = [...clients].map(([name, c]) => ({ name, ip: c.ip, status: now - c.lastSeen < 10000 ? 'Online' : 'Offline' }));
    return { success: true, clients: list };
  },
  request_transfer(req) {
    if (!clients.has(req.receiver)) return { success: false, message: `Penerima tidak dikenal: ${req.receiver}` };
    const id = String(nextTransferId++);
    transfers.set(id, { sender: req.clientName, receiver: req.receiver, fileName: req.fileName, fileSize: req.fileSize, status: 'Pending' });
    return { success: true, id };
  },
  check_transfer_status(req) {
    const t = transfers.get(String(req.id));
    return t ? { success: true, status: t.status } : { success: false, message: 'Transfer tidak ditemukan.' };
  },
  check_inbox(req) {
    const files = [...transfers].filter(([, t]) => t.receiver === req.clientName && t.status === 'Pending')
      .map(([id, t]) => ({ id, sender: t.sender, fileName: t.fileName }));
    return { success: true, files };
  },
  accept_transfer: req => setStatus(req, 'ReadyForStream'),
  reject_transfer: req => setStatus(req, 'Rejected'),
  log_transfer(req) {
    console.log(`log_transfer: ${req.fileName} ke ${req.receiver}: ${req.status}`);
    return { success: true };
  },
};

function answer(req, ip) {
  const action = actions[req.action];
  if (!action) return { success: false, message: `Aksi tidak dikenal: ${req.action}` };
  return (req.action !== 'check_transfer_status' && refused(req)) || action(req, ip);
}

const addressOf = socket => String(socket.remoteAddress || socket.address).replace(/^::ffff:/, '');
const listening = [];

if (env.SMARTSHARE_LAN !== 'off') {
  const udp = dgram.createSocket('udp4');
  udp.on('message', (msg, rinfo) => {
    if (msg.toString() === 'SMARTSHARE_DISCOVERY_PING') udp.send(`SMARTSHARE_DISCOVERY_PONG:${SERVER_ID}`, rinfo.port, rinfo.address);
  });
  udp.bind(19850, HOST);
  listening.push(new Promise(resolve => udp.on('listening', resolve)));

  const requests = net.createServer(sock => {
    let buffered = '';
    sock.on('error', () => {});
    sock.on('data', data => {
      buffered += data;
      let end;
      while ((end = buffered.indexOf('\n')) >= 0) {
        const line = buffered.slice(0, end).replace(/^\uFEFF/, ''); // the client's StreamWriter starts with a BOM
        buffered = buffered.slice(end + 1);
        let reply;
        try { reply = answer(JSON.parse(line), addressOf(sock)); } catch (e) { reply = { success: false, message: e.message }; }
        sock.write(JSON.stringify(reply) + '\n');
      }
    });
  }).listen(19851, HOST);

  // A download waits for its upload; the upload's bytes are passed on to it until the sender closes.
  const streams = net.createServer(sock => {
    let head = Buffer.alloc(0);
    sock.on('error', () => {});
    const onHead = data => {
      head = Buffer.concat([head, data]);
      const end = head.indexOf(10);
      if (end < 0) return;
      sock.removeListener('data', onHead);
      sock.pause();
      let req;
      try { req = JSON.parse(head.subarray(0, end)); } catch { return sock.destroy(); }
      const t = transfers.get(String(req.id));
      if (!t || t.status !== 'ReadyForStream') return sock.destroy();
      if (req.action === 'stream_upload') t.upload = { sock, rest: head.subarray(end + 1) };
      else if (req.action === 'stream_download') t.download = sock;
      if (t.upload && t.download) {
        t.download.write(t.upload.rest);
        t.upload.sock.pipe(t.download);
        t.status = 'Done';
      }
    };
    sock.on('data', onHead);
  }).listen(8080, HOST);
  for (const s of [requests, streams]) listening.push(new Promise(resolve => s.on('listening', resolve)));
}

// Update server: the files of the update folder, under /update/.
const web = http.createServer((req, res) => {
  const name = decodeURIComponent(new URL(req.url, 'http://localhost').pathname);
  if (!name.startsWith('/update/')) {
    res.writeHead(404);
    return res.end();
  }
  fs.readFile(path.join(UPDATE_DIR, path.basename(name)), (err, data) => {
    res.writeHead(err ? 404 : 200);
    res.end(err ? undefined : data);
  });
});

// Relay: each event answered to the socket that asked, with the asking clientName.
const relayEvents = {
  'smartshare-ping': ['ping'],
  'smartshare-get-printers': ['get_printers', 'smartshare-printers-list'],
  'smartshare-print-job': ['print', 'smartshare-job-status'],
  'smartshare-get-clients': ['get_clients', 'smartshare-clients-list'],
};
new Server(web).on('connection', socket => {
  const ip = addressOf(socket.handshake);
  for (const [event, [action, reply]] of Object.entries(relayEvents)) {
    socket.on(event, req => {
      const result = answer({ ...req, action }, ip);
      if (reply) socket.emit(reply, { clientName: req.clientName, ...result });
    });
  }
  socket.on('smartshare-register-client', req => clients.set(req.clientName, { ip, lastSeen: Date.now() }));
  socket.on('smartshare-request-scan', req => {
    const refusal = refused(req);
    if (refusal) return socket.emit('smartshare-scan-result', { clientName: req.clientName, ...refusal });
    socket.data.scan = { source: req.scanSource, pages: [scanPage(req.scanSource, 1)] };
    socket.emit('smartshare-scan-prompt-next', { clientName: req.clientName });
  });
  socket.on('smartshare-scan-prompt-answer', req => {
    const scan = socket.data.scan;
    if (!scan) return;
    if (req.answer) {
      scan.pages.push(scanPage(scan.source, scan.pages.length + 1));
      return socket.emit('smartshare-scan-prompt-next', { clientName: req.clientName });
    }
    socket.data.scan = null;
    socket.emit('smartshare-scan-result', { clientName: req.clientName, ...scanResult(scan.pages) });
  });
});
web.listen(HTTP_PORT, HOST);
listening.push(new Promise(resolve => web.on('listening', resolve)));

Promise.all(listening).then(() => console.log(`SmartShare Server stand-in ${SERVER_ID} siap: relay http://${HOST}:${HTTP_PORT}, LAN ${env.SMARTSHARE_LAN === 'off' ? 'mati' : 'aktif'}`));
