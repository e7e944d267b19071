#!/usr/bin/env bash
# Installs what the build and the tests need and is not on the machine yet (Debian packages).
set -euo pipefail
packages=()
command -v mono >/dev/null || packages+=(mono-complete)
if [ ${#packages[@]} -gt 0 ]; then
    export DEBIAN_FRONTEND=noninteractive
    apt-get update -qq
    apt-get install -y -qq "${packages[@]}" >/dev/null
fi
