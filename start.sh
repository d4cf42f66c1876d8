#!/usr/bin/env bash
# Starts the OpcClient service as a person runs it: the MongoDB stand-in (port 27018), the demo
# OPC UA server (opc.tcp://localhost:4840), then the example host with the service, whose HTTP API
# answers on http://127.0.0.1:9090/niopcclient. Ctrl+C stops all three. The database and the tags are
# kept in .run/, so a restart brings the sessions back; delete .run/ to start afresh.
set -euo pipefail
cd "$(dirname "$0")"
dotnet build OpcClient.slnx -nologo -v q
mkdir -p .run/db

dotnet stubs/MongoServer/bin/Debug/net10.0/MongoServer.dll --port 27018 --dbpath .run/db --user opcclient --password opcclient-local > .run/mongo.log 2>&1 &
mongo=$!
node stubs/OpcUa/server.js --port 4840 --user demo --password demo123 > .run/opcua-server.log 2>&1 &
opcua=$!
trap 'kill $mongo $opcua 2>/dev/null || true' EXIT

for i in $(seq 1 60); do
  grep -q listening .run/mongo.log && grep -q listening .run/opcua-server.log && break
  sleep 0.5
done
cat .run/mongo.log .run/opcua-server.log

dotnet host/bin/Debug/net10.0/Host.dll -oc host/opcclient.config.json
