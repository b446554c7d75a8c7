#!/usr/bin/env bash
# Starts the serial device stand-in on a pseudo-terminal linked as COM<n> in a working directory.
# Usage: devices.sh <working directory> <n> [device that owns the link]
# Prints socat's process id; kill it to stop the stand-in. It also stops when the process that ran
# this script ends.
set -e
here=$(cd "$(dirname "$0")" && pwd)
exe="$here/bin/Debug/net48/Devices.exe"
cd "$1"
rm -f "COM$2"
socat "pty,link=COM$2,rawer,echo=0" "EXEC:mono $exe COM$2.log $3" >/dev/null 2>&1 &
pid=$!
owner=$PPID
(while kill -0 $owner 2>/dev/null; do sleep 1; done; kill $pid 2>/dev/null) </dev/null >/dev/null 2>&1 &
for i in $(seq 1 100); do
    [ -e "COM$2" ] && break
    sleep 0.05
done
echo $pid
