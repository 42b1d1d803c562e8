#!/usr/bin/env bash
# Builds everything, starts the key server stand-in, runs all tests under Xvfb, and stops the server.
set -euo pipefail
cd "$(dirname "$0")"
stubs/KeyServer/make-certs.sh
dotnet build Security.slnx
port=${KEYSERVER_PORT:-18443}
mono stubs/KeyServer/bin/Debug/net48/KeyServer.exe "$port" &
server=$!
trap 'kill $server' EXIT
sleep 1
http_proxy=http://127.0.0.1:$port xvfb-run -a dotnet test Security.slnx --no-build
