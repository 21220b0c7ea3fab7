#!/usr/bin/env python3
# Stands in for the hub kit's hubsetup.py on the server the installer sets up: the two commands the owner's vault
# round runs there as root (Setup's VaultInstall.Program), doing their work on this machine.
#   kit-clone: the kit's own copy in /usr/local/lib/valberix-kit, a git clone of the checkout it is run from
#     (the install's /root/fleet-kit); run from that copy, it pulls.
#   central-vault --owner-key KEY [--keep-owner]: the fleet's central vault on the hub's machine, for the owner's
#     key (Base64 of a 65-byte P-256 point). Its age key is made by age-keygen (Debian's age) in
#     /etc/fleet-vault/age.key, and /etc/fleet-vault/vault.json names it (age_key), with the fleet and the owner's
#     key. The fleet is the hub's: the hub stand-in at the address this session reached keeps it in
#     $VALBERIX_SERVER/hubs/<address>.json. A vault that holds another owner's key is left as it is
#     ({"ok": false, "owner": "other"}) unless --keep-owner asks to keep it. The last line is the answer:
#     {"ok": true, "recipient": "age1...", "fleet": "..."}, or {"ok": false, "error": "..."}.
import base64, json, os, subprocess, sys

KIT = "/usr/local/lib/valberix-kit"
CONFIG = "/etc/fleet-vault/vault.json"
KEY = "/etc/fleet-vault/age.key"


def answer(**said):
    print(json.dumps(said))
    return 0 if said.get("ok") else 1


def kit_clone():
    here = os.path.dirname(os.path.abspath(__file__))
    if here == KIT:
        return subprocess.call(["git", "-C", KIT, "pull", "-q", "--ff-only"]) if os.path.isdir(KIT + "/.git") else 0
    return subprocess.call(["git", "clone", "-q", "--", here, KIT])


def hub_fleet():
    # SSH_CONNECTION: client address, client port, the address this session reached, its port.
    address = os.environ.get("SSH_CONNECTION", "").split(" ")[2:3]
    record = os.path.join(os.environ.get("VALBERIX_SERVER", "/nonexistent"), "hubs", (address or ["-"])[0] + ".json")
    try:
        with open(record) as file:
            return json.load(file).get("fleet")
    except (OSError, ValueError):
        return None


def recipient():
    with open(KEY) as file:
        for line in file:
            if line.startswith("# public key: "):
                return line[len("# public key: "):].strip()
    return None


def central_vault(owner, keep):
    try:
        point = base64.b64decode(owner, validate=True)
    except ValueError:
        point = b""
    if len(point) != 65 or point[0] != 4:
        return answer(ok=False, error="The owner's key is not a P-256 point.")
    fleet = hub_fleet()
    if fleet is None:
        return answer(ok=False, error="No hub runs on this machine to hold a vault for.")
    try:
        with open(CONFIG) as file:
            held = json.load(file)
    except FileNotFoundError:
        held = None
    if held is not None and held.get("owner_key") != owner:
        if not keep:
            return answer(ok=False, owner="other")
        owner = held.get("owner_key")
    os.makedirs(os.path.dirname(CONFIG), mode=0o700, exist_ok=True)
    if not os.path.exists(KEY):
        made = subprocess.run(["age-keygen", "-o", KEY], capture_output=True, text=True)
        if made.returncode != 0:
            return answer(ok=False, error="age-keygen: " + made.stderr.strip())
    with open(CONFIG + ".new", "w") as file:
        json.dump({"age_key": KEY, "fleet": fleet, "owner_key": owner}, file)
    os.replace(CONFIG + ".new", CONFIG)
    return answer(ok=True, recipient=recipient(), fleet=fleet)


def main(words):
    if words[:1] == ["kit-clone"]:
        return kit_clone()
    if words[:1] == ["central-vault"] and "--owner-key" in words[:-1]:
        return central_vault(words[words.index("--owner-key") + 1], "--keep-owner" in words)
    print("hubsetup.py stand-in: " + " ".join(words) + " is not a command the vault round runs", file=sys.stderr)
    return 64


if __name__ == "__main__":
    sys.exit(main(sys.argv[1:]))
