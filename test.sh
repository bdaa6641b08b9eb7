#!/usr/bin/env bash
# Installs what is missing, builds everything with the stand-ins in stubs/, and runs all tests
# under Xvfb.
set -euo pipefail
cd "$(dirname "$0")"

missing=""
for p in mono-complete xvfb xauth gcc; do
    dpkg -s "$p" >/dev/null 2>&1 || missing="$missing $p"
done
if [ -n "$missing" ]; then
    if [ "$(id -u)" != 0 ]; then
        echo "missing Debian packages:$missing (run as root to install them)"
        exit 1
    fi
    apt-get update
    DEBIAN_FRONTEND=noninteractive apt-get install -y $missing
fi
command -v dotnet >/dev/null || { echo "the .NET SDK (dotnet) is needed"; exit 1; }

gcc -shared -fPIC -o stubs/UsbHid/libUsbHid.so stubs/UsbHid/UsbHid.c
dotnet build
PATH="$PWD/stubs/coff:$PATH" LD_LIBRARY_PATH="$PWD/stubs/UsbHid" xvfb-run -a dotnet test --no-build
