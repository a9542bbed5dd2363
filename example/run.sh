#!/usr/bin/env bash
# Builds, starts the SQL Server stand-in on a free port with a fresh data folder, runs the example, stops the stand-in.
set -euo pipefail
cd "$(dirname "$0")/.."
export MONO_IOMAP=all
dotnet build -v q -nologo QeDataNet.sln >/dev/null
data=$(mktemp -d)
mono stubs/SqlServer/bin/Debug/net48/SqlServer.exe 0 "$data" > "$data/server.log" &
server=$!
trap 'kill $server; rm -rf "$data"' EXIT
until grep -q listening "$data/server.log"; do kill -0 $server; sleep 0.2; done
port=$(sed -n 's/.*:\([0-9]*\)$/\1/p' "$data/server.log")
mono example/bin/Debug/net48/Example.exe "^SERVER=127.0.0.1,$port^LOGIN=sa^PASSWORD=any"
