#!/bin/bash
# Starts the service here with its stand-ins: Debian's pcscd with the vpcd virtual reader (and,
# when card arguments are given, the stand-in tachograph card), the stand-in fleet and partner
# admin server on 127.0.0.1:${FLEET_PORT:-8088}, and stubs/bin (the systemctl stand-in) first on
# PATH. Run as root from anywhere: stubs/run-service.sh [tachocard.py arguments]
set -e
dir=$(cd "$(dirname "$0")" && pwd)
port=${FLEET_PORT:-8088}
"$dir/start-pcscd.sh" "$@"
mkdir -p /tmp/fleetserver-uploads
python3 "$dir/fleetserver/fleetserver.py" --port "$port" --state "${FLEET_STATE:-$dir/fleetserver/example-state.json}" \
    --uploads /tmp/fleetserver-uploads >>/tmp/fleetserver.log 2>&1 &
server=$!
trap 'kill $server 2>/dev/null' EXIT
export PATH="$dir/bin:$PATH" MYADMIN_URL="http://127.0.0.1:$port/v2/MyAdminApi.ashx"
dotnet run --project "$dir/../Zalrodex/Zalrodex.csproj"
