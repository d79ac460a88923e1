#!/usr/bin/env bash
# Builds everything and runs all the tests: the release rules under Linux .NET, then the program
# and its tests under Wine and Xvfb against the stand-in server.
set -euo pipefail
source "$(dirname "$0")/common.sh"
bash "$ROOT/scripts/setup.sh"
mkdir -p "$OUT"
export WINEPREFIX=$OUT/wine-test
export TORRITIA_TEST_SERVER=http://127.0.0.1:8787

echo "== the release rules (Linux .NET)"
dotnet test "$ROOT/tests/Release.Tests" -nologo -v q 2>&1 | tee "$OUT/release-tests.log"
release=$(grep -oE 'Passed: +[0-9]+' "$OUT/release-tests.log" | grep -oE '[0-9]+' | tail -1)

echo "== building"
publish_app Debug
dotnet publish "$ROOT/tests/Torritia.Tests" -c Debug -r win-x64 --self-contained -nologo -v q -o "$OUT/tests" >/dev/null
start_server 8787 --App "$OUT/app-Debug/Torritia.exe" --AppVersion 2.519.0 --AppSource 0123456789abcdef \
  --AppMinWindows 6.1.7601
start_display 87
prepare_wine

echo "== the program under Wine"
# Wine's output goes to files: a worker's runner left behind would hold a pipe open.
timeout 300 wine "$OUT/app-Debug/Torritia.exe" --version > "$OUT/version.txt"
version=$(tr -d '\r' < "$OUT/version.txt")
echo "$version"
[ "$version" = "Torritia for Windows 2.518.0 (787c2db1a036b1d6, 548b5370c8)" ]
timeout 300 wine "$OUT/app-Debug/Torritia.exe" --selftest > "$OUT/selftest.txt" || { cat "$OUT/selftest.txt"; exit 1; }
tail -n 1 "$OUT/selftest.txt"

echo "== the program's tests under Wine"
set +e
timeout 1800 wine "$OUT/tests/Torritia.Tests.exe" > "$OUT/tests.log" 2>&1
code=$?
tr -d '\r' < "$OUT/tests.log"
set -e
total=$(grep -oE 'Total: [0-9]+' "$OUT/tests.log" | grep -oE '[0-9]+' | tail -1)
failed=$(grep -oE 'Failed: [0-9]+' "$OUT/tests.log" | grep -oE '[0-9]+' | tail -1)
errors=$(grep -oE 'Errors: [0-9]+' "$OUT/tests.log" | grep -oE '[0-9]+' | tail -1)
echo "$(( ${release:-0} + ${total:-0} - ${failed:-0} )) passed, $(( ${failed:-0} + ${errors:-0} )) failed"
[ "$code" = 0 ] && [ -n "$total" ] && [ "${failed:-1}" = 0 ]
