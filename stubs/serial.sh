#!/bin/bash
# Stand-in for a serial device: socat links two ptys, $COM_PORT for the program and
# $COM_DEVICE for the device side, and modem.so gives the program's end the RTS/DTR
# lines that a pty lacks. Usage: stubs/serial.sh COMMAND...
dir=$(cd "$(dirname "$0")" && pwd)
[ -f "$dir/modem.so" ] || gcc -shared -fPIC -o "$dir/modem.so" "$dir/modem.c" -ldl || exit 1
export COM_PORT=$dir/port COM_DEVICE=$dir/device
socat pty,raw,echo=0,link="$COM_PORT" pty,raw,echo=0,link="$COM_DEVICE" &
trap 'kill $!' EXIT
while [ ! -e "$COM_DEVICE" ]; do sleep 0.1; done
LD_PRELOAD=$dir/modem.so "$@"
