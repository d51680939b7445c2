#!/usr/bin/env bash
# Builds the site and serves src/ on http://127.0.0.1:$DS_PORT/ (fastcgi-mono-server4 behind nginx).
# Ports: DS_PORT (default 8080) and DS_FCGI_PORT (default 9000). Ctrl-C stops what it started.
set -eu
cd "$(dirname "$0")"
DS_PORT=${DS_PORT:-8080}
DS_FCGI_PORT=${DS_FCGI_PORT:-9000}
site=$PWD/src
dotnet build src/digitalSignage.csproj -nologo -v q
[ -f src/App_Data/ds.db ] || sqlite3 src/App_Data/ds.db < src/App_Data/schema.sql
run=$(mktemp -d)
cat > "$run/nginx.conf" <<EOF
pid $run/nginx.pid;
error_log $run/error.log;
daemon off;
events {}
http {
    access_log off;
    server {
        listen 127.0.0.1:$DS_PORT;
        location / {
            include /etc/nginx/fastcgi_params;
            fastcgi_param PATH_INFO "";
            fastcgi_param SCRIPT_FILENAME $site\$fastcgi_script_name;
            fastcgi_pass 127.0.0.1:$DS_FCGI_PORT;
        }
    }
}
EOF
MONO_IOMAP=all fastcgi-mono-server4 /applications=/:"$site" /socket=tcp:127.0.0.1:"$DS_FCGI_PORT" &
fcgi=$!
nginx -c "$run/nginx.conf" &
web=$!
trap 'kill $web $fcgi 2>/dev/null; wait; rm -rf "$run"' EXIT
trap 'exit 0' INT TERM
echo "Serving http://127.0.0.1:$DS_PORT/query.ashx"
wait
