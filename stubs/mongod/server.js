// Stand-in for a MongoDB server (mongod), which can't be installed here: one standalone server on
// 127.0.0.1:27017 that keeps its data in memory, by database and collection, and speaks the wire
// protocol that MongoDB.Driver 2.30 uses (OP_QUERY for the first handshake, OP_MSG for the rest).
// mingo evaluates the filters, sorts and update operators; bson reads and writes the messages.
"use strict";
const net = require("net");
const { BSON, Long, ObjectId } = require("bson");
const { Query } = require("mingo");
const { update: applyOperators } = require("mingo/updater");

const OP_REPLY = 1, OP_QUERY = 2004, OP_MSG = 2013;
const databases = new Map();
let lastRequestId = 0, lastConnectionId = 0;

function existing(db, name) {
  const collections = databases.get(db);
  return (collections && collections.get(name)) || [];
}

function collection(db, name) {
  if (!databases.has(db)) databases.set(db, new Map());
  const collections = databases.get(db);
  if (!collections.has(name)) collections.set(name, []);
  return collections.get(name);
}

const isReplacement = (update) => !Object.keys(update).some((key) => key.startsWith("$"));

// Applies an update document (replacement or update operators) to a stored document.
function modify(docs, doc, update) {
  if (!isReplacement(update)) {
    applyOperators(doc, update);
    return doc;
  }
  const next = Object.assign({ _id: doc._id }, update);
  docs[docs.indexOf(doc)] = next;
  return next;
}

// A new document for an upsert: the equality fields of the query, then the update.
function upsert(docs, query, update) {
  const seed = {};
  for (const [key, value] of Object.entries(query || {})) {
    const operator = value && typeof value === "object" && Object.keys(value).some((k) => k.startsWith("$"));
    if (!key.startsWith("$") && !operator) seed[key] = value;
  }
  docs.push(seed);
  const doc = modify(docs, seed, update);
  if (doc._id === undefined) doc._id = new ObjectId();
  return doc;
}

function commandError(message, code, codeName) {
  return Object.assign(new Error(message), { code, codeName });
}

function hello() {
  return {
    helloOk: true, ismaster: true, isWritablePrimary: true, maxBsonObjectSize: 16777216,
    maxMessageSizeBytes: 48000000, maxWriteBatchSize: 100000, localTime: new Date(),
    minWireVersion: 0, maxWireVersion: 17, readOnly: false, connectionId: ++lastConnectionId,
  };
}

const commands = {
  hello, isMaster: hello, ismaster: hello,
  ping: () => ({}),
  buildInfo: () => ({ version: "6.0.0", versionArray: [6, 0, 0, 0], maxBsonObjectSize: 16777216 }),
  endSessions: () => ({}),
  insert(cmd, db) {
    const docs = collection(db, cmd.insert);
    const writeErrors = [];
    cmd.documents.forEach((doc, index) => {
      if (doc._id === undefined) doc._id = new ObjectId();
      if (new Query({ _id: doc._id }).find(docs).all().length) {
        writeErrors.push({ index, code: 11000, errmsg: "E11000 duplicate key error collection: " + db + "." + cmd.insert });
      } else docs.push(doc);
    });
    const reply = { n: cmd.documents.length - writeErrors.length };
    if (writeErrors.length) reply.writeErrors = writeErrors;
    return reply;
  },
  find(cmd, db) {
    let cursor = new Query(cmd.filter || {}).find(existing(db, cmd.find));
    if (cmd.sort) cursor = cursor.sort(cmd.sort);
    if (cmd.skip) cursor = cursor.skip(cmd.skip);
    if (cmd.limit) cursor = cursor.limit(Math.abs(cmd.limit));
    return { cursor: { id: Long.ZERO, ns: db + "." + cmd.find, firstBatch: cursor.all() } };
  },
  update(cmd, db) {
    const docs = collection(db, cmd.update);
    const upserted = [];
    let n = 0;
    cmd.updates.forEach((u, index) => {
      let hits = new Query(u.q || {}).find(docs).all();
      if (!u.multi) hits = hits.slice(0, 1);
      hits.forEach((doc) => modify(docs, doc, u.u));
      n += hits.length;
      if (!hits.length && u.upsert) {
        upserted.push({ index, _id: upsert(docs, u.q, u.u)._id });
        n++;
      }
    });
    const reply = { n, nModified: n - upserted.length };
    if (upserted.length) reply.upserted = upserted;
    return reply;
  },
  delete(cmd, db) {
    const docs = existing(db, cmd.delete);
    let n = 0;
    for (const d of cmd.deletes) {
      let hits = new Query(d.q || {}).find(docs).all();
      if (d.limit) hits = hits.slice(0, 1);
      hits.forEach((doc) => docs.splice(docs.indexOf(doc), 1));
      n += hits.length;
    }
    return { n };
  },
  findAndModify(cmd, db) {
    const docs = collection(db, cmd.findAndModify);
    let cursor = new Query(cmd.query || {}).find(docs);
    if (cmd.sort) cursor = cursor.sort(cmd.sort);
    const hit = cursor.all()[0];
    if (!hit) {
      if (!cmd.upsert || cmd.remove) return { lastErrorObject: { n: 0, updatedExisting: false }, value: null };
      const doc = upsert(docs, cmd.query, cmd.update);
      return { lastErrorObject: { n: 1, updatedExisting: false, upserted: doc._id }, value: cmd.new ? doc : null };
    }
    const before = BSON.deserialize(BSON.serialize(hit));
    if (cmd.remove) {
      docs.splice(docs.indexOf(hit), 1);
      return { lastErrorObject: { n: 1 }, value: before };
    }
    const after = modify(docs, hit, cmd.update);
    return { lastErrorObject: { n: 1, updatedExisting: true }, value: cmd.new ? after : before };
  },
  drop(cmd, db) {
    const collections = databases.get(db);
    if (!collections || !collections.delete(cmd.drop)) throw commandError("ns not found", 26, "NamespaceNotFound");
    return { ns: db + "." + cmd.drop, nIndexesWas: 1 };
  },
};

function run(body, db) {
  const name = Object.keys(body)[0];
  const handler = Object.prototype.hasOwnProperty.call(commands, name) && commands[name];
  try {
    if (!handler) throw commandError("no such command: '" + name + "'", 59, "CommandNotFound");
    return Object.assign(handler(body, body.$db || db), { ok: 1 });
  } catch (e) {
    return { ok: 0, errmsg: e.message, code: e.code || 8, codeName: e.codeName || "UnknownError" };
  }
}

function send(socket, responseTo, opCode, payload) {
  const message = Buffer.concat([Buffer.alloc(16), payload]);
  message.writeInt32LE(message.length, 0);
  message.writeInt32LE(++lastRequestId, 4);
  message.writeInt32LE(responseTo, 8);
  message.writeInt32LE(opCode, 12);
  socket.write(message);
}

function handle(socket, message) {
  const requestId = message.readInt32LE(4);
  const opCode = message.readInt32LE(12);
  if (opCode === OP_QUERY) {
    const nameEnd = message.indexOf(0, 20);
    const db = message.toString("utf8", 20, nameEnd).split(".")[0];
    let query = BSON.deserialize(message.subarray(nameEnd + 9));
    if (query.$query) query = query.$query;
    const header = Buffer.alloc(20);
    header.writeInt32LE(1, 16);
    send(socket, requestId, OP_REPLY, Buffer.concat([header, BSON.serialize(run(query, db))]));
  } else if (opCode === OP_MSG) {
    const end = message.length - (message.readUInt32LE(16) & 1 ? 4 : 0);
    let body = {};
    let pos = 20;
    while (pos < end) {
      const kind = message[pos++];
      const size = message.readInt32LE(pos);
      if (kind === 0) {
        body = Object.assign(BSON.deserialize(message.subarray(pos, pos + size)), body);
      } else {
        const nameEnd = message.indexOf(0, pos + 4);
        const documents = [];
        for (let at = nameEnd + 1; at < pos + size; at += message.readInt32LE(at)) {
          documents.push(BSON.deserialize(message.subarray(at, at + message.readInt32LE(at))));
        }
        body[message.toString("utf8", pos + 4, nameEnd)] = documents;
      }
      pos += size;
    }
    send(socket, requestId, OP_MSG, Buffer.concat([Buffer.alloc(5), BSON.serialize(run(body, "admin"))]));
  } else {
    socket.destroy();
  }
}

net.createServer((socket) => {
  let pending = Buffer.alloc(0);
  socket.on("data", (chunk) => {
    pending = Buffer.concat([pending, chunk]);
    while (pending.length >= 4 && pending.length >= pending.readInt32LE(0)) {
      const length = pending.readInt32LE(0);
      handle(socket, pending.subarray(0, length));
      pending = pending.subarray(length);
    }
  });
  socket.on("error", () => socket.destroy());
}).listen(27017, "127.0.0.1", () => console.log("mongod stand-in listening on 127.0.0.1:27017"));
