#!/bin/sh
# Starts Reprise on this Linux machine with the stand-ins: an Xvfb screen (:99) unless DISPLAY is
# set (with xcompmgr when installed), two player processes named "Spotify" and "Melon Player" (copies of sleep) that own the
# sample's audio sessions, and a copy of stubs/sample.txt as the description (REPRISE_STUB).
set -e
cd "$(dirname "$0")/.."
work=$(mktemp -d)
pids=
trap 'kill $pids 2>/dev/null; rm -rf "$work"' EXIT INT TERM
if [ -z "$DISPLAY" ]; then
    Xvfb :99 -screen 0 1920x1080x24 -nolisten tcp &
    pids="$pids $!"
    export DISPLAY=:99
    sleep 1
    # A compositor, when installed, lets the transparent strip show the taskbar through it.
    if command -v xcompmgr >/dev/null; then xcompmgr & pids="$pids $!"; fi
fi
cp /bin/sleep "$work/Spotify"
cp /bin/sleep "$work/Melon Player"
"$work/Spotify" infinity &
pids="$pids $!"
"$work/Melon Player" infinity &
pids="$pids $!"
cp stubs/sample.txt "$work/description.txt"
export REPRISE_STUB="$work/description.txt"
echo "Description: $REPRISE_STUB (DISPLAY=$DISPLAY)"
dotnet run --project src/Reprise.csproj
