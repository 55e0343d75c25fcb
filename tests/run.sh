#!/usr/bin/env bash
# Builds the program and the tests, then runs the tests under Mono with the xunit console runner.
set -eo pipefail
cd "$(dirname "$0")/.."
dotnet build tests/LANSARIA.Tests/LANSARIA.Tests.csproj -c Release -nologo -v q
dotnet build stubs/DeviceSim/DeviceSim.csproj -c Release -nologo -v q
# The device stand-in's serial line is a pty: Mono's SerialPort opens it only with the modem-line shim.
gcc -shared -fPIC -O2 -o stubs/serial/modemlines.so stubs/serial/modemlines.c -ldl
export LD_PRELOAD=$PWD/stubs/serial/modemlines.so
cd tests/LANSARIA.Tests/bin/Release/net48
runner=$(ls -d ~/.nuget/packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe)
xvfb-run -a mono "$runner" LANSARIA.Tests.dll -parallel none
