#!/usr/bin/env bash
# Starts or stops the stand-in servers on loopback: tax server (http 8609), backup server (TLS 8877),
# update server (https 8990). "start" builds them, installs the test TLS trust and host names, and
# waits for the ports; state lives in $PRRO_STANDINS (default /tmp/prro-standins).
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
state=${PRRO_STANDINS:-/tmp/prro-standins}
case "${1:-}" in
start)
	bash "$0" stop
	bash "$here/tls/install.sh"
	rm -rf "$state"; mkdir -p "$state/backup" "$state/update"
	for s in TaxServer BackupServer UpdateServer; do dotnet build -nologo -v q "$here/$s" >/dev/null; done
	cd "$state"
	dotnet "$here/TaxServer/bin/Debug/net10.0/TaxServer.dll" --urls http://127.0.0.1:8609 > tax.log 2>&1 & echo $! > pids
	dotnet "$here/BackupServer/bin/Debug/net10.0/BackupServer.dll" --data "$state/backup" > backup.log 2>&1 & echo $! >> pids
	dotnet "$here/UpdateServer/bin/Debug/net10.0/UpdateServer.dll" --files "$state/update" > update.log 2>&1 & echo $! >> pids
	for port in 8609 8877 8990; do
		for i in $(seq 100); do (echo > /dev/tcp/127.0.0.1/$port) 2>/dev/null && break; sleep 0.2; done
	done ;;
stop)
	[ -f "$state/pids" ] && kill $(cat "$state/pids") 2>/dev/null || true
	rm -f "$state/pids" ;;
*) echo "usage: $0 start|stop" >&2; exit 2 ;;
esac
