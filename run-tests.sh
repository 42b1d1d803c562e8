#!/usr/bin/env bash
# Builds everything and runs all tests under Xvfb.
set -euo pipefail
cd "$(dirname "$0")"
dotnet build Security.slnx
xvfb-run -a dotnet test Security.slnx --no-build
