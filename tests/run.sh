#!/usr/bin/env bash
# The test command: builds everything, starts the stand-in servers, runs all tests under Mono.
set -euo pipefail
cd "$(dirname "$0")/.."
export MONO_IOMAP=all PRRO_STANDINS=${PRRO_STANDINS:-/tmp/prro-standins}
export UPDATE_FILES_DIR=$PRRO_STANDINS/update BACKUP_DATA_DIR=$PRRO_STANDINS/backup
dotnet build -nologo -v q pRRO.slnx
trap 'bash stubs/servers.sh stop' EXIT
bash stubs/servers.sh start
dotnet test --no-build tests/pRRO.Tests
