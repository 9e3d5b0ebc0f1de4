#!/usr/bin/env bash
# Starts MStation on this machine with the stand-ins in stubs/. It builds the camera stand-in and
# the service, and creates the database from schema.sql beside the binary when it is absent.
set -e
cd "$(dirname "$0")"
gcc -shared -fPIC -o stubs/MStationLib.dll stubs/MStationLib.c
dotnet build 002_MStation
bin=002_MStation/bin/Debug/net10.0
[ -f "$bin/mstation.db" ] || sqlite3 "$bin/mstation.db" < 002_MStation/schema.sql
export PATH="$PWD/stubs:$PATH" LD_LIBRARY_PATH="$PWD/stubs${LD_LIBRARY_PATH:+:$LD_LIBRARY_PATH}"
export ASPNETCORE_ENVIRONMENT=Development
exec dotnet run --no-build --project 002_MStation
