// Stand-in for the OPC UA .NET stack's network side: one process per Session or DiscoveryClient of
// stubs/OpcUa, doing the OPC UA conversation with node-opcua. JSON lines on stdin/stdout:
// in {id,op,...}; out {id,result} or {id,error:{code,name,text}}, and events {event:"data"|"lost",...}.
"use strict";
const log = (...a) => process.stderr.write(a.join(" ") + "\n");
console.log = console.info = console.warn = console.debug = log; // stdout carries the protocol only

const opcua = require("node-opcua");
const { OPCUAClient, OPCUACertificateManager, StatusCodes, DataType, Variant, VariantArrayType,
    UserTokenType, TimestampsToReturn, AttributeIds } = opcua;

const send = (o) => process.stdout.write(JSON.stringify(o) + "\n");
let client = null, session = null, closing = false;
const subs = new Map(); // id -> { sub, items: Map(handle -> ClientMonitoredItem) }
let nextSub = 1;

function status(e, fallback) {
    const m = /\b(Bad[A-Za-z0-9]+)/.exec((e && e.message) || "");
    const sc = (e && e.statusCode && e.statusCode.name) ? e.statusCode : (m && StatusCodes[m[1]]) || fallback || StatusCodes.BadCommunicationError;
    return { code: sc.value, name: sc.name, text: ((e && e.message) || sc.name).replace(/\s+/g, " ").trim() };
}
const fail = (e, fallback) => Object.assign(e, { st: status(e, fallback) });
const sc = (s) => s.value === 0 ? { s: 0 } : { s: s.value, sn: s.name };

// Variant <-> {t: type name, v: value, a: 1 for arrays}; 64-bit integers travel as decimal text.
const int64 = (x, signed) => {
    const b = (BigInt(x[0] >>> 0) << 32n) | BigInt(x[1] >>> 0);
    return (signed ? BigInt.asIntN(64, b) : b).toString();
};
function encScalar(t, v) {
    if (v === null || v === undefined) return null;
    switch (t) {
        case "Int64": return int64(v, true);
        case "UInt64": return int64(v, false);
        case "DateTime": return v.toISOString();
        case "ByteString": return v.toString("base64");
        case "NodeId": case "ExpandedNodeId": return v.toString();
        case "QualifiedName": return { ns: v.namespaceIndex, name: v.name };
        case "LocalizedText": return { locale: v.locale, text: v.text };
        case "StatusCode": return v.value;
        case "Boolean": case "SByte": case "Byte": case "Int16": case "UInt16": case "Int32": case "UInt32":
        case "Float": case "Double": case "String": return v;
        default: return typeof v.toJSON === "function" ? JSON.stringify(v.toJSON()) : String(v);
    }
}
function enc(variant) {
    if (!variant || variant.dataType === DataType.Null) return { t: "Null" };
    const t = DataType[variant.dataType];
    if (variant.arrayType !== VariantArrayType.Scalar) return { t, a: 1, v: Array.from(variant.value || [], (x) => encScalar(t, x)) };
    return { t, v: encScalar(t, variant.value) };
}
function dec(o) {
    const c = (v) => {
        switch (o.t) {
            case "Int64": case "UInt64": {
                const b = BigInt.asUintN(64, BigInt(v));
                return [Number(b >> 32n), Number(b & 0xffffffffn)];
            }
            case "DateTime": return new Date(v);
            default: return v;
        }
    };
    return new Variant({ dataType: DataType[o.t], arrayType: o.a ? VariantArrayType.Array : VariantArrayType.Scalar, value: o.a ? o.v.map(c) : c(o.v) });
}
const dv = (d) => ({ ...sc(d.statusCode), v: enc(d.value), t: d.sourceTimestamp ? d.sourceTimestamp.toISOString() : null });

async function makeClient(r) {
    const clientCertificateManager = new OPCUACertificateManager({ rootFolder: r.pki || undefined, automaticallyAcceptUnknownCertificate: true });
    await clientCertificateManager.initialize();
    const c = OPCUAClient.create({
        applicationName: r.appName || undefined, applicationUri: r.appUri || undefined, clientCertificateManager,
        certificateFile: r.cert || undefined, privateKeyFile: r.key || undefined,
        securityMode: r.mode || 1, securityPolicy: r.policy || "http://opcfoundation.org/UA/SecurityPolicy#None",
        connectionStrategy: { maxRetry: 0, initialDelay: 100, maxDelay: 200 },
        endpointMustExist: false, keepSessionAlive: false, requestedSessionTimeout: r.sessionTimeout,
        transportTimeout: r.timeout, defaultTransactionTimeout: r.timeout, clientName: r.sessionName
    });
    try { await c.connect(r.url); } catch (e) { throw fail(e, StatusCodes.BadNotConnected); }
    return c;
}

const ops = {
    async endpoints(r) {
        const c = await makeClient(r);
        try {
            const eps = await c.getEndpoints({ profileUris: r.profileUris || [] });
            return eps.map((e) => ({
                url: e.endpointUrl, mode: e.securityMode, policy: e.securityPolicyUri, transport: e.transportProfileUri,
                cert: e.serverCertificate ? Buffer.from(e.serverCertificate).toString("base64") : null,
                tokens: (e.userIdentityTokens || []).map((u) => ({ id: u.policyId, type: u.tokenType, policy: u.securityPolicyUri }))
            }));
        } finally { await c.disconnect().catch(() => { }); }
    },
    async connect(r) {
        client = await makeClient(r);
        client.on("connection_lost", () => lost("connection lost"));
        client.on("close", (err) => { if (err) lost(err.message); });
        const identity = r.user != null ? { type: UserTokenType.UserName, userName: r.user, password: r.password || "" } : { type: UserTokenType.Anonymous };
        session = await client.createSession(identity);
        session.on("session_closed", () => lost("session closed"));
        return { namespaces: await session.readNamespaceArray() };
    },
    async ping() {
        const d = await session.read({ nodeId: "i=2258", attributeId: AttributeIds.Value });
        return sc(d.statusCode);
    },
    async browse(r) {
        const b = await session.browse({ nodeId: r.node, browseDirection: r.dir, referenceTypeId: r.ref, includeSubtypes: r.sub, nodeClassMask: r.mask, resultMask: 63 });
        if (b.statusCode.value !== 0) throw fail(new Error(b.statusCode.name));
        return (b.references || []).map((x) => ({ n: x.nodeId.toString(), b: encScalar("QualifiedName", x.browseName), d: x.displayName.text, c: x.nodeClass }));
    },
    async read(r) {
        const res = await session.read(r.items.map((x) => ({ nodeId: x.n, attributeId: x.a })), r.maxAge);
        return res.map(dv);
    },
    async write(r) {
        const res = await session.write(r.items.map((x) => ({ nodeId: x.n, attributeId: x.a, value: { value: dec(x.v) } })));
        return res.map(sc);
    },
    async subCreate(r) {
        const sub = await session.createSubscription2({ requestedPublishingInterval: r.interval, requestedLifetimeCount: 30, requestedMaxKeepAliveCount: 10, maxNotificationsPerPublish: 0, publishingEnabled: true, priority: 0 });
        const id = nextSub++;
        subs.set(id, { sub, items: new Map() });
        return { sub: id };
    },
    async subModify(r) {
        await subs.get(r.sub).sub.modify({ requestedPublishingInterval: r.interval, requestedLifetimeCount: 30, requestedMaxKeepAliveCount: 10, maxNotificationsPerPublish: 0, priority: 0 });
        return {};
    },
    async subApply(r) {
        const s = subs.get(r.sub);
        for (const h of r.remove) {
            const mi = s.items.get(h);
            s.items.delete(h);
            if (mi) await mi.terminate().catch((e) => log("remove", h, e.message));
        }
        return Promise.all(r.add.map(async (x) => {
            try {
                const mi = await s.sub.monitor({ nodeId: x.n, attributeId: x.a }, { samplingInterval: x.si, queueSize: x.q, discardOldest: true }, TimestampsToReturn.Both);
                if (mi.statusCode.value !== 0) return sc(mi.statusCode);
                s.items.set(x.h, mi);
                mi.on("changed", (d) => queue(r.sub, { h: x.h, ...dv(d) }));
                return { s: 0 };
            } catch (e) { const st = status(e); return { s: st.code, sn: st.name }; }
        }));
    },
    async subDelete(r) {
        const s = subs.get(r.sub);
        subs.delete(r.sub);
        if (s) await s.sub.terminate();
        return {};
    },
    async close() {
        closing = true;
        if (session) await session.close().catch(() => { });
        if (client) await client.disconnect().catch(() => { });
        setImmediate(() => process.exit(0));
        return {};
    }
};

// Data changes are sent in one line per subscription and tick of the event loop.
let pending = new Map();
function queue(sub, item) {
    if (pending.size === 0) setImmediate(() => {
        const p = pending; pending = new Map();
        for (const [s, items] of p) send({ event: "data", sub: s, items });
    });
    if (!pending.has(sub)) pending.set(sub, []);
    pending.get(sub).push(item);
}
function lost(text) {
    if (closing) return;
    closing = true;
    send({ event: "lost", text });
    setTimeout(() => process.exit(0), 100);
}

let buffer = "";
process.stdin.setEncoding("utf8");
process.stdin.on("data", (chunk) => {
    buffer += chunk;
    let i;
    while ((i = buffer.indexOf("\n")) >= 0) {
        const line = buffer.slice(0, i); buffer = buffer.slice(i + 1);
        if (!line.trim()) continue;
        const r = JSON.parse(line);
        Promise.resolve().then(() => {
            if (r.op !== "connect" && r.op !== "endpoints" && r.op !== "close" && !session) throw fail(new Error("no session"), StatusCodes.BadNotConnected);
            return ops[r.op](r);
        }).then((result) => send({ id: r.id, result }), (e) => send({ id: r.id, error: (e && e.st) || status(e) }));
    }
});
process.stdin.on("end", () => ops.close());
process.on("unhandledRejection", (e) => log("unhandled", e && e.message));
