#!/usr/bin/env bash
# Builds and starts the program with its stand-ins, under xvfb-run when no display is set.
set -euo pipefail
cd "$(dirname "$0")/.."
source scripts/setup.sh
dotnet build src -v q -nologo
mkdir -p .work && cd .work
app=(mono ../src/bin/Debug/net48/AiTechnicianClient.exe "$@")
if [ -z "${DISPLAY:-}" ]; then exec xvfb-run -a "${app[@]}"; else exec "${app[@]}"; fi
