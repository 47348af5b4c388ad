#!/usr/bin/env bash
# Installs what the build, the tests and the start need: Debian's Mono, libgdiplus, Xvfb and
# poppler-utils. Sourced by test.sh and start.sh.
set -euo pipefail
need=()
for p in mono-devel libgdiplus xvfb xauth poppler-utils; do
  dpkg -s "$p" >/dev/null 2>&1 || need+=("$p")
done
if [ ${#need[@]} -gt 0 ]; then
  apt-get update -qq
  DEBIAN_FRONTEND=noninteractive apt-get install -y -qq "${need[@]}" >/dev/null
fi
