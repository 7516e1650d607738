#!/bin/bash
# Runs COMMAND with the device stand-ins linked at serial-port names that mono lists:
# right glove /dev/ttyUSB0, left glove /dev/ttyUSB1, suit /dev/ttyUSB2.
# DEVICES picks which to link (default "R L S"; empty links none). BT=1 makes them answer as Bluetooth receivers.
# The pty fix (pty/ptyfix.c) is built and preloaded into COMMAND; the stand-ins stop when COMMAND ends.
set -e
here="$(cd "$(dirname "$0")" && pwd)"

# build what is missing or older than its sources
if [ ! -f "$here/pty/ptyfix.so" ] || [ "$here/pty/ptyfix.c" -nt "$here/pty/ptyfix.so" ]; then
    gcc -shared -fPIC -O2 -o "$here/pty/ptyfix.so" "$here/pty/ptyfix.c" -ldl
fi
for dev in GloveDevice SuitDevice; do
    exe="$here/$dev/bin/Debug/net48/$dev.exe"
    [ -f "$here/$dev/$dev.csproj" ] || continue
    if [ ! -f "$exe" ] || [ -n "$(find "$here/$dev" -name '*.cs' -newer "$exe")" ]; then
        dotnet build -nologo -v q "$here/$dev/$dev.csproj" >&2
    fi
done

pids=()
stop() { [ ${#pids[@]} -eq 0 ] || kill "${pids[@]}" 2>/dev/null || true; }
trap stop EXIT
trap 'exit 143' TERM INT
for d in ${DEVICES-R L S}; do
    case "$d" in
        R) link=/dev/ttyUSB0; run="GloveDevice/bin/Debug/net48/GloveDevice.exe R" ;;
        L) link=/dev/ttyUSB1; run="GloveDevice/bin/Debug/net48/GloveDevice.exe L" ;;
        S) link=/dev/ttyUSB2; run="SuitDevice/bin/Debug/net48/SuitDevice.exe" ;;
        *) echo "unknown device $d" >&2; exit 2 ;;
    esac
    rm -f "$link"
    socat pty,raw,echo=0,link="$link" EXEC:"mono $here/$run" &
    pids+=($!)
    for i in $(seq 50); do [ -e "$link" ] && break; sleep 0.1; done
    echo "linked $d at $link" >&2
done
[ ${#pids[@]} -eq 0 ] || sleep 1
echo "devices ready" >&2

LD_PRELOAD="$here/pty/ptyfix.so${LD_PRELOAD:+:$LD_PRELOAD}" "$@"
