#!/usr/bin/env bash
# The start command: builds the example host, starts the stand-in servers it needs, runs the example
# on a fresh copy of examples/PluginHost/configs, then stops the servers.
set -euo pipefail
root=$(cd "$(dirname "$0")/.." && pwd)
cd "$root"
export MONO_IOMAP=all
dotnet build -nologo -v q examples/PluginHost
trap 'bash "$root/stubs/servers.sh" stop' EXIT
bash stubs/servers.sh start
run=$(mktemp -d)
cp -r examples/PluginHost/configs/. "$run"
cd "$run"
mono "$root/examples/PluginHost/bin/Debug/net48/PluginHost.exe" "$run"
