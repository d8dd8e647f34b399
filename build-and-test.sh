#!/usr/bin/env bash
# Builds every project and runs all tests.
set -euo pipefail
cd "$(dirname "$0")"
dotnet build ObvoFen.sln
dotnet test ObvoFen.sln --no-build
