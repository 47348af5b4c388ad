#!/usr/bin/env bash
# Installs what is missing, builds, and runs every test under Mono and Xvfb; the network scan
# tests run inside network namespaces of their own.
set -euo pipefail
cd "$(dirname "$0")/.."
source scripts/setup.sh
source scripts/netns.sh
for p in stubs/Relay stubs/Printer stubs/Labels examples/Technician tests; do dotnet build "$p" -v q -nologo; done
lay_hosts tests/bin/Debug/net48
xvfb-run -a dotnet test tests -nologo --no-build --filter "FullyQualifiedName!~NetScan"
# The network scan runs only inside the namespaces made here, never on this machine's network.
ns_up
trap ns_down EXIT
AITECH_PRINTER_NS=aitech-printer ip netns exec aitech-app \
  xvfb-run -a dotnet test tests -nologo --no-build --filter "FullyQualifiedName~NetScan"
