#!/usr/bin/env bash
# Starts the program with its stand-ins: the stand-in servers (AI gateway, relay, Sentry) on 127.0.0.1,
# then the PowerPoint stand-in host, which loads Flowcharts.Connect and reads pane messages (JSON lines)
# from standard input. Usage: bash start.sh < session.jsonl
set -euo pipefail
cd "$(dirname "$0")"
port="${STANDIN_PORT:-5080}"
dotnet build stubs/Servers -c Release --nologo -v q >&2
dotnet build stubs/PowerPointHost -c Release --nologo -v q >&2
dotnet stubs/Servers/bin/Release/net10.0/Torsavan.StandInServers.dll "$port" >&2 &
servers=$!
trap 'kill $servers 2>/dev/null' EXIT
for _ in $(seq 50); do (exec 3<>"/dev/tcp/127.0.0.1/$port") 2>/dev/null && break; sleep 0.2; done
export FLOWCHARTS_GATEWAY_URL="http://127.0.0.1:$port" FLOWCHARTS_RELAY_URL="http://127.0.0.1:$port"
export FLOWCHARTS_SENTRY_DSN="http://public@127.0.0.1:$port/1"
dotnet stubs/PowerPointHost/bin/Release/net10.0/PowerPointHost.dll
