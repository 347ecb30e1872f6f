#!/usr/bin/env bash
# Runs a command with the stand-in for the Blast agent's wavedll.dll (stubs/wavedll.c): builds it
# into stubs/build/wavedll.dll when missing or older than its source, preloads it (Mono finds
# kernel32's SetDllDirectory in the process) and puts its folder on LD_LIBRARY_PATH.
# Usage: bash stubs/run.sh <command> [args...]
set -e
here="$(cd "$(dirname "${BASH_SOURCE[0]}")" && pwd)"
lib="$here/build/wavedll.dll"
if [ ! -f "$lib" ] || [ "$here/wavedll.c" -nt "$lib" ]; then
   mkdir -p "$here/build"
   gcc -std=c99 -shared -fPIC -O2 -Wall -o "$lib" "$here/wavedll.c"
fi
export LD_PRELOAD="$lib${LD_PRELOAD:+:$LD_PRELOAD}"
export LD_LIBRARY_PATH="$here/build${LD_LIBRARY_PATH:+:$LD_LIBRARY_PATH}"
exec "$@"
