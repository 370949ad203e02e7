#!/bin/sh
# Builds the program, its stand-ins and the tests, and runs the tests, on an X server of its own
# (Xvfb) when there is no DISPLAY.
set -e
cd "$(dirname "$0")"
if [ -z "$DISPLAY" ]; then exec xvfb-run -a -s "-screen 0 1280x800x24" "$0" "$@"; fi
dotnet test tests/RimeMascot.Tests.csproj
