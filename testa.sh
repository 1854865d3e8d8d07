#!/usr/bin/env bash
# Compila o programa, o simulador do medidor (stubs/) e os testes, e roda todos os testes com o
# xunit.console sob o Mono (sob xvfb-run quando não há tela).
set -eu
cd "$(dirname "$0")"
dotnet build HFM.sln -v q -nologo
gcc -shared -fPIC -o stubs/pty_serial.so stubs/pty_serial.c -ldl
runner=$(ls "${NUGET_PACKAGES:-$HOME/.nuget/packages}"/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe)
xvfb=""
[ -n "${DISPLAY:-}" ] || xvfb="xvfb-run -a"
set +e
LD_PRELOAD="$PWD/stubs/pty_serial.so" $xvfb mono "$runner" tests/HFM.Tests/bin/Debug/net48/HFM.Tests.dll -noshadow "$@" | tee /tmp/hfm_testes.log
status=${PIPESTATUS[0]}
set -e
# Linha final simples: "N passed, N failed" a partir do resumo do xunit.
resumo=$(grep -E "^=== TEST EXECUTION SUMMARY ===" -A5 /tmp/hfm_testes.log | grep -oE "Total: [0-9]+, Errors: [0-9]+, Failed: [0-9]+, Skipped: [0-9]+" | tail -1)
total=$(echo "$resumo" | sed -E 's/Total: ([0-9]+).*/\1/')
falhas=$(echo "$resumo" | sed -E 's/.*Failed: ([0-9]+).*/\1/')
puladas=$(echo "$resumo" | sed -E 's/.*Skipped: ([0-9]+).*/\1/')
if [ -z "$resumo" ]; then echo "0 passed, 1 failed"; exit 1; fi
echo "$((total - falhas - puladas)) passed, $falhas failed"
exit $status
