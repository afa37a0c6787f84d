#!/bin/bash
# Stand-in launcher: starts Debian's pcscd (with the vsmartcard-vpcd virtual reader "Virtual PCD 00 00")
# when it is not running, then, when arguments are given, the stand-in tachograph card
# (stubs/tachocard/tachocard.py) with them, and prints the card's pid. Run as root.
# Example: stubs/start-pcscd.sh --type driver --gen 2 --number DF00000123456001
set -e
dir=$(cd "$(dirname "$0")" && pwd)
if [ "$("$dir/bin/systemctl" is-active pcscd)" != active ]; then
    setsid pcscd -f -a >/tmp/pcscd.log 2>&1 < /dev/null &
    for _ in $(seq 50); do [ -S /run/pcscd/pcscd.comm ] && break; sleep 0.1; done
fi
if [ $# -gt 0 ]; then
    setsid python3 "$dir/tachocard/tachocard.py" "$@" >>/tmp/tachocard.log 2>&1 < /dev/null &
    echo $!
fi
