#!/usr/bin/env bash
# Installs what the build and the tests need and is not on the machine yet (Debian packages),
# builds the native host's runtime stand-in (stubs/NativeHost) and makes the test network: a veth
# pair whose two ends are addresses of this machine, meld0 10.77.0.1/24 (the PC's NIC) and meld1
# 10.77.0.2/24 (where the unit stand-in answers). Every packet between them stays on this machine.
set -euo pipefail
cd "$(dirname "$0")/.."
packages=()
command -v mono >/dev/null || packages+=(mono-complete)
command -v gcc >/dev/null || packages+=(gcc libc6-dev)
command -v ip >/dev/null || packages+=(iproute2)
command -v arp >/dev/null || [ -x /usr/sbin/arp ] || packages+=(net-tools)
/usr/bin/python3 -c 'import pyftpdlib' 2>/dev/null || packages+=(python3-pyftpdlib)
if [ ${#packages[@]} -gt 0 ]; then
    export DEBIAN_FRONTEND=noninteractive
    apt-get update -qq
    apt-get install -y -qq "${packages[@]}" >/dev/null
fi
gcc -shared -fPIC -O2 -Wall -o stubs/NativeHost/libNativeHost.so stubs/NativeHost/nativehost.c
if ! ip link show meld0 >/dev/null 2>&1; then
    ip link add meld0 type veth peer name meld1
    ip addr add 10.77.0.1/24 dev meld0
    ip addr add 10.77.0.2/24 dev meld1
    ip link set meld0 up
    ip link set meld1 up
fi
