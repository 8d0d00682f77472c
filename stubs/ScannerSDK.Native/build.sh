#!/usr/bin/env bash
# Builds the native SDK stand-in (libScannerSDKNative.so) into the given output directory.
# Usage: bash stubs/ScannerSDK.Native/build.sh <output-dir>
set -euo pipefail
here="$(cd "$(dirname "$0")" && pwd)"
out="${1:?usage: build.sh <output-dir>}"
mkdir -p "$out"
gcc -shared -fPIC -O2 -pthread -fvisibility=hidden -Wall -Wextra \
    -o "$out/libScannerSDKNative.so" "$here/ScannerSDKNative.c"
