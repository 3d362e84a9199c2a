#!/usr/bin/env bash
# Stops what start.sh started.
set -e
RUN=${RUN_DIR:-/tmp/backend-run}
for f in "$RUN"/nginx.pid "$RUN"/mono.pid "$RUN"/stubs.pid; do
  [ -f "$f" ] || continue
  kill "$(cat "$f")" 2>/dev/null || true
  rm -f "$f"
done
