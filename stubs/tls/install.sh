#!/bin/bash
# Test TLS set-up for the stand-ins of the backup server and the update server (stubs/BackupServer,
# stubs/UpdateServer): trusts the test CA (ca.crt) system-wide and in Mono's store, and maps the
# stand-ins' host names to 127.0.0.1. Run as root; safe to run again.
# server.crt/server.key: RSA 2048, signed by the test CA, SAN backup-server.example, backup.example,
# prro.updates.example, valid 10 years (made with openssl req -x509 / openssl x509 -req; the CA key is not kept).
set -e
here=$(cd "$(dirname "$0")" && pwd)
dest=/usr/local/share/ca-certificates/prro-test-ca.crt
if ! cmp -s "$here/ca.crt" "$dest"; then
	cp "$here/ca.crt" "$dest"
	update-ca-certificates >/dev/null
fi
# Debian's ca-certificates-mono hook runs cert-sync on update; run it too if Mono came after the CA.
fp=$(openssl x509 -in "$here/ca.crt" -outform der | sha256sum | cut -d' ' -f1)
if command -v cert-sync >/dev/null && ! sha256sum /usr/share/.mono/certs/Trust/* 2>/dev/null | grep -q "^$fp "; then
	cert-sync --quiet /etc/ssl/certs/ca-certificates.crt >/dev/null
fi
for name in backup-server.example backup.example prro.updates.example; do
	if ! awk -v n="$name" '$1 == "127.0.0.1" { for (i = 2; i <= NF; i++) if ($i == n) f = 1 } END { exit !f }' /etc/hosts; then
		[ -z "$(tail -c 1 /etc/hosts)" ] || echo >> /etc/hosts
		echo "127.0.0.1 $name" >> /etc/hosts
	fi
done
