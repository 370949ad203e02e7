#!/bin/sh
# Builds the program, its stand-ins and the tests, and runs the tests, on an X server of its own
# (Xvfb) when there is no DISPLAY; it ends with the count of passed and failed tests.
set -e
cd "$(dirname "$0")"
if [ -z "$DISPLAY" ]; then exec xvfb-run -a -s "-screen 0 1280x800x24" "$0" "$@"; fi
log=$(mktemp)
rc=0
dotnet test tests/RimeMascot.Tests.csproj > "$log" 2>&1 || rc=$?
cat "$log"
sed -n 's/.*Failed: *\([0-9]*\), Passed: *\([0-9]*\),.*/\2 passed, \1 failed/p' "$log"
rm -f "$log"
exit $rc
