#!/bin/bash
# Starts the launcher on the stand-in client: builds play.exe and the stand-ins (win32.c as
# libuser32.so and libkernel32.so, Conquer.c as Conquer.exe), lays out the client folder
# (CLIENT, by default ./client) from stubs/client when it does not exist yet, and runs
# `mono play.exe` there, under xvfb-run when there is no display. Arguments pass through.
set -e
top="$(cd "$(dirname "$0")/.." && pwd)"
client="${CLIENT:-$top/client}"
if [ -z "$DISPLAY" ]; then exec xvfb-run -a -s "-screen 0 1280x1024x24" "$0" "$@"; fi
dotnet build "$top/play.csproj" -c Release -nologo -v q -o "$top/bin/play" >&2
mkdir -p "$top/bin/stubs"
gcc -shared -fPIC -o "$top/bin/stubs/libuser32.so" "$top/stubs/win32.c"
cp "$top/bin/stubs/libuser32.so" "$top/bin/stubs/libkernel32.so"
gcc -o "$top/bin/stubs/Conquer.exe" "$top/stubs/Conquer.c"
if [ ! -d "$client" ]; then
  mkdir -p "$client"
  cp -r "$top/stubs/client/." "$client/"
  cp "$top/bin/stubs/Conquer.exe" "$client/"
fi
cmp -s "$top/bin/play/play.exe" "$client/play.exe" || cp "$top/bin/play/play.exe" "$client/"
cd "$client"
LD_LIBRARY_PATH="$top/bin/stubs${LD_LIBRARY_PATH:+:$LD_LIBRARY_PATH}" exec mono play.exe "$@"
