#!/usr/bin/env bash
# Builds what the tests need from stubs/, starts the test servers on 127.0.0.1,
# runs the tests, stops what it started and prints "N passed, M failed".
set -uo pipefail
cd "$(dirname "$0")/.."
ROOT=$PWD
PROJECT=tests/BroadcasterPro.Tests
OUT=$PROJECT/bin/Debug/net10.0
WORK=$(mktemp -d /tmp/pb-run.XXXXXX)
chmod 755 "$WORK"
PIDS=()
cleanup() {
    for pid in "${PIDS[@]}"; do kill "$pid" 2>/dev/null; done
    wait 2>/dev/null
    rm -rf "$WORK"
}
trap cleanup EXIT

wait_port() {  # wait_port PORT: until something listens on 127.0.0.1:PORT
    for _ in $(seq 1 100); do
        (echo > "/dev/tcp/127.0.0.1/$1") 2>/dev/null && return 0
        sleep 0.2
    done
    echo "nothing listens on 127.0.0.1:$1" >&2
    return 1
}

dotnet build "$PROJECT" -v q -nologo || exit 1

# --- stand-ins and servers (each section is a later issue's) ---

# Firebird 3 (Debian's firebird3.0-server) for the station-storage tests: started as the firebird
# user when nothing listens on 3050. fbguard -daemon forks; the pid file holds the server's pid,
# whose parent is the guardian that cleanup stops (it stops the server with it).
if ! (echo > /dev/tcp/127.0.0.1/3050) 2>/dev/null; then
    FB_PID=/run/firebird3.0/pb-tests.pid
    install -d -o firebird -g firebird /run/firebird3.0 && rm -f "$FB_PID"
    runuser -u firebird -- /usr/sbin/fbguard -daemon -forever -pidfile "$FB_PID"
    wait_port 3050 && [ -s "$FB_PID" ] || exit 1
    PIDS+=("$(awk '/^PPid:/ {print $2}' "/proc/$(cat "$FB_PID")/status")")
fi
install -d -o firebird -g firebird "$WORK/firebird"
export PB_FIREBIRD_HOST=127.0.0.1 PB_FIREBIRD_PORT=3050 PB_FIREBIRD_PASSWORD=pbtest PB_FIREBIRD_DATABASE_DIR=$WORK/firebird

# --- the tests ---
dotnet test "$PROJECT" --no-build -nologo 2>&1 | tee "$WORK/test.log"
status=${PIPESTATUS[0]}
passed=$(grep -oE 'Passed: +[0-9]+' "$WORK/test.log" | grep -oE '[0-9]+' | tail -1)
failed=$(grep -oE 'Failed: +[0-9]+' "$WORK/test.log" | grep -oE '[0-9]+' | tail -1)
echo "${passed:-0} passed, ${failed:-0} failed"
[ "$status" -eq 0 ] && [ "${failed:-0}" -eq 0 ] && [ "${passed:-0}" -gt 0 ]
