#!/bin/sh
# Builds and starts the mascot with the stand-ins in stubs/: ./start.sh [demo|scale|menu|clawd|deepy]
# With no DISPLAY it starts its own X server (Xvfb) and a system tray (trayer) for the tray icon.
set -e
cd "$(dirname "$0")"
if [ -z "$DISPLAY" ]; then
  export MASCOT_OWN_X=1
  exec xvfb-run -a -s "-screen 0 1280x800x24" "$0" "$@"
fi
dotnet build -nologo -v q RimeMascot.csproj >/dev/null
if [ -n "$MASCOT_OWN_X" ]; then
  echo "mascot: own X server on DISPLAY=$DISPLAY" >&2
  trayer --edge bottom --align right --widthtype request --height 24 &
fi
exec mono bin/Debug/net48/RimeMascot.exe "$@"
