#!/bin/sh
# Starts the local cloud stand-in (cloud_standin.py: moto plus the event endpoints moto lacks) on
# 127.0.0.1:${MELNORO_CLOUD_PORT:-5055} in the background and waits until it is ready. It writes
# the settings that point the program at it to the file given as $1 (default
# /tmp/melnoro-cloud.env): source that file before starting the program. Its process id goes to
# $1.pid; `kill $(cat $1.pid)` stops it.
set -e
. "$(dirname "$0")/../../deps.sh"
ENV_FILE="${1:-/tmp/melnoro-cloud.env}"
PORT="${MELNORO_CLOUD_PORT:-5055}"
rm -f "$ENV_FILE"
python3 "$(dirname "$0")/cloud_standin.py" --port "$PORT" --env-file "$ENV_FILE" > "$ENV_FILE.log" 2>&1 &
echo $! > "$ENV_FILE.pid"
for _ in $(seq 1 60); do
    if [ -f "$ENV_FILE" ]; then
        cat "$ENV_FILE"
        exit 0
    fi
    if ! kill -0 "$(cat "$ENV_FILE.pid")" 2>/dev/null; then
        cat "$ENV_FILE.log" >&2
        exit 1
    fi
    sleep 1
done
echo "cloud stand-in did not start" >&2
exit 1
