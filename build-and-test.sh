#!/usr/bin/env bash
# Builds every project and the ptylines stand-in, then runs all tests (with ptylines preloaded,
# so that a pty has RTS and DTR lines).
set -euo pipefail
cd "$(dirname "$0")"
gcc -shared -fPIC -o stubs/ptylines/libptylines.so stubs/ptylines/ptylines.c -ldl
dotnet build ObvoFen.sln
LD_PRELOAD="$PWD/stubs/ptylines/libptylines.so" dotnet test ObvoFen.sln --no-build
