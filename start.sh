#!/usr/bin/env bash
# Builds the service and starts it at http://127.0.0.1:8080/simunWebService.asmx; run again, it restarts what it started.
set -e
cd "$(dirname "$0")"
mkdir -p .run
for pid in .run/*.pid; do
    [ -f "$pid" ] && kill "$(cat "$pid")" 2>/dev/null || true
    rm -f "$pid"
done
dotnet build src -nologo -v q
fastcgi-mono-server4 /applications=/:"$PWD/src" /socket=tcp:127.0.0.1:9000 > .run/fastcgi.log 2>&1 &
echo $! > .run/fastcgi.pid
nginx -p "$PWD" -c "$PWD/nginx.conf" &
for i in $(seq 60); do
    curl -sf "http://127.0.0.1:8080/simunWebService.asmx?WSDL" > /dev/null && exit 0
    sleep 1
done
echo "the service did not answer: see .run/*.log" >&2
exit 1
