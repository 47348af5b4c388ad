#!/usr/bin/env bash
# Installs what is missing, builds, and runs every test under Mono and Xvfb.
set -euo pipefail
cd "$(dirname "$0")/.."
source scripts/setup.sh
dotnet build src -v q -nologo
xvfb-run -a dotnet test tests -nologo
