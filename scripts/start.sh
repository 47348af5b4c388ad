#!/usr/bin/env bash
# Builds and starts the program with its stand-ins (the relay on 127.0.0.1:$AITECH_PORT, default
# 5071; the printer on 127.0.0.1:9100, its folder .work/printer), under xvfb-run when no display is
# set. The program runs in .work/.
set -euo pipefail
cd "$(dirname "$0")/.."
source scripts/setup.sh
for p in src stubs/Relay stubs/Printer examples/Technician; do dotnet build "$p" -v q -nologo >/dev/null; done
port=${AITECH_PORT:-5071}
dotnet stubs/Relay/bin/Debug/net10.0/Relay.dll --urls "http://127.0.0.1:$port" &
relay=$!
dotnet stubs/Printer/bin/Debug/net10.0/Printer.dll --dir .work/printer &
printer=$!
trap 'kill $relay $printer' EXIT
export AITECH_RELAY="http://127.0.0.1:$port" PATH="$PWD/stubs/bin:$PATH"
mkdir -p .work && lay_hosts .work && cd .work
app=(mono ../src/bin/Debug/net48/AiTechnicianClient.exe "$@")
if [ -z "${DISPLAY:-}" ]; then xvfb-run -a "${app[@]}"; else "${app[@]}"; fi
