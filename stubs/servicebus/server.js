// Stand-in for Azure Service Bus, for tests and hand runs on this machine only (127.0.0.1). It is
// not the real service: a small AMQP 1.0 broker (npm rhea + ws) that the real
// Azure.Messaging.ServiceBus client reaches with a connection string such as
//
//   Endpoint=sb://127.0.0.1:PORT;SharedAccessKeyName=RootManageSharedAccessKey;SharedAccessKey=SAS_KEY_VALUE;UseDevelopmentEmulator=true
//
//   node stubs/servicebus/server.js [port] [sharedAccessKey]   prints "servicebus stand-in listening on 127.0.0.1:PORT"
//
// One port serves plain AMQP over TCP and AMQP over WebSocket at /$servicebus/websocket/. The
// client signs in with SASL MSSBCBS and sends its SAS token to $cbs; the token's signature is
// checked against the shared access key (default SAS_KEY_VALUE), and a wrong one is refused. Each
// entity name is one queue: senders append to it, receivers attached to it (or to
// "<topic>/Subscriptions/<name>") are handed its messages, and a message leaves the queue once the
// receiver accepts it.
'use strict';
const crypto = require('crypto');
const http = require('http');
const net = require('net');
const rhea = require('rhea');
const WebSocket = require('ws');

const port = Number(process.argv[2] || 0);
const sharedAccessKey = process.argv[3] || 'SAS_KEY_VALUE';
const queues = new Map();
const receivers = new Map();
let sequenceNumber = 0;

// Messages are kept as the client encoded them, so application property types (int, long, ...)
// reach the receiver unchanged; rhea's decoder is wrapped to keep the raw bytes beside the result.
const decode = rhea.message.decode;
rhea.message.decode = buffer => Object.defineProperty(decode(buffer), 'raw', { value: Buffer.from(buffer) });

// The stored message: the client's header, the broker's annotations (enqueued time, sequence
// number, lock expiry) merged into the client's, then every later section byte for byte.
function brokered(raw) {
  const reader = new rhea.types.Reader(raw);
  const header = [];
  const rest = [];
  let annotations = {};
  while (reader.remaining()) {
    const start = reader.position;
    const section = reader.read();
    const code = Number(section.descriptor.value);
    if (code === 0x72) {
      annotations = rhea.types.unwrap(section.value);
    } else if (code === 0x70) {
      header.push(raw.subarray(start, reader.position));
    } else if (code !== 0x71) {
      rest.push(raw.subarray(start, reader.position));
    }
  }
  const writer = new rhea.types.Writer();
  writer.write(rhea.types.described(rhea.types.wrap_ulong(0x72), rhea.types.wrap_symbolic_map(Object.assign(annotations, {
    'x-opt-enqueued-time': rhea.types.wrap_timestamp(Date.now()),
    'x-opt-sequence-number': rhea.types.wrap_long(++sequenceNumber),
    'x-opt-locked-until': rhea.types.wrap_timestamp(Date.now() + 60000),
  }))));
  return Buffer.concat([...header, writer.toBuffer(), ...rest]);
}

const container = rhea.create_container({ id: 'servicebus-stand-in' });
container.sasl_server_mechanisms.MSSBCBS = () => ({
  outcome: undefined,
  start() {
    this.outcome = true;
    this.username = 'cbs';
  },
});

function entityOf(address) {
  return String(address || '').replace(/^amqps?:\/\/[^/]+\//, '').replace(/\/Subscriptions\/.*$/i, '').toLowerCase();
}

function queueOf(entity) {
  if (!queues.has(entity)) {
    queues.set(entity, []);
  }
  return queues.get(entity);
}

// SharedAccessSignature sr=<url-encoded resource>&sig=<base64 HMAC-SHA256 of "sr\nse">&se=<expiry>&skn=<key name>
function validToken(token) {
  const fields = Object.fromEntries(String(token).replace(/^SharedAccessSignature\s+/, '').split('&').map(part => {
    const index = part.indexOf('=');
    return [part.slice(0, index), part.slice(index + 1)];
  }));
  if (!fields.sr || !fields.sig || !fields.se || Number(fields.se) * 1000 < Date.now()) {
    return false;
  }
  const expected = crypto.createHmac('sha256', sharedAccessKey).update(`${fields.sr}\n${fields.se}`).digest('base64');
  const actual = decodeURIComponent(fields.sig);
  return expected.length === actual.length && crypto.timingSafeEqual(Buffer.from(expected), Buffer.from(actual));
}

function answerPutToken(context) {
  const request = context.message;
  const cbsSender = context.connection.find_sender(sender => sender.source && sender.source.address === '$cbs');
  const accepted = validToken(request.body);
  if (cbsSender) {
    cbsSender.send({
      correlation_id: request.message_id,
      to: request.reply_to,
      application_properties: {
        'status-code': rhea.types.wrap_int(accepted ? 202 : 401),
        'status-description': accepted ? 'Accepted' : 'InvalidSignature: The token has an invalid signature.',
      },
    });
  }
}

// Messages handed to a receiver stay outstanding on its connection until it settles them.
function outstanding(connection) {
  connection.outstanding = connection.outstanding || new Set();
  return connection.outstanding;
}

function deliver(entity) {
  const queue = queueOf(entity);
  for (const sender of receivers.get(entity) || []) {
    while (queue.length > 0 && sender.sendable()) {
      const message = queue.shift();
      const delivery = sender.send(message, crypto.randomBytes(16), 0);
      delivery.entity = entity;
      delivery.stored = message;
      outstanding(sender.connection).add(delivery);
    }
  }
}

// The receiver settles second (peek-lock), so its outcome is confirmed by settling here.
function settle(delivery, outcome) {
  outstanding(delivery.link.connection).delete(delivery);
  if (!delivery.settled) {
    delivery.update(true, outcome);
  }
}

function requeue(delivery, outcome) {
  settle(delivery, outcome);
  queueOf(delivery.entity).unshift(delivery.stored);
  deliver(delivery.entity);
}

// Each link is answered with the client's own settle modes, as Service Bus does; the client's
// concurrent $cbs put-token requests rely on them.
function echoSettleModes(link) {
  link.local.attach.snd_settle_mode = link.remote.attach.snd_settle_mode;
  link.local.attach.rcv_settle_mode = link.remote.attach.rcv_settle_mode;
}

container.on('receiver_open', context => {
  // The client sends to an entity (or to $cbs): echo its target and state the maximum message size.
  echoSettleModes(context.receiver);
  context.receiver.set_target(context.receiver.remote.attach.target);
  context.receiver.local.attach.max_message_size = 1024 * 1024;
});

container.on('sender_open', context => {
  const sender = context.sender;
  echoSettleModes(sender);
  sender.set_source(sender.remote.attach.source);
  const address = sender.remote.attach.source && sender.remote.attach.source.address;
  if (address !== '$cbs') {
    sender.entity = entityOf(address);
    receivers.set(sender.entity, [...(receivers.get(sender.entity) || []), sender]);
  }
});

// A receiver that stops (or waits with a timeout) drains its credit: hand over what is queued,
// then give the rest of the credit back.
container.on('sender_draining', context => {
  if (context.sender.entity) {
    deliver(context.sender.entity);
  }
  context.sender.set_drained(true);
});

container.on('sendable', context => {
  if (context.sender.entity) {
    deliver(context.sender.entity);
  }
});

container.on('message', context => {
  const address = context.receiver.target && context.receiver.target.address;
  if (address === '$cbs') {
    return answerPutToken(context);
  }
  const entity = entityOf(address);
  queueOf(entity).push(brokered(context.message.raw));
  deliver(entity);
});

// AMQP outcomes as the client encodes them: a described empty list (accepted 0x24, rejected 0x25,
// released 0x26, modified 0x27).
const outcome = code => rhea.types.described(rhea.types.wrap_ulong(code), rhea.types.wrap_list([]));
container.on('accepted', context => settle(context.delivery, outcome(0x24)));
container.on('rejected', context => settle(context.delivery, outcome(0x25)));
container.on('released', context => requeue(context.delivery, outcome(0x26)));
container.on('modified', context => requeue(context.delivery, outcome(0x27)));

function forget(link) {
  if (link && link.entity) {
    receivers.set(link.entity, (receivers.get(link.entity) || []).filter(candidate => candidate !== link));
  }
}

container.on('sender_close', context => forget(context.sender));
container.on('disconnected', context => {
  for (const [entity, links] of receivers) {
    receivers.set(entity, links.filter(link => link.connection !== context.connection));
  }
  // Messages handed out on a lost connection and never accepted go back to their queue.
  for (const delivery of [...outstanding(context.connection)]) {
    requeue(delivery);
  }
});
container.on('error', () => {});

const websockets = new WebSocket.Server({ noServer: true, handleProtocols: protocols => protocols.has('AMQPWSB10') ? 'AMQPWSB10' : false });
const httpServer = http.createServer((request, response) => {
  response.writeHead(404);
  response.end();
});
httpServer.on('upgrade', (request, socket, head) => {
  if (!request.url.startsWith('/$servicebus/websocket')) {
    return socket.destroy();
  }
  websockets.handleUpgrade(request, socket, head, websocket => container.websocket_accept(websocket));
});

// Plain AMQP starts with "AMQP"; a WebSocket upgrade starts with "GET".
const server = net.createServer(socket => {
  socket.once('data', chunk => {
    socket.pause();
    socket.unshift(chunk);
    if (chunk.toString('latin1', 0, 3) === 'GET') {
      httpServer.emit('connection', socket);
    } else {
      container.create_connection({}).accept(socket);
    }
    socket.resume();
  });
});

server.listen(port, '127.0.0.1', () => {
  console.log(`servicebus stand-in listening on 127.0.0.1:${server.address().port}`);
});
