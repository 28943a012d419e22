#!/bin/bash
# Installed as /opt/falcon/watchdog_knxd.sh: Program starts it after knxd and ends it with pkill.
# It remembers the command line knxd runs with and starts knxd again with it whenever knxd has
# stopped (Program's StopKNXD only stops knxd).
pidfile=/var/run/knxd.pid
cmd=()
# knxd writes its pid file once it runs as a daemon: wait for it, so its command line is known.
until [ -s "$pidfile" ] && [ -r "/proc/$(cat "$pidfile")/cmdline" ]; do sleep 0.2; done
while true; do
    pid=$(cat "$pidfile" 2>/dev/null)
    if [ -n "$pid" ] && [ -r "/proc/$pid/cmdline" ]; then
        mapfile -d '' cmd < "/proc/$pid/cmdline"
    elif [ ${#cmd[@]} -gt 0 ]; then
        echo "knxd has stopped, starting it again"
        "${cmd[@]}"
    fi
    sleep 2
done
