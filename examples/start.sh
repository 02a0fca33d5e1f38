#!/usr/bin/env bash
# Runs the built installation (install/) on the sample settings, with the update server stand-in
# serving the sample packages of examples/server on port 8090.
#   examples/start.sh [ARGUMENTS]       starts WeldavikUpdate.exe; the arguments go to it (e.g. /install)
#   examples/start.sh host CALL         starts the host example WeldavikHost.exe with CALL: startup,
#                                       update, cancel or configure; the server is kept until the
#                                       host has exited and no updater is left running
# The sample settings are examples/settings, copied once to sample/ with this checkout's absolute
# paths filled in; remove sample/ to start afresh.
set -e
root=$(cd "$(dirname "$0")/.." && pwd)
sample="$root/sample"
if [ ! -d "$sample" ]; then
    mkdir -p "$sample"
    for ini in "$root"/examples/settings/*.ini; do
        sed -e "s|@INSTALL@|$root/install|g" -e "s|@SETTINGS@|$sample|g" "$ini" > "$sample/$(basename "$ini")"
    done
fi
export TEMP="${TEMP:-/tmp}" MONO_IOMAP=all LD_LIBRARY_PATH="$root/install/Bin"
mono "$root/install/UpdateServer/UpdateServer.exe" 8090 "$root/examples/server" &
server=$!
trap 'kill $server' EXIT
sleep 1
if [ "$1" = host ]; then
    if [ "$2" = configure ]; then target="$sample/WeldavikMain.ini"; else target="$sample"; fi
    mono "$root/install/Bin/WeldavikHost.exe" "$2" "$target" || true
    while pgrep -f WeldavikUpdate.exe >/dev/null; do sleep 1; done
else
    mono "$root/install/Bin/WeldavikUpdate.exe" /processName WeldavikHost /iniFileLocation "$sample" "$@"
fi
