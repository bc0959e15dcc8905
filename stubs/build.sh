#!/usr/bin/env bash
# Builds the stand-ins into stubs/out: hidapi.dll, which the program embeds in place of HIDAPI's
# Windows DLL, and libuser32.so, which Mono finds on LD_LIBRARY_PATH for the tray's user32 calls.
set -euo pipefail
cd "$(dirname "$0")"
mkdir -p out
gcc -shared -fPIC -O2 -Wall -o out/hidapi.dll hidapi.c
gcc -shared -fPIC -O2 -Wall -o out/libuser32.so user32.c -l:libgdiplus.so.0
