#!/usr/bin/env bash
# STAND-IN for the weighing module and for the modem lines of a real RS-485 cable; not the product.
# Starts a virtual serial line (socat: /tmp/ttyV0 for the program, /tmp/ttyV1 for the device),
# the simulated module (stubs/DeviceSim, run with mono) on /tmp/ttyV1, and builds the LD_PRELOAD
# shim (stubs/serial/modemlines.c) that lets Mono's SerialPort open a pty.
#
#   stubs/start-device.sh [--station N] [--channels 1|2|4|6|8] [--load W[,W...]] [--state FILE] [--verbose]
#   stubs/start-device.sh stop
#
# The module's flash (parameters, calibration, sampling rate, applied communication settings)
# lives in the state file, /tmp/devicesim/state unless --state is given; delete it for a fresh module.
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
run=${DEVICESIM_RUN:-/tmp/devicesim}   # DEVICESIM_RUN=dir puts the ports and state under dir instead
tty0=/tmp/ttyV0 tty1=/tmp/ttyV1
[[ -z ${DEVICESIM_RUN:-} ]] || { tty0=$run/ttyV0; tty1=$run/ttyV1; }
shim=$here/serial/modemlines.so
exe=$here/DeviceSim/bin/Release/net48/DeviceSim.exe

stop() {
    local name pid
    for name in device socat; do
        if [[ -f $run/$name.pid ]]; then
            pid=$(cat "$run/$name.pid")
            kill "$pid" 2>/dev/null && echo "stopped $name ($pid)" >&2 || true
            rm -f "$run/$name.pid"
        fi
    done
}

if [[ ${1:-} == stop ]]; then stop; exit 0; fi

command -v socat >/dev/null && command -v mono >/dev/null && command -v gcc >/dev/null ||
    { echo "needs socat, mono and gcc (apt-get install -y socat mono-devel gcc)" >&2; exit 1; }

if [[ ! -f $shim || $here/serial/modemlines.c -nt $shim ]]; then
    gcc -shared -fPIC -O2 -Wall -o "$shim" "$here/serial/modemlines.c" -ldl
fi
if [[ ! -f $exe ]] || [[ -n $(find "$here/DeviceSim" "$here/../src/Protocol" -newer "$exe" \( -name '*.cs' -o -name '*.csproj' \) -print -quit) ]]; then
    out=$(dotnet build "$here/DeviceSim/DeviceSim.csproj" -c Release -nologo -v q 2>&1) || { echo "$out" >&2; exit 1; }
fi

stop
mkdir -p "$run"
rm -f "$tty0" "$tty1"
socat pty,raw,echo=0,link="$tty0" pty,raw,echo=0,link="$tty1" >"$run/socat.log" 2>&1 </dev/null &
echo $! >"$run/socat.pid"
for _ in $(seq 50); do [[ -e $tty1 && -e $tty0 ]] && break; sleep 0.1; done

args=("$@")
[[ " $* " == *" --state "* ]] || args+=(--state "$run/state")
mono "$exe" --port "$tty1" "${args[@]}" >"$run/device.log" 2>&1 </dev/null &
echo $! >"$run/device.pid"
for _ in $(seq 100); do
    grep -q '^DeviceSim (' "$run/device.log" 2>/dev/null && break
    kill -0 "$(cat "$run/device.pid")" 2>/dev/null || { cat "$run/device.log" >&2; stop; exit 1; }
    sleep 0.1
done

head -n1 "$run/device.log"
echo "port for the program: $tty0   (log: $run/device.log, stop: $0 stop)"
echo "run the program with: LD_PRELOAD=$shim mono $(cd "$here/.." && pwd)/src/bin/Release/net48/LANSARIA.Configurator.exe --action --port $tty0 --station 1 --channel 0 --command 3"
echo "LD_PRELOAD=$shim"
