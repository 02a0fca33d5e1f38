#!/usr/bin/env bash
# Starts the built updater (install/Bin/WeldavikUpdate.exe) on the sample settings: a copy of
# examples/settings in sample/, with the absolute paths of this checkout filled in. Further
# arguments go to the updater (for example /install).
set -e
root=$(cd "$(dirname "$0")/.." && pwd)
sample="$root/sample"
mkdir -p "$sample"
for ini in "$root"/examples/settings/*.ini; do
    sed -e "s|@INSTALL@|$root/install|g" -e "s|@SETTINGS@|$sample|g" "$ini" > "$sample/$(basename "$ini")"
done
export TEMP="${TEMP:-/tmp}" MONO_IOMAP=all
exec mono "$root/install/Bin/WeldavikUpdate.exe" /processName WeldavikHost /iniFileLocation "$sample" "$@"
