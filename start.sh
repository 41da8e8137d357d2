#!/usr/bin/env bash
# Builds LicService and serves it at http://127.0.0.1:8080/default2.aspx: nginx, in the
# foreground, hands each request to fastcgi-mono-server4 on 127.0.0.1:9000, which runs
# src/LicService. Mail goes to Python's debugging SMTP server on 127.0.0.1:25, which prints
# each message; smtp.licensing.example is pointed at it in this run's own /etc/hosts.
# Ctrl-C or a TERM stops what it started.
set -euo pipefail
cd "$(dirname "$0")"
if [ -z "${LICSERVICE_UNSHARED:-}" ]; then
    LICSERVICE_UNSHARED=1 exec unshare --mount bash "$0"
fi
hosts=$(mktemp)
{ cat /etc/hosts; echo "127.0.0.1 smtp.licensing.example"; } > "$hosts"
mount --bind "$hosts" /etc/hosts
dotnet build src/LicService -nologo -v q --disable-build-servers
pids=()
trap 'kill "${pids[@]}" 2>/dev/null; rm -f "$hosts"' EXIT
trap exit INT TERM
python3 -u -m smtpd -n -c DebuggingServer 127.0.0.1:25 & pids+=($!)
fastcgi-mono-server4 /applications=/:"$PWD/src/LicService/" /socket=tcp:127.0.0.1:9000 & pids+=($!)
nginx -p "$PWD/" -c nginx.conf -e stderr & pids+=($!)
wait "${pids[2]}"
