#!/usr/bin/env bash
# Builds what the tests need from stubs/, starts the test servers on 127.0.0.1,
# runs the tests, stops what it started and prints "N passed, M failed".
set -uo pipefail
cd "$(dirname "$0")/.."
PROJECT=tests/BroadcasterPro.Tests
OUT=$PROJECT/bin/Debug/net10.0
WORK=$(mktemp -d /tmp/pb-run.XXXXXX)
chmod 755 "$WORK"
PIDS=()
cleanup() {
    for pid in "${PIDS[@]}"; do kill "$pid" 2>/dev/null; done
    wait 2>/dev/null
    for pid in "${PIDS[@]}"; do  # the daemons are not children: wait until they are gone
        for _ in $(seq 1 100); do kill -0 "$pid" 2>/dev/null || break; sleep 0.1; done
    done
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

# --- stand-ins and servers ---

# Firebird 3 (Debian's firebird3.0-server) for the station-storage tests: started as the firebird
# user when nothing listens on 3050. fbguard -daemon forks; the pid file holds the server's pid,
# whose parent is the guardian: cleanup stops both.
if ! (echo > /dev/tcp/127.0.0.1/3050) 2>/dev/null; then
    FB_PID=/run/firebird3.0/pb-tests.pid
    install -d -o firebird -g firebird /run/firebird3.0 && rm -f "$FB_PID"
    runuser -u firebird -- /usr/sbin/fbguard -daemon -forever -pidfile "$FB_PID"
    wait_port 3050 && [ -s "$FB_PID" ] || exit 1
    PIDS+=("$(awk '/^PPid:/ {print $2}' "/proc/$(cat "$FB_PID")/status")" "$(cat "$FB_PID")")
fi
install -d -o firebird -g firebird "$WORK/firebird"
export PB_FIREBIRD_HOST=127.0.0.1 PB_FIREBIRD_PORT=3050 PB_FIREBIRD_PASSWORD=pbtest PB_FIREBIRD_DATABASE_DIR=$WORK/firebird

# Icecast 2 (Debian's icecast2) for the streaming tests. It refuses to run as root, so the config
# makes it drop to nobody/nogroup; its folder (config, logs) is theirs to read and write.
export PB_ICECAST_HOST=127.0.0.1 PB_ICECAST_PORT=18000 PB_ICECAST_PASSWORD=pbsource PB_ICECAST_ADMIN_PASSWORD=pbadmin
install -d -m 777 "$WORK/icecast"
cat > "$WORK/icecast/icecast.xml" <<EOF
<icecast>
  <authentication><source-password>$PB_ICECAST_PASSWORD</source-password>
    <admin-user>admin</admin-user><admin-password>$PB_ICECAST_ADMIN_PASSWORD</admin-password></authentication>
  <hostname>$PB_ICECAST_HOST</hostname>
  <listen-socket><port>$PB_ICECAST_PORT</port><bind-address>$PB_ICECAST_HOST</bind-address></listen-socket>
  <paths><basedir>/usr/share/icecast2</basedir><logdir>$WORK/icecast</logdir>
    <webroot>/usr/share/icecast2/web</webroot><adminroot>/usr/share/icecast2/admin</adminroot></paths>
  <logging><accesslog>access.log</accesslog><errorlog>error.log</errorlog></logging>
  <security><chroot>0</chroot><changeowner><user>nobody</user><group>nogroup</group></changeowner></security>
</icecast>
EOF
chmod 644 "$WORK/icecast/icecast.xml"
icecast2 -c "$WORK/icecast/icecast.xml" & PIDS+=($!)
wait_port "$PB_ICECAST_PORT" || exit 1

# SHOUTcast stand-in (stubs/shoutcast/): listeners and admin on PB_SHOUTCAST_PORT, sources on the
# next port; one instance serves v1 and v2 (stream ids) at once.
export PB_SHOUTCAST_HOST=127.0.0.1 PB_SHOUTCAST_PORT=18010 PB_SHOUTCAST_PASSWORD=pbsource PB_SHOUTCAST_ADMIN_PASSWORD=pbadmin
python3 stubs/shoutcast/shoutcast.py --host "$PB_SHOUTCAST_HOST" --port "$PB_SHOUTCAST_PORT" \
    --password "$PB_SHOUTCAST_PASSWORD" --admin-password "$PB_SHOUTCAST_ADMIN_PASSWORD" & PIDS+=($!)
wait_port "$PB_SHOUTCAST_PORT" && wait_port $((PB_SHOUTCAST_PORT + 1)) || exit 1

# winmm stand-in (stubs/winmm/): the audio device NAudio opens, built beside the tests as the
# name .NET loads for "winmm.dll"; it appends what it plays to WINMM_STANDIN_OUTPUT.
gcc -shared -fPIC -pthread -o "$OUT/libwinmm.dll.so" stubs/winmm/winmm.c || exit 1
export WINMM_STANDIN_OUTPUT=$WORK/winmm-output.raw

# --- the tests ---
TMPDIR=$WORK dotnet test "$PROJECT" --no-build -nologo 2>&1 | tee "$WORK/test.log"
status=${PIPESTATUS[0]}
passed=$(grep -oE 'Passed: +[0-9]+' "$WORK/test.log" | grep -oE '[0-9]+' | tail -1)
failed=$(grep -oE 'Failed: +[0-9]+' "$WORK/test.log" | grep -oE '[0-9]+' | tail -1)
echo "${passed:-0} passed, ${failed:-0} failed"
[ "$status" -eq 0 ] && [ "${failed:-0}" -eq 0 ] && [ "${passed:-0}" -gt 0 ]
