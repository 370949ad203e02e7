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
# Weasel's install folder, as its installer records it, for Mono's registry (kept once written)
out="$PWD/bin/Debug/net48"
mkdir -p "$out/registry/LocalMachine/software/rime/weasel"
[ -f "$out/registry/LocalMachine/software/rime/weasel/values.xml" ] || printf '<values>\n<value name="WeaselRoot" type="string">%s</value>\n</values>\n' "$out/weasel" \
  > "$out/registry/LocalMachine/software/rime/weasel/values.xml"
export MONO_REGISTRY_PATH="$out/registry"
if [ -n "$MASCOT_OWN_X" ]; then
  echo "mascot: own X server on DISPLAY=$DISPLAY" >&2
  trayer --edge bottom --align right --widthtype request --height 24 &
fi
exec mono "$out/RimeMascot.exe" "$@"
