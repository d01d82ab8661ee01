#!/bin/sh
# Builds the service and the stand-in SQL Server and starts on 127.0.0.1 the stand-in (port 1433),
# fastcgi-mono-server4 (9000) and nginx (8080); `./start.sh stop` stops them.
set -e
cd "$(dirname "$0")"
pkill -f 'SqlServer.exe|fastcgi-mono-server4' || true
[ ! -f nginx.pid ] || nginx -p "$PWD" -c nginx.conf -s stop || true
[ "${1:-}" != stop ] || exit 0
dotnet build src -v q -nologo
dotnet build stubs/sqlserver -v q -nologo
mono stubs/sqlserver/bin/SqlServer.exe 1433 econnet.db db > sqlserver.log 2>&1 &
fastcgi-mono-server4 /applications=/:"$PWD/src" /socket=tcp:127.0.0.1:9000 > fastcgi.log 2>&1 &
nginx -p "$PWD" -c nginx.conf
curl -sf --retry 60 --retry-connrefused --retry-delay 1 -o /dev/null http://127.0.0.1:8080/DZService1
