#!/bin/bash
# Stand-in launcher: starts Debian's pcscd (with the vsmartcard-vpcd virtual reader "Virtual PCD 00 00")
# when it is not running, then, when arguments are given, the stand-in tachograph card
# (stubs/tachocard/tachocard.py) with them, and prints the card's pid. Run as root.
# Example: stubs/start-pcscd.sh --type driver --gen 2 --number DF00000123456001
set -e
dir=$(cd "$(dirname "$0")" && pwd)
if [ "$("$dir/bin/systemctl" is-active pcscd)" != active ]; then
    rm -f /run/pcscd/pcscd.comm /run/pcscd/pcscd.pid   # left by a pcscd that is gone
    setsid pcscd -f -a -i >/tmp/pcscd.log 2>&1 < /dev/null &
    pid=$!
    for _ in $(seq 300); do
        grep -q "daemon ready" /tmp/pcscd.log && break
        kill -0 $pid 2>/dev/null || break
        sleep 0.1
    done
    grep -q "daemon ready" /tmp/pcscd.log || { echo "pcscd did not start:" >&2; cat /tmp/pcscd.log >&2; exit 1; }
fi
if [ $# -gt 0 ]; then
    setsid python3 "$dir/tachocard/tachocard.py" "$@" >>/tmp/tachocard.log 2>&1 < /dev/null &
    echo $!
fi
