#!/usr/bin/env bash
# Builds the whole solution and runs every test project.
set -euo pipefail
cd "$(dirname "$0")"

dotnet build FentaTia.sln

# The shim that gives the stand-in reader's pseudo terminal a CTS line (stubs/cts/cts.c).
gcc -shared -fPIC -o stubs/cts/libcts.so stubs/cts/cts.c -ldl
work=$(mktemp -d)
trap 'rm -rf "$work"' EXIT
LD_PRELOAD="$PWD/stubs/cts/libcts.so" VELVIVEL_CTS="$work/cts" dotnet test FentaTia.sln --no-build
