#!/bin/sh
# Stands in for the kit's hub installer (hub.sh in the project's repository, which the install's code step clones
# into /root/fleet-kit). `--check` prints the plan and changes nothing. Without it, it sets the hub up as the real
# one would, on this machine's stand-ins: the service user fleet (its home under $VALBERIX_SERVER/home), the hub's
# checkout /home/fleet/fleet-pilot (a clone of the kit), and the fleet-hub unit, which runs the hub stand-in's
# built program ($VALBERIX_HUB_DLL) at this server's tailnet address on 8765 as a hub just installed there: this
# server its hub, the manager (--manager-name, else manager; --runtime) on no server yet (on this one with
# FLEET_HUB_SERVER=shared), a one-time claim code, and the checkout's revision as the release the hub wants.
# The hub keeps its state in the checkout's hub.json, so a restart keeps its claim.
# It prints FLEET_CLAIM=<code> <claim address> once the hub listens, and READY once the hub says it was claimed.
# With FLEET_HUB_SERVER=shared the manager lives on this server too: its user, checkout and unit.
check=no; manager=manager; runtime=
while [ $# -gt 0 ]; do
    case $1 in
    --check) check=yes ;;
    --manager-name) manager=$2; shift ;;
    --runtime) runtime=$2; shift ;;
    esac
    shift
done
stop() { echo "Valberix install stopped: $*"; exit 1; }
addr=$(tailscale ip -4 2>/dev/null) || stop "This machine is not on your private network."
[ -r "${VALBERIX_HUB_DLL:-}" ] || stop "The hub's program is not on this server."
command -v dotnet >/dev/null && command -v python3 >/dev/null || stop "dotnet and python3 are needed here."
home="${VALBERIX_SERVER:?}/home"; units="$VALBERIX_SERVER/systemd"
checkout="$home/fleet/fleet-pilot"
agents=; [ "${FLEET_HUB_SERVER:-}" = shared ] && agents=$manager
if [ $check = yes ]; then
    echo "The user fleet, with the hub's checkout in /home/fleet/fleet-pilot."
    echo "The hub (fleet-hub) at http://$addr:8765/, claimed once with a code made for it."
    if [ -n "$agents" ]; then echo "The manager $manager${runtime:+ ($runtime)}, on this server as fleet-$manager."
    else echo "The manager $manager${runtime:+ ($runtime)}, on no server until you place it."; fi
    exit 0
fi

clone() { if [ -d "$1/.git" ]; then git -C "$1" pull -q --ff-only; else git clone -q https://github.com/valberix/valberix.git "$1"; fi; }
echo "Valberix step 1: this server and this copy of Valberix"
echo "Valberix step 2: the user"
mkdir -p "$home/fleet" "$units" && clone "$checkout" || stop "The hub's checkout could not be made."
printf 'role=hub\nhub=http://%s:8765/\n' "$addr" >"$checkout/fleet.conf"
code=$(python3 -c 'import secrets; print("".join(secrets.choice("ABCDEFGHJKLMNPQRSTUVWXYZ23456789") for _ in range(12)))')
name=$(tailscale status --json | python3 -c 'import json, sys; print(json.load(sys.stdin)["Self"]["HostName"])')
# A new install starts a new hub: the state an earlier one kept goes.
rm -f "$checkout/hub.json"
printf 'WorkingDirectory=%s\nExecStart=dotnet %s --host %s --port 8765 --state %s --server %s --manager-name %s%s%s --claim %s --revision %s\n' \
    "$checkout" "$VALBERIX_HUB_DLL" "$addr" "$checkout/hub.json" "$name" "$manager" "${runtime:+ --runtime $runtime}" \
    "${agents:+ --hub-server shared}" "$code" "$(git -C "$checkout" rev-parse HEAD)" >"$units/fleet-hub.service"
for agent in $agents; do
    mkdir -p "$home/fleet-$agent" && clone "$home/fleet-$agent/fleet-$agent" || stop "The checkout of $agent could not be made."
    printf 'role=agent\nhub=http://%s:8765/\n' "$addr" >"$home/fleet-$agent/fleet-$agent/fleet.conf"
    printf 'WorkingDirectory=%s\nExecStart=python3 fleet.py helper %s\n' "$home/fleet-$agent/fleet-$agent" "$agent" >"$units/fleet-$agent.service"
    systemctl --user restart "fleet-$agent"
done
echo "Valberix step 3: the hub"
systemctl --user restart fleet-hub || stop "The hub did not start."
journal="$units/fleet-hub.log"
seen() { grep -q "$1" "$journal" 2>/dev/null; }
for _ in $(seq 600); do seen "^http://$addr:8765/" && break; sleep 0.1; done
seen "^http://$addr:8765/" || stop "The hub did not answer at http://$addr:8765/."
echo "FLEET_CLAIM=$code http://$addr:8765/claim"
while ! seen "^claimed by "; do
    systemctl --user is-active -q fleet-hub || stop "The hub stopped before it was claimed."
    sleep 0.1
done
echo "Valberix step 4: checking the hub"
echo READY
