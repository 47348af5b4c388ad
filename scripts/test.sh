#!/usr/bin/env bash
# Installs what is missing, builds, and runs every test under Mono and Xvfb.
set -euo pipefail
cd "$(dirname "$0")/.."
source scripts/setup.sh
for p in src stubs/Relay stubs/Printer examples/Technician; do dotnet build "$p" -v q -nologo; done
xvfb-run -a dotnet test tests -nologo
