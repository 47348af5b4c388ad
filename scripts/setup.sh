#!/usr/bin/env bash
# Installs what the build, the tests and the start need: Debian's Mono, libgdiplus, Xvfb,
# poppler-utils, openssl and CUPS, and PowerShell 7 (NuGet's tool, in .tools/); starts CUPS with the
# label printer's queue, builds the winspool stand-in, and readies labels.example for the test-label
# stand-in. Sourced by test.sh and start.sh.
set -euo pipefail
updated=
# Installs the packages given that are missing; the flags given before them go to apt-get.
install() {
  local p flags=() need=()
  for p in "$@"; do case "$p" in -*) flags+=("$p") ;; *) dpkg -s "$p" >/dev/null 2>&1 || need+=("$p") ;; esac; done
  [ ${#need[@]} -gt 0 ] || return 0
  [ -n "$updated" ] || { apt-get update -qq; updated=1; }
  DEBIAN_FRONTEND=noninteractive apt-get install -y -qq "${flags[@]}" "${need[@]}" >/dev/null
}
# Xvfb wants the fonts its recommended packages bring; CUPS needs none of its own.
install mono-devel libgdiplus xvfb xauth poppler-utils openssl
install --no-install-recommends cups cups-client libcups2-dev gcc
# CUPS stands in for the Windows spooler: a raw queue whose device is the printer stand-in.
cups_up() { [[ "$(LC_ALL=C lpstat -r 2>/dev/null)" == *"is running"* ]]; }
cups_up || { cupsd; for _ in 1 2 3 4 5 6 7 8 9 10; do cups_up && break; sleep 0.5; done; }
lpstat -v Label_Printer >/dev/null 2>&1 ||
  lpadmin -p Label_Printer -E -v socket://127.0.0.1:9100 -m raw -o printer-error-policy=retry-job 2>/dev/null
mkdir -p stubs/winspool/bin
gcc -shared -fPIC -O2 -o stubs/winspool/bin/libwinspool.drv.so stubs/winspool/winspool.c -lcups
# Mono finds winspool.drv as libwinspool.drv.so on the library path; PowerShell finds the
# PrintManagement stand-in on PSModulePath.
export LD_LIBRARY_PATH="$PWD/stubs/winspool/bin${LD_LIBRARY_PATH:+:$LD_LIBRARY_PATH}"
export PSModulePath="$PWD/stubs/PowerShell"
# The test-label stand-in answers https://labels.example/ on 127.0.0.1:443: a certificate for that
# name (.tools/labels), trusted by Mono, and the name pointed at this machine. Mono's store keys a
# certificate by its subject and keeps the first of a subject, so each checkout's has an OU of its own.
mkdir -p .tools/labels
[ -f .tools/labels/cert.pem ] || openssl req -x509 -newkey rsa:2048 -nodes -days 3650 \
  -subj "/CN=labels.example/OU=$(openssl rand -hex 8)" -addext subjectAltName=DNS:labels.example \
  -keyout .tools/labels/key.pem -out .tools/labels/cert.pem 2>/dev/null
cert-sync --user .tools/labels/cert.pem >/dev/null
grep -q '^127\.0\.0\.1 labels\.example$' /etc/hosts || echo '127.0.0.1 labels.example' >> /etc/hosts
[ -x .tools/pwsh ] || dotnet tool install PowerShell --version 7.6.10 --tool-path .tools >/dev/null

# Lays the host stand-ins where the program looks for them under Mono, in its working folder $1:
# File.Exists wants PowerShell\7\pwsh.exe as one name, Process.Start runs PowerShell/7/pwsh.exe
# (likewise RustDesk\rustdesk.exe).
lay_hosts() {
  local p
  for p in 'PowerShell\7\pwsh.exe' PowerShell/7/pwsh.exe 'RustDesk\rustdesk.exe' RustDesk/rustdesk.exe; do
    mkdir -p "$1/$(dirname "$p")"
    case "$p" in
      PowerShell*) printf '#!/bin/sh\nNO_COLOR=1 exec "%s" "$@"\n' "$PWD/.tools/pwsh" ;;
      *) printf '#!/bin/sh\nexec "%s" "$@"\n' "$PWD/stubs/bin/rustdesk" ;;
    esac > "$1/$p"
    chmod +x "$1/$p"
  done
}
