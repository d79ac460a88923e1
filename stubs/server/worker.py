#!/usr/bin/env python3
"""A stand-in for the Torritia worker, for tests and tries on one machine.

The stand-in server (stubs/server) hands this out as scripts/worker.py in its worker bundle.
It does no work: it reports in to the server every 20 seconds until it is killed, so the
server counts this PC's server as connected. Plain Python 3, standard library only.

Environment:
  TORRITIA_SERVER  the server's address, e.g. http://127.0.0.1:8787
  TORRITIA_NAME    this server's name on the account
  TORRITIA_TOKEN   its worker token
Pass --once to report a single time and exit (0 when it was taken, 1 when not).
"""
import json
import os
import sys
import time
import urllib.error
import urllib.request

INTERVAL = 20


def report(server, name, token):
    req = urllib.request.Request(
        server + "/api/worker/report",
        data=json.dumps({"name": name}).encode("utf-8"),
        headers={"Authorization": "Bearer " + token, "Content-Type": "application/json"},
        method="POST",
    )
    with urllib.request.urlopen(req, timeout=30) as resp:
        resp.read()


def why(e):
    if isinstance(e, urllib.error.HTTPError):
        try:
            said = json.loads(e.read().decode("utf-8")).get("error")
        except (ValueError, AttributeError, OSError):
            said = None
        return "HTTP %d%s" % (e.code, ": " + said if said else "")
    return str(getattr(e, "reason", e))


def main():
    server = os.environ.get("TORRITIA_SERVER", "").rstrip("/")
    name = os.environ.get("TORRITIA_NAME", "")
    token = os.environ.get("TORRITIA_TOKEN", "")
    missing = [k for k, v in (("TORRITIA_SERVER", server), ("TORRITIA_NAME", name),
                              ("TORRITIA_TOKEN", token)) if not v]
    if missing:
        print("stand-in worker: missing " + ", ".join(missing), file=sys.stderr, flush=True)
        return 2
    once = "--once" in sys.argv[1:]
    print("stand-in worker %s: reporting to %s%s" % (name, server, "" if once else " every %d s" % INTERVAL),
          flush=True)
    while True:
        try:
            report(server, name, token)
            ok = True
        except (urllib.error.URLError, OSError) as e:
            ok = False
            print("stand-in worker %s: report failed: %s" % (name, why(e)), file=sys.stderr, flush=True)
        if once:
            return 0 if ok else 1
        time.sleep(INTERVAL)


if __name__ == "__main__":
    try:
        sys.exit(main())
    except KeyboardInterrupt:
        sys.exit(0)
