#!/usr/bin/env bash
# Builds and starts the site (start.sh) beside a local SMTP server (Debian's python3-aiosmtpd),
# runs the tests against them, then stops both by PID.
set -eu
cd "$(dirname "$0")"
export DS_PORT=${DS_PORT:-8080} DS_FCGI_PORT=${DS_FCGI_PORT:-9000} SMTP_PORT=${SMTP_PORT:-2525}
export DS_SITE=$PWD/src SMTP_LOG
SMTP_LOG=$(mktemp)
/usr/bin/python3 -u -m aiosmtpd -n -l 127.0.0.1:"$SMTP_PORT" > "$SMTP_LOG" 2>&1 &
smtp=$!
./start.sh &
site=$!
trap 'kill $site $smtp 2>/dev/null; wait; rm -f "$SMTP_LOG"' EXIT
for i in $(seq 120); do
    curl -sf -d code=ping "http://127.0.0.1:$DS_PORT/query.ashx" | grep -q '"ok"' && break
    sleep 1
done
dotnet test tests/digitalSignage.Tests
