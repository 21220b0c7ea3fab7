#!/bin/sh
# Stands in for the kit's join of a server to a hub (the line the hub gives clones the kit and runs this):
# the service user fleet (its home under $VALBERIX_SERVER/home) with its checkout /home/fleet/fleet-server (a clone
# of the kit), then the join itself, sent to the hub with its one-time code: this server's name on the tailnet and
# its address there. Prints READY once the hub took it. Called as: join.sh --hub HUB_ADDRESS --code CODE
hub=; code=
while [ $# -gt 0 ]; do
    case $1 in --hub) hub=$2; shift ;; --code) code=$2; shift ;; esac
    shift
done
stop() { echo "Valberix join stopped: $*"; exit 1; }
[ -n "$hub" ] && [ -n "$code" ] || stop "The line names no hub or no code."
addr=$(tailscale ip -4 2>/dev/null) || stop "This machine is not on your private network."
name=$(tailscale status --json | python3 -c 'import json, sys; print(json.load(sys.stdin)["Self"]["HostName"])')
checkout="${VALBERIX_SERVER:?}/home/fleet/fleet-server"
mkdir -p "${checkout%/*}"
if [ -d "$checkout/.git" ]; then git -C "$checkout" pull -q --ff-only; else git clone -q https://github.com/valberix/valberix.git "$checkout"; fi ||
    stop "The checkout could not be made."
printf 'role=server\nhub=%s\n' "$hub" >"$checkout/fleet.conf"
said=$(python3 - "$hub" "$code" "$name" "$addr" <<'PY'
import json, sys, urllib.error, urllib.request
hub, code, name, address = sys.argv[1:]
ask = urllib.request.Request(hub + "join", json.dumps({"code": code, "name": name, "address": address}).encode(),
                             {"Content-Type": "application/json"})
try:
    urllib.request.urlopen(ask, timeout=30).read()
except urllib.error.HTTPError as refused:
    sys.exit(json.loads(refused.read() or b"{}").get("error") or str(refused))
except OSError as failed:
    sys.exit(str(failed))
PY
) 2>&1 || stop "The hub did not take this server: $said"
echo "This server joined the hub as $name."
echo READY
