#!/usr/bin/env bash
# Builds the example, starts the device stand-in on a pseudo-terminal as COM3 in a fresh working
# directory holding a copy of config/, runs the example there with the modem-line shim, and stops
# the stand-in afterwards.
set -e
r=$(cd "$(dirname "$0")/.." && pwd)
cd "$r"
dotnet build example/Example.csproj
dotnet build stubs/Devices/Devices.csproj
gcc -shared -fPIC -o stubs/Devices/modemshim.so stubs/Devices/modemshim.c -ldl
d=$(mktemp -d)
cp config/* "$d"
pid=$(stubs/Devices/devices.sh "$d" 3)
trap 'kill $pid' EXIT
cd "$d"
LD_PRELOAD="$r/stubs/Devices/modemshim.so" xvfb-run -a mono "$r/example/bin/Debug/net48/Example.exe"
