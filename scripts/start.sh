#!/usr/bin/env bash
# Builds and starts the program with its stand-ins (the relay on 127.0.0.1:$AITECH_PORT, default
# 5071; the printer on 127.0.0.1:9100, its folder .work/printer; the test-label server on
# 127.0.0.1:443), under xvfb-run when no display is set. The program runs in .work/. With
# AITECH_NETNS=1 all of it runs inside the network namespace aitech-app, with a second printer
# stand-in at 10.77.0.9 in aitech-printer, for the network scan.
set -euo pipefail
cd "$(dirname "$0")/.."
source scripts/setup.sh
for p in src stubs/Relay stubs/Printer stubs/Labels examples/Technician; do dotnet build "$p" -v q -nologo >/dev/null; done
mkdir -p .work && lay_hosts .work
port=${AITECH_PORT:-5071}
in=() pids=()
trap 'kill ${pids[@]+"${pids[@]}"}' EXIT
if [ "${AITECH_NETNS:-}" = 1 ]; then
  source scripts/netns.sh
  ns_up
  trap 'kill ${pids[@]+"${pids[@]}"}; ns_down' EXIT
  in=(ip netns exec aitech-app)
  ip netns exec aitech-printer dotnet stubs/Printer/bin/Debug/net10.0/Printer.dll --bind 10.77.0.9 --web 80 --dir .work/net-printer &
  pids+=($!)
fi
"${in[@]}" dotnet stubs/Relay/bin/Debug/net10.0/Relay.dll --urls "http://127.0.0.1:$port" &
pids+=($!)
"${in[@]}" dotnet stubs/Printer/bin/Debug/net10.0/Printer.dll --dir .work/printer &
pids+=($!)
"${in[@]}" dotnet stubs/Labels/bin/Debug/net10.0/Labels.dll --cert .tools/labels/cert.pem --key .tools/labels/key.pem &
pids+=($!)
export AITECH_RELAY="http://127.0.0.1:$port" PATH="$PWD/stubs/bin:$PATH"
cd .work
app=("${in[@]}" mono ../src/bin/Debug/net48/AiTechnicianClient.exe "$@")
if [ -z "${DISPLAY:-}" ]; then "${app[@]:0:${#in[@]}}" xvfb-run -a "${app[@]:${#in[@]}}"; else "${app[@]}"; fi
