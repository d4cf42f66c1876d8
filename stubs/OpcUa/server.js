// Stand-in for the device: a demo OPC UA server (node-opcua) with a folder of variables to browse,
// read, monitor and write, anonymous and one user name/password, security None and Basic256Sha256.
// Usage: node server.js --port 4840 --user demo --password demo123 [--pki <dir>]
"use strict";
const path = require("path");
const log = (...a) => process.stderr.write(a.join(" ") + "\n");
console.log = console.info = console.warn = log; // keep stdout for the ready line

const opcua = require("node-opcua");
const { OPCUAServer, OPCUACertificateManager, Variant, DataType, StatusCodes,
    MessageSecurityMode, SecurityPolicy, RegisterServerMethod } = opcua;

const args = {};
for (let i = 2; i < process.argv.length; i += 2) args[process.argv[i].replace(/^--/, "")] = process.argv[i + 1];
const port = parseInt(args.port || "4840", 10);
const user = args.user || "demo", password = args.password || "demo123";
const pki = path.resolve(args.pki || path.join(__dirname, "pki", "server"));

async function main() {
    const serverCertificateManager = new OPCUACertificateManager({ rootFolder: pki, automaticallyAcceptUnknownCertificate: true });
    await serverCertificateManager.initialize();
    const server = new OPCUAServer({
        port, hostname: "localhost", serverCertificateManager,
        registerServerMethod: RegisterServerMethod.HIDDEN,
        buildInfo: { productName: "OPC UA demo server" },
        allowAnonymous: true,
        securityModes: [MessageSecurityMode.None, MessageSecurityMode.Sign, MessageSecurityMode.SignAndEncrypt],
        securityPolicies: [SecurityPolicy.None, SecurityPolicy.Basic256Sha256],
        userManager: { isValidUser: (u, p) => u === user && p === password },
        certificateFile: path.join(pki, "own", "certs", "demo_server.pem"),
        privateKeyFile: path.join(pki, "own", "private", "private_key.pem")
    });
    await server.initialize();

    const ns = server.engine.addressSpace.getOwnNamespace();
    const demo = ns.addFolder(server.engine.addressSpace.rootFolder.objects, { browseName: "Demo", nodeId: "s=Demo" });
    const add = (name, dataType, value, writable, arrayDimensions) => {
        const v = ns.addVariable({
            componentOf: demo, browseName: name, nodeId: "s=Demo." + name, dataType,
            valueRank: arrayDimensions ? 1 : -1, arrayDimensions,
            accessLevel: writable ? "CurrentRead | CurrentWrite" : "CurrentRead",
            userAccessLevel: writable ? "CurrentRead | CurrentWrite" : "CurrentRead"
        });
        v.setValueFromSource(new Variant({ dataType, value, arrayType: arrayDimensions ? opcua.VariantArrayType.Array : undefined }));
        return v;
    };
    add("Boolean", DataType.Boolean, true, true);
    add("Int32", DataType.Int32, 42, true);
    add("UInt32", DataType.UInt32, 7, true);
    add("Float", DataType.Float, 1.5, true);
    add("Double", DataType.Double, 3.25, true);
    add("String", DataType.String, "hello", true);
    add("DateTime", DataType.DateTime, new Date(Date.UTC(2024, 0, 1)), true);
    add("DoubleArray", DataType.Double, new Float64Array([1, 2, 3]), true, [3]);
    const counter = add("Counter", DataType.Int32, 0, false);
    let count = 0;
    const timer = setInterval(() => counter.setValueFromSource(new Variant({ dataType: DataType.Int32, value: ++count })), 1000);
    const reset = ns.addMethod(demo, { browseName: "Reset", nodeId: "s=Demo.Reset" });
    reset.bindMethod((inputs, context, callback) => { count = 0; callback(null, { statusCode: StatusCodes.Good }); });

    await server.start();
    process.stdout.write(`OPC UA demo server listening on opc.tcp://localhost:${port}\n`);
    let stopping = false;
    const stop = async () => {
        if (stopping) return;
        stopping = true;
        clearInterval(timer);
        try { await server.shutdown(0); } catch (e) { log(e.message); }
        process.exit(0);
    };
    process.on("SIGTERM", stop);
    process.on("SIGINT", stop);
}
main().catch((e) => { log("demo server failed:", e.stack || e.message); process.exit(1); });
