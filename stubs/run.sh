#!/usr/bin/env bash
# Starts the stand-in servers (stubs/server.py) on a loopback port with a fresh data folder,
# points http_proxy at them, runs the given command, then stops them.
# Usage: bash stubs/run.sh COMMAND [ARGS...]
set -u
here=$(cd "$(dirname "$0")" && pwd)
port=${STUB_PORT:-18380}
data=$(mktemp -d)
python3 "$here/server.py" "$port" "$data" > "$data/server.log" 2>&1 &
pid=$!
trap 'kill $pid 2>/dev/null; rm -rf "$data"' EXIT
for _ in $(seq 50); do
  (exec 3<>/dev/tcp/127.0.0.1/$port) 2>/dev/null && break
  sleep 0.2
done
export http_proxy=http://127.0.0.1:$port no_proxy=localhost,127.0.0.1 STUB_DATA=$data
"$@"
