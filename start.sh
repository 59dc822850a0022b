#!/usr/bin/env bash
# Builds the service and starts it at http://127.0.0.1:8080/simunWebService.asmx; run again, it restarts what it started.
set -e
cd "$(dirname "$0")"
mkdir -p .run
for file in .run/*.pid; do
    [ -f "$file" ] || continue
    pid=$(cat "$file")
    rm -f "$file"
    if kill "$pid" 2>/dev/null; then
        while ps -o stat= -p "$pid" | grep -qv Z; do sleep 0.2; done
    fi
done
dotnet build src -nologo -v q
dotnet build stubs/SqlServer -nologo -v q
service mariadb status > /dev/null || service mariadb start
mariadb -u root < db/simun.sql
dotnet stubs/SqlServer/bin/Debug/net10.0/SqlServer.dll > .run/sqlserver.log 2>&1 &
echo $! > .run/sqlserver.pid
fastcgi-mono-server4 /applications=/:"$PWD/src" /socket=tcp:127.0.0.1:9000 > .run/fastcgi.log 2>&1 &
echo $! > .run/fastcgi.pid
nginx -p "$PWD" -c "$PWD/nginx.conf" >> .run/nginx.log 2>&1 &
for i in $(seq 60); do
    curl -sf "http://127.0.0.1:8080/simunWebService.asmx?WSDL" > /dev/null && (echo > /dev/tcp/127.0.0.1/1433) 2> /dev/null && exit 0
    sleep 1
done
echo "the service did not answer: see .run/*.log" >&2
exit 1
