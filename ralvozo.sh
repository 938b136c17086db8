#!/bin/bash
# RalvoZo under Mono: ./ralvozo.sh build | test | start
set -e
cd "$(dirname "$0")"
SERVICE=RalvoZo.Service
DATA=/usr/share/RalvoZo/RalvoZo
XUNIT=~/.nuget/packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe

build() {
  dotnet build RalvoZo.slnx -nologo -v q
  gcc -shared -fPIC -o stubs/ptyioctl/libptyioctl.so stubs/ptyioctl/ptyioctl.c -ldl
}

case "$1" in
  build) build ;;
  test)
    build
    LD_PRELOAD=$PWD/stubs/ptyioctl/libptyioctl.so mono "$XUNIT" tests/bin/Debug/net48/RalvoZo.Tests.dll -noshadow "${@:2}" ;;
  start)
    build
    # A first start makes the data folder from the shipped schema, sample data and settings.
    if [ ! -d "$DATA" ]; then
      mkdir -p "$DATA"
      cp $SERVICE/application.properties "$DATA/"
      cat $SERVICE/schema.sql $SERVICE/sample.sql | sqlite3 "$DATA/ralvozo.db"
    fi
    trap 'kill $(jobs -p) 2> /dev/null' EXIT
    # The stand-in meter of the sample port: 1234.5 kWh of active energy (registers 62-63).
    mono stubs/Meter/bin/Debug/net48/Meter.exe tcp 5020 62=0 63=12345 &
    if [ -z "$DISPLAY" ]; then
      Xvfb :99 -screen 0 1280x800x24 & export DISPLAY=:99; sleep 1
      trayer --edge top --align right --widthtype request --height 32 --SetDockType true & sleep 1
    fi
    # The preloaded library lets Mono open socat pseudo-terminals as serial ports.
    MONO_IOMAP=all LD_PRELOAD=$PWD/stubs/ptyioctl/libptyioctl.so mono $SERVICE/bin/Debug/net48/RalvoZo.Service.exe ;;
  *) echo "usage: $0 build|test|start" >&2; exit 2 ;;
esac
