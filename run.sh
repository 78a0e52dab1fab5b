#!/bin/bash
set -e
cd "$(dirname "$0")"
if [ "$1" = test ]; then
  apt-get update -q && apt-get install -y -q mono-complete mono-fastcgi-server4 nginx-light
  dotnet build src
  exec python3 tests/test_app.py
fi
python3 stubs/sqlserver.py & python3 stubs/clearbit.py &
fastcgi-mono-server4 /applications=/:"$PWD/src" /socket=tcp:127.0.0.1:9000 &
exec nginx -p "$PWD" -c nginx.conf
