#!/usr/bin/env bash
# Installs what the build, the tests and the start need: Debian's Mono, libgdiplus, Xvfb and
# poppler-utils, and PowerShell 7 (NuGet's tool, in .tools/). Sourced by test.sh and start.sh.
set -euo pipefail
need=()
for p in mono-devel libgdiplus xvfb xauth poppler-utils; do
  dpkg -s "$p" >/dev/null 2>&1 || need+=("$p")
done
if [ ${#need[@]} -gt 0 ]; then
  apt-get update -qq
  DEBIAN_FRONTEND=noninteractive apt-get install -y -qq "${need[@]}" >/dev/null
fi
[ -x .tools/pwsh ] || dotnet tool install PowerShell --version 7.6.10 --tool-path .tools >/dev/null

# Lays the host stand-ins where the program looks for them under Mono, in its working folder $1:
# File.Exists wants PowerShell\7\pwsh.exe as one name, Process.Start runs PowerShell/7/pwsh.exe.
lay_hosts() {
  local p
  for p in 'PowerShell\7\pwsh.exe' PowerShell/7/pwsh.exe; do
    mkdir -p "$1/$(dirname "$p")"
    printf '#!/bin/sh\nNO_COLOR=1 exec "%s" "$@"\n' "$PWD/.tools/pwsh" > "$1/$p"
    chmod +x "$1/$p"
  done
}
