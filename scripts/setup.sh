#!/usr/bin/env bash
# What the scripts need on a Debian machine: Wine and Xvfb (Windows is Wine here), the .NET SDK.
set -euo pipefail
need=()
command -v wine >/dev/null || need+=(wine)
command -v Xvfb >/dev/null || need+=(xvfb)
if [ ${#need[@]} -gt 0 ]; then
  [ "$(id -u)" = 0 ] && sudo= || sudo=sudo
  $sudo apt-get update -q
  DEBIAN_FRONTEND=noninteractive $sudo apt-get install -y -q "${need[@]}"
fi
command -v dotnet >/dev/null || { echo "setup: the .NET SDK 10 is needed (dotnet on PATH)" >&2; exit 1; }
