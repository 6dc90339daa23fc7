#!/usr/bin/env bash
# Builds the Windows stand-in under the names .NET probes on Linux for "user32.dll" and "kernel32.dll".
set -euo pipefail
cd "$(dirname "$0")"
gcc -shared -fPIC -O2 -Wall -o user32.dll.so win32.c
cp user32.dll.so kernel32.dll.so
