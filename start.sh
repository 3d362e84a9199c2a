#!/usr/bin/env bash
# Starts the stand-ins, fastcgi-mono-server4 and nginx on 127.0.0.1 (PORT, default 8080); stop.sh stops them.
set -e
cd "$(dirname "$0")"
ROOT=$PWD PORT=${PORT:-8080} FCGI_PORT=${FCGI_PORT:-9000} RUN=${RUN_DIR:-/tmp/backend-run}
[ -f "$RUN/mono.pid" ] && kill -0 "$(cat "$RUN/mono.pid")" 2>/dev/null && { echo "already running; ./stop.sh first" >&2; exit 1; }
mkdir -p "$RUN/nginx"
if [ -f stubs/bin/Stubs.exe ]; then
  nohup mono stubs/bin/Stubs.exe >"$RUN/stubs.log" 2>&1 & echo $! >"$RUN/stubs.pid"
fi
nohup fastcgi-mono-server4 /applications=/:"$ROOT/web" /socket=tcp:127.0.0.1:"$FCGI_PORT" >"$RUN/mono.log" 2>&1 &
echo $! >"$RUN/mono.pid"
sed -e "s|@PORT@|$PORT|g; s|@FCGI_PORT@|$FCGI_PORT|g; s|@WEB@|$ROOT/web|g; s|@RUN@|$RUN|g" web/nginx.conf >"$RUN/nginx.conf"
nohup nginx -p "$RUN/nginx" -e "$RUN/nginx-error.log" -c "$RUN/nginx.conf" >"$RUN/nginx.log" 2>&1 &
# The first request starts the application (Application_Start); any answer from ApiHandler means it is up.
for i in $(seq 120); do
  code=$(curl -s -o "$RUN/probe.out" -w '%{http_code}' "http://127.0.0.1:$PORT/api/" || true)
  [ "$code" = 405 ] && { echo "http://127.0.0.1:$PORT/api/"; exit 0; }
  [ "$code" = 500 ] && break
  sleep 1
done
echo "service did not start (HTTP $code): see $RUN/probe.out and $RUN/mono.log, then ./stop.sh" >&2; exit 1
