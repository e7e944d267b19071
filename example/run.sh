#!/usr/bin/env bash
# Starts the unit stand-in as several units on 10.77.0.2 (the test network of scripts/setup.sh)
# and runs the example host against it.
set -euo pipefail
cd "$(dirname "$0")/.."
bash scripts/setup.sh
dotnet build example/Example.csproj -nologo -v q >/dev/null
dotnet build stubs/Unit/Unit.csproj -nologo -v q >/dev/null
log=$(mktemp)
# in a process group of its own, so that its FTP child stops with it
setsid mono stubs/Unit/bin/Unit.exe --address 10.77.0.2 --edit-port 50010 --status-port 50011 --ftp --ip-setup \
    --also 10.1.0.5/255.255.255.0/10.1.0.1 --also 10.77.0.9 --also 10.77.0.9 >"$log" 2>&1 &
unit=$!
trap 'kill -- -$unit 2>/dev/null || true; wait $unit || true; rm -rf "$(sed -n "s/^ftp .* over //p" "$log")" "$log"' EXIT
for _ in $(seq 100); do grep -q '^unit .*001122330001' "$log" && break; sleep 0.1; done
cat "$log"
mono example/bin/Example.exe --nic 10.77.0.1 --edit-port 50010 --status-port 50011
