# Stands in for the kit's fleet.py (in the project's repository, cloned into each service user's checkout):
# `verify --json` prints the checks of this server as the install's verify step reads them, each computed from
# what runs here (the units under $VALBERIX_SERVER/systemd, the hub named in fleet.conf and the state it keeps in the
# hub's checkout, hub.json, the tailnet address, the checkout's revision); `helper AGENT` is an agent's helper, which
# only stays up (the hub stand-in does the work).
import json, shutil, subprocess, sys, time, urllib.request


def run(*command):
    done = subprocess.run(command, capture_output=True, text=True)
    return done.returncode, done.stdout.strip()


def check(name, ok, says, fix=None, state=None):
    row = {"check": name, "state": state or ("ok" if ok else "fail"), "says": says}
    if fix and not ok:
        row["fix"] = fix
    return row


def verify():
    conf = dict(line.strip().split("=", 1) for line in open("fleet.conf") if "=" in line)
    hub, role = conf.get("hub", ""), conf.get("role", "")
    checks = []
    if role == "hub":
        up = run("systemctl", "--user", "is-active", "-q", "fleet-hub")[0] == 0
        checks.append(check("services", up, "The hub's service runs." if up else "The hub's service is not running.",
                            "systemctl --user restart fleet-hub"))
    try:
        with urllib.request.urlopen(hub + "health", timeout=5) as answer:
            answers = answer.status == 200
    except OSError:
        answers = False
    checks.append(check("hub_answers", answers, f"The hub answers at {hub}." if answers else f"The hub does not answer at {hub}."))
    if role == "hub":
        try:
            kept = json.load(open("hub.json"))
            claimed = not kept.get("claim") and any(d.get("role") == "owner" for d in kept.get("devices", []))
        except (OSError, ValueError):
            claimed = False
        checks.append(check("owner_claimed", claimed, "Your computer claimed this hub." if claimed
                            else "No computer has claimed this hub yet."))
    status, address = run("tailscale", "ip", "-4")
    checks.append(check("tailnet", status == 0, f"This server is on your private network at {address}." if status == 0
                        else "This server is not on your private network.", "tailscale up"))
    free = shutil.disk_usage("/").free // (1024 * 1024)
    checks.append(check("disk", True, f"{free // 1024} GB of disk are free.", state="ok" if free >= 10240 else "warn"))
    status, revision = run("git", "rev-parse", "--short", "HEAD")
    checks.append(check("version", status == 0, f"Valberix {revision}." if status == 0 else "This checkout has no revision."))
    print(json.dumps(checks, indent=1))


if sys.argv[1:2] == ["verify"]:
    verify()
elif sys.argv[1:2] == ["helper"]:
    while True:
        time.sleep(3600)
else:
    sys.exit("usage: fleet.py verify --json | helper AGENT")
