#!/usr/bin/env bash
# Builds FileConvertServer and serves src/ on http://127.0.0.1:8080/ (nginx -> fastcgi-mono-server4) until stopped.
cd "$(dirname "$0")" || exit 1
dotnet build src -nologo -v q || exit 1
MONO_IOMAP=all fastcgi-mono-server4 /applications=/:"$PWD/src" /socket=tcp:127.0.0.1:9000 &
nginx -p "$PWD" -c nginx.conf -g 'daemon off;' &
trap 'kill $(jobs -p) 2>/dev/null' EXIT
wait -n
