#!/usr/bin/env bash
# Compila e inicia o programa com o simulador do medidor (stubs/SimuladorHFM, um stand-in do
# HFM2030) ligado num par de pseudo-terminais do socat. No programa, use a porta /tmp/ttyHFM.
set -eu
cd "$(dirname "$0")"
dotnet build HFM.sln -v q -nologo
gcc -shared -fPIC -o stubs/pty_serial.so stubs/pty_serial.c -ldl

socat pty,raw,echo=0,link=/tmp/ttyHFM pty,raw,echo=0,link=/tmp/ttyHFM_simulador &
socat_pid=$!
simulador_pid=""
trap 'kill $simulador_pid $socat_pid 2>/dev/null || true' EXIT
for i in $(seq 50); do [ -e /tmp/ttyHFM_simulador ] && break; sleep 0.1; done
mono stubs/SimuladorHFM/bin/Debug/net48/SimuladorHFM.exe /tmp/ttyHFM_simulador --arquivo stubs/medicoes-exemplo.txt "$@" &
simulador_pid=$!

LD_PRELOAD="$PWD/stubs/pty_serial.so" mono src/bin/Debug/net48/HFM.exe
