#!/usr/bin/env bash
# Installs what is missing, builds, and runs every test under Mono and Xvfb.
set -euo pipefail
cd "$(dirname "$0")/.."
source scripts/setup.sh
for p in stubs/Relay stubs/Printer examples/Technician tests; do dotnet build "$p" -v q -nologo; done
lay_hosts tests/bin/Debug/net48
xvfb-run -a dotnet test tests -nologo --no-build
