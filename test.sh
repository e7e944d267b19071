#!/usr/bin/env bash
# On a clean checkout: installs what is missing, builds both parts and the stand-ins, runs the tests.
set -euo pipefail
cd "$(dirname "$0")"
bash scripts/setup.sh
# the test host runs from the SDK's folder: the native host stand-in is found through the path
LD_LIBRARY_PATH="$PWD/stubs/NativeHost${LD_LIBRARY_PATH:+:$LD_LIBRARY_PATH}" \
    dotnet test tests/Tests.csproj --blame-hang-timeout 5min
