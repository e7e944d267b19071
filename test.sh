#!/usr/bin/env bash
# On a clean checkout: installs what is missing, builds both parts and the stand-ins, runs the tests.
set -euo pipefail
cd "$(dirname "$0")"
bash scripts/setup.sh
dotnet test tests/Tests.csproj --blame-hang-timeout 5min
