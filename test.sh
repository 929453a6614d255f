#!/bin/bash
# Builds Security.sln, starts everything as start.sh does, runs the tests, stops what it started.
set -e
ROOT=$(cd "$(dirname "$0")" && pwd)
"$ROOT/start.sh"
trap '"$ROOT/stop.sh"' EXIT
export KASEYA_DB="Host=127.0.0.1;Port=5432;Database=${DB_NAME:-ksubscribers};Username=ksubscribers;Password=ksubscribers"
export SOLVEREN_SITE="http://127.0.0.1:${SITE_PORT:-8080}" ERA7_PORT=${ERA7_PORT:-2223} ERA5_PORT=${ERA5_PORT:-2226}
export ERA_SERVER_EXE="$ROOT/stubs/Era/bin/Debug/net48/EraServer.exe" ERA_NATIVE_DIR="$ROOT/stubs/Era/native/lib"
export LD_LIBRARY_PATH="$ERA_NATIVE_DIR:$LD_LIBRARY_PATH"
dotnet test "$ROOT/tests/Security.Tests/Security.Tests.csproj" --no-build -nologo "$@"
