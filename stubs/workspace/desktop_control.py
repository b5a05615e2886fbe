"""Stand-in for the local service's control helper, which belongs to the complete edition (its owner
account, its temporary tunnel and its background service). It keeps the service's state in
state.json beside it and prints one JSON reply for each command: setup, start, status, auto, stop.
The owner account is owner.json beside it: the real setup page saves it; here it is made by hand."""
import json
import os
import random
import secrets
import sys
import time

HERE = os.path.dirname(os.path.abspath(__file__))
STATE = os.path.join(HERE, "state.json")
OWNER = os.path.join(HERE, "owner.json")
READY_AFTER = 3  # seconds that a start takes before the tunnel is ready
WORDS = ["amber", "brook", "cedar", "delta", "ember", "fjord", "grove", "harbor", "island", "juniper", "kettle", "lumen", "meadow", "nectar", "orbit", "pebble", "quartz", "ridge", "summit", "timber"]


class Refused(Exception):
    pass


def load():
    try:
        with open(STATE) as handle:
            return json.load(handle)
    except (OSError, ValueError):
        return {"status": "stopped"}


def setup(state):
    if os.path.exists(OWNER):
        raise Refused("An owner account is already saved, and setup cannot replace it. Use Start on this PC.")
    if state["status"] == "setup":
        return state
    return {"status": "setup", "url": "http://127.0.0.1:8000/setup#" + secrets.token_urlsafe(32)}


def start(state):
    if not os.path.exists(OWNER):
        raise Refused("No owner account is saved yet. Use First-time setup to create one.")
    host = "-".join(random.sample(WORDS, 4))
    return {"status": "starting", "url": "https://%s.trycloudflare.com/" % host, "since": time.time()}


def status(state):
    if state["status"] == "starting" and time.time() - state["since"] >= READY_AFTER:
        state["status"] = "ready"
    return state


def auto(state):
    if not os.path.exists(OWNER):
        return setup(state)
    return status(state) if state["status"] in ("starting", "ready") else start(state)


def stop(state):
    return {"status": "stopped"}


def main(command):
    actions = {"setup": setup, "start": start, "status": status, "auto": auto, "stop": stop}
    if command not in actions:
        raise Refused("Unknown command: %s" % command)
    state = actions[command](load())
    with open(STATE, "w") as handle:
        json.dump(state, handle)
    reply = {"ok": True, "status": state["status"]}
    if "url" in state:
        reply["url"] = state["url"]
    return reply


if __name__ == "__main__":
    try:
        print(json.dumps(main(sys.argv[1] if len(sys.argv) > 1 else "")))
    except Refused as refusal:
        print(json.dumps({"ok": False, "message": str(refusal)}))
