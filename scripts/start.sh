#!/usr/bin/env bash
# Starts Torritia as a user starts it: the stand-in server on 127.0.0.1:8787, then the published
# Torritia.exe under Wine on an Xvfb display with a desktop and a tray. Its first start installs
# it, then the installed copy runs in the tray. settings.json's Server points it at the stand-in
# server. Ctrl-C stops it all.
set -euo pipefail
source "$(dirname "$0")/common.sh"
bash "$ROOT/scripts/setup.sh"
mkdir -p "$OUT"
export WINEPREFIX=${WINEPREFIX:-$OUT/wine-user}
publish_app Release
start_server 8787
start_display "${TORRITIA_DISPLAY:-5}"
prepare_wine
local_app=$(winepath -u "$(wine cmd /c 'echo %LOCALAPPDATA%' 2>/dev/null | tr -d '\r')")
mkdir -p "$local_app/Torritia"
settings=$local_app/Torritia/settings.json
[ -f "$settings" ] || printf '{\n  "Server": "http://127.0.0.1:8787"\n}\n' > "$settings"
echo "settings: $settings"
echo "display: $DISPLAY (a screenshot: DISPLAY=$DISPLAY import -window root shot.png)"
echo "the command line: WINEPREFIX=$WINEPREFIX wine \"$(winepath -w "$local_app")\\Programs\\Torritia\\Torritia.exe\" --status"
wine explorer /desktop=torritia,1280x800 "$OUT/app-Release/Torritia.exe" "$@" &
PIDS+=($!)
wait
