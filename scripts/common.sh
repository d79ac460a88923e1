# Sourced by the scripts: the stand-in server and a display for Wine, each stopped on exit.
ROOT=$(cd "$(dirname "${BASH_SOURCE[0]}")/.." && pwd)
OUT=$ROOT/out
export WINEDEBUG=-all
PIDS=()
cleanup() { for p in "${PIDS[@]}"; do kill "$p" 2>/dev/null || true; done; wineserver -k 2>/dev/null || true; }
trap cleanup EXIT

# The stand-in server on 127.0.0.1:$1, built first.
start_server() {
  local port=$1
  dotnet build -v q -nologo "$ROOT/stubs/server" -o "$OUT/server" >/dev/null
  dotnet "$OUT/server/torritia-stub-server.dll" --urls "http://127.0.0.1:$port" "${@:2}" >"$OUT/server.log" 2>&1 &
  PIDS+=($!)
  for _ in $(seq 60); do curl -s -o /dev/null "http://127.0.0.1:$port/api/app/windows" && return 0; sleep 0.5; done
  echo "the stand-in server didn't start: see $OUT/server.log" >&2; return 1
}

# Xvfb on display :$1.
start_display() {
  export DISPLAY=:$1
  Xvfb "$DISPLAY" -screen 0 1280x800x24 >/dev/null 2>&1 &
  PIDS+=($!)
  sleep 1
}

# A Wine prefix of its own ($WINEPREFIX). It says it's Windows 7, as Wine 8's does: WinForms,
# told Windows 10, calls user32 functions that Wine 8 doesn't have.
prepare_wine() {
  mkdir -p "$WINEPREFIX"
  wineboot -i >/dev/null 2>&1 || true
}

publish_app() {   # $1: Debug or Release
  dotnet publish "$ROOT/src/Torritia.csproj" -c "$1" -r win-x64 --self-contained -nologo -v q \
    -p:PublishSingleFile=true -p:IncludeAllContentForSelfExtract=true -o "$OUT/app-$1" >/dev/null
}
