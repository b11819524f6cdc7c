// Stand-in for a MongoDB server: no MongoDB can be installed on this machine, so this small in-memory
// server speaks the wire protocol (OP_QUERY and OP_MSG) for the commands the MongoDB .NET driver 2.30
// sends on Melnoren's jobs. Matching, update operators and aggregation are done by mingo.
// Start: node server.js [port]   (default 27017, or MONGO_PORT)
const net = require("net");
const { BSON, ObjectId } = require("bson");
const { Query, Aggregator } = require("mingo");
const { update: applyUpdate } = require("mingo/updater");

const port = Number(process.argv[2] || process.env.MONGO_PORT || 27017);
const databases = new Map(); // db name -> Map(collection name -> array of documents)
let requestCounter = 0;
let connectionCounter = 0;

function collection(db, name, create = true) {
  if (!databases.has(db)) databases.set(db, new Map());
  const colls = databases.get(db);
  if (!colls.has(name) && create) colls.set(name, []);
  return colls.get(name) || [];
}

const matches = (filter) => {
  const query = new Query(filter || {});
  return (doc) => query.test(doc);
};

function sortDocs(docs, sort) {
  if (!sort || Object.keys(sort).length === 0) return docs;
  return new Aggregator([{ $sort: sort }]).run(docs);
}

function find(db, cmd) {
  let docs = collection(db, cmd.find, false).filter(matches(cmd.filter));
  docs = sortDocs(docs, cmd.sort);
  if (cmd.skip) docs = docs.slice(cmd.skip);
  const limit = Math.abs(cmd.limit || 0);
  if (limit) docs = docs.slice(0, limit);
  if (cmd.projection && Object.keys(cmd.projection).length) docs = new Query({}, cmd.projection).find(docs).all();
  return cursorReply(db, cmd.find, docs);
}

const cursorReply = (db, coll, docs) => ({ cursor: { firstBatch: docs, id: 0n, ns: `${db}.${coll}` }, ok: 1 });

const resolvePath = (doc, path) => path.split(".").reduce((v, k) => (v == null ? undefined : v[k]), doc);

// mingo runs the stages, except a $lookup that has both localField/foreignField and a sub-pipeline,
// which is joined here: the foreign documents equal on the key, then the sub-pipeline over them.
function runPipeline(db, docs, pipeline) {
  let chunk = [];
  const flush = () => {
    if (chunk.length) docs = new Aggregator(chunk, { collectionResolver: (name) => collection(db, name, false) }).run(docs);
    chunk = [];
  };
  for (const stage of pipeline) {
    const lookup = stage.$lookup;
    if (!(lookup && lookup.localField && lookup.pipeline)) { chunk.push(stage); continue; }
    flush();
    const foreign = collection(db, lookup.from, false);
    docs = docs.map((doc) => ({
      ...doc,
      [lookup.as]: runPipeline(db, foreign.filter(matches({ [lookup.foreignField]: resolvePath(doc, lookup.localField) ?? null })), lookup.pipeline)
    }));
  }
  flush();
  return docs;
}

function aggregate(db, cmd) {
  return cursorReply(db, cmd.aggregate, runPipeline(db, collection(db, cmd.aggregate, false), cmd.pipeline || []));
}

// Equality fields of a filter seed the document an upsert inserts.
function seed(filter) {
  const doc = {};
  for (const [key, value] of Object.entries(filter || {})) {
    if (key === "$and") value.forEach((part) => Object.assign(doc, seed(part)));
    else if (key.startsWith("$")) continue;
    else if (value && typeof value === "object" && !(value instanceof Date) && !(value instanceof ObjectId) && !(value instanceof RegExp)) {
      if ("$eq" in value) doc[key] = value.$eq;
    } else doc[key] = value;
  }
  return doc;
}

const isOperatorUpdate = (u) => Object.keys(u).some((k) => k.startsWith("$"));

// Applies an update document or a replacement; $setOnInsert only counts when inserting.
function modify(doc, u, inserting) {
  if (!isOperatorUpdate(u)) {
    const id = doc._id;
    for (const key of Object.keys(doc)) delete doc[key];
    Object.assign(doc, { _id: id }, u);
    if (doc._id === undefined) delete doc._id;
    return;
  }
  const { $setOnInsert, ...rest } = u;
  if (Object.keys(rest).length) applyUpdate(doc, rest);
  if (!inserting || !$setOnInsert) return;
  const { _id, ...fields } = $setOnInsert;
  if (_id !== undefined) doc._id = _id;
  if (Object.keys(fields).length) applyUpdate(doc, { $set: fields });
}

function upsertOne(docs, q, u) {
  const doc = seed(q);
  modify(doc, u, true);
  if (doc._id === undefined) doc._id = new ObjectId();
  const ordered = { _id: doc._id, ...doc };
  docs.push(ordered);
  return ordered;
}

function updateCmd(db, cmd) {
  const docs = collection(db, cmd.update);
  let n = 0, nModified = 0;
  const upserted = [];
  (cmd.updates || []).forEach((spec, index) => {
    const hits = docs.filter(matches(spec.q));
    const targets = spec.multi ? hits : hits.slice(0, 1);
    if (targets.length === 0 && spec.upsert) {
      upserted.push({ index, _id: upsertOne(docs, spec.q, spec.u)._id });
      n++;
      return;
    }
    for (const doc of targets) {
      modify(doc, spec.u, false);
      n++; nModified++;
    }
  });
  const reply = { n, nModified, ok: 1 };
  if (upserted.length) reply.upserted = upserted;
  return reply;
}

function findAndModify(db, cmd) {
  const docs = collection(db, cmd.findAndModify);
  const hit = sortDocs(docs.filter(matches(cmd.query)), cmd.sort)[0];
  if (cmd.remove) {
    if (hit) docs.splice(docs.indexOf(hit), 1);
    return { lastErrorObject: { n: hit ? 1 : 0 }, value: hit || null, ok: 1 };
  }
  if (!hit) {
    if (!cmd.upsert) return { lastErrorObject: { n: 0, updatedExisting: false }, value: null, ok: 1 };
    const doc = upsertOne(docs, cmd.query, cmd.update);
    return { lastErrorObject: { n: 1, updatedExisting: false, upserted: doc._id }, value: cmd.new ? doc : null, ok: 1 };
  }
  const before = structuredClone(hit);
  modify(hit, cmd.update, false);
  return { lastErrorObject: { n: 1, updatedExisting: true }, value: cmd.new ? hit : before, ok: 1 };
}

function insert(db, cmd) {
  const docs = collection(db, cmd.insert);
  for (const doc of cmd.documents || []) docs.push(doc._id === undefined ? { _id: new ObjectId(), ...doc } : doc);
  return { n: (cmd.documents || []).length, ok: 1 };
}

function deleteCmd(db, cmd) {
  const docs = collection(db, cmd.delete);
  let n = 0;
  for (const spec of cmd.deletes || []) {
    const hits = docs.filter(matches(spec.q));
    for (const doc of spec.limit === 1 ? hits.slice(0, 1) : hits) {
      docs.splice(docs.indexOf(doc), 1);
      n++;
    }
  }
  return { n, ok: 1 };
}

const indexes = new Map();
function createIndexes(db, cmd) {
  collection(db, cmd.createIndexes);
  const key = `${db}.${cmd.createIndexes}`;
  const list = indexes.get(key) || [{ v: 2, key: { _id: 1 }, name: "_id_" }];
  const before = list.length;
  for (const index of cmd.indexes || []) if (!list.some((x) => x.name === index.name)) list.push({ v: 2, ...index });
  indexes.set(key, list);
  return { createdCollectionAutomatically: false, numIndexesBefore: before, numIndexesAfter: list.length, ok: 1 };
}

function hello() {
  return {
    helloOk: true, ismaster: true, isWritablePrimary: true, maxBsonObjectSize: 16 * 1024 * 1024,
    maxMessageSizeBytes: 48000000, maxWriteBatchSize: 100000, localTime: new Date(),
    logicalSessionTimeoutMinutes: 30, connectionId: ++connectionCounter,
    minWireVersion: 0, maxWireVersion: 17, readOnly: false, ok: 1
  };
}

const commands = {
  hello, ismaster: hello, isMaster: hello,
  ping: () => ({ ok: 1 }),
  buildinfo: () => ({ version: "6.0.0", versionArray: [6, 0, 0, 0], maxBsonObjectSize: 16 * 1024 * 1024, ok: 1 }),
  buildInfo: () => commands.buildinfo(),
  endSessions: () => ({ ok: 1 }),
  killCursors: (db, cmd) => ({ cursorsKilled: cmd.cursors || [], cursorsNotFound: [], cursorsAlive: [], cursorsUnknown: [], ok: 1 }),
  getMore: (db, cmd) => ({ cursor: { nextBatch: [], id: 0n, ns: `${db}.${cmd.collection}` }, ok: 1 }),
  listCollections: (db, cmd) => {
    const names = [...(databases.get(db) || new Map()).keys()];
    const docs = names.map((name) => ({ name, type: "collection", options: {}, info: { readOnly: false } }))
      .filter(matches(cmd.filter));
    return cursorReply(db, "$cmd.listCollections", docs);
  },
  listIndexes: (db, cmd) => cursorReply(db, cmd.listIndexes, indexes.get(`${db}.${cmd.listIndexes}`) || []),
  find, aggregate, findAndModify, insert, delete: deleteCmd, update: updateCmd, createIndexes,
  count: (db, cmd) => {
    let docs = collection(db, cmd.count, false).filter(matches(cmd.query));
    if (cmd.skip) docs = docs.slice(cmd.skip);
    if (cmd.limit) docs = docs.slice(0, Math.abs(cmd.limit));
    return { n: docs.length, ok: 1 };
  },
  distinct: (db, cmd) => {
    const values = [];
    for (const doc of collection(db, cmd.distinct, false).filter(matches(cmd.query))) {
      const value = resolvePath(doc, cmd.key);
      for (const item of Array.isArray(value) ? value : [value]) {
        if (item !== undefined && !values.some((v) => BSON.serialize({ v }).equals(BSON.serialize({ v: item })))) values.push(item);
      }
    }
    return { values, ok: 1 };
  },
  drop: (db, cmd) => { databases.get(db)?.delete(cmd.drop); return { ok: 1 }; },
  dropDatabase: (db) => { databases.delete(db); return { ok: 1 }; }
};

function run(db, cmd) {
  const name = Object.keys(cmd)[0];
  const handler = commands[name] || commands[name.toLowerCase()];
  if (!handler) return { ok: 0, errmsg: `no such command: '${name}'`, code: 59, codeName: "CommandNotFound" };
  try {
    return handler(db, cmd);
  } catch (error) {
    return { ok: 0, errmsg: String(error && error.message || error), code: 2, codeName: "BadValue" };
  }
}

const deserialize = (buffer) => BSON.deserialize(buffer, { promoteLongs: true, useBigInt64: false });

function header(length, responseTo, opCode) {
  const buffer = Buffer.alloc(16);
  buffer.writeInt32LE(length, 0);
  buffer.writeInt32LE(++requestCounter, 4);
  buffer.writeInt32LE(responseTo, 8);
  buffer.writeInt32LE(opCode, 12);
  return buffer;
}

function handle(message, socket) {
  const requestId = message.readInt32LE(4);
  const opCode = message.readInt32LE(12);
  if (opCode === 2013) { // OP_MSG
    const flags = message.readUInt32LE(16);
    const end = message.length - ((flags & 1) ? 4 : 0);
    let offset = 20, body = null;
    while (offset < end) {
      const kind = message[offset++];
      if (kind === 0) {
        const size = message.readInt32LE(offset);
        body = deserialize(message.subarray(offset, offset + size));
        offset += size;
      } else {
        const size = message.readInt32LE(offset);
        const stop = offset + size;
        const zero = message.indexOf(0, offset + 4);
        const identifier = message.toString("utf8", offset + 4, zero);
        const docs = [];
        for (let at = zero + 1; at < stop;) {
          const docSize = message.readInt32LE(at);
          docs.push(deserialize(message.subarray(at, at + docSize)));
          at += docSize;
        }
        (body._sequences ||= {})[identifier] = docs;
        offset = stop;
      }
    }
    const sequences = body._sequences || {};
    delete body._sequences;
    Object.assign(body, sequences);
    const reply = BSON.serialize(run(body.$db || "admin", body));
    const out = Buffer.concat([header(16 + 4 + 1 + reply.length, requestId, 2013), Buffer.from([0, 0, 0, 0, 0]), reply]);
    socket.write(out);
  } else if (opCode === 2004) { // OP_QUERY, used for the first handshake
    const zero = message.indexOf(0, 20);
    const namespace = message.toString("utf8", 20, zero);
    const at = zero + 1 + 8;
    let query = deserialize(message.subarray(at, at + message.readInt32LE(at)));
    if (query.$query) query = query.$query;
    const reply = BSON.serialize(run(namespace.split(".")[0], query));
    const fields = Buffer.alloc(20);
    fields.writeInt32LE(0, 0); // response flags
    fields.writeBigInt64LE(0n, 4); // cursor id
    fields.writeInt32LE(0, 12); // starting from
    fields.writeInt32LE(1, 16); // number returned
    socket.write(Buffer.concat([header(16 + 20 + reply.length, requestId, 1), fields, reply]));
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
      handle(pending.subarray(0, length), socket);
      pending = pending.subarray(length);
    }
  });
  socket.on("error", () => {});
}).listen(port, "127.0.0.1", () => console.log(`mongo stand-in listening on 127.0.0.1:${port}`));
