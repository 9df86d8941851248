#!/usr/bin/python3
"""Stand-in for the Collective2 signal service, used by PelneRio's tests and tries.

It speaks the little HTTP/XML protocol that src/PelneRio/Collective2.cs sends and
reads (login, latestsigs, confirmsig, cancelconfirm, confirmocamod, confirmocacancel,
logoff), answering plain requests ("GET /?cmd=...") as well as proxied ones
("GET http://www.collective2.com:7777?cmd=..."), so the program reaches it by
setting http_proxy=http://127.0.0.1:PORT.

Start:
    python3 collective2_server.py --port 7801 --email a@b.c --password pw \
        --signals signals.xml [--host 127.0.0.1] [--log confirmations.log]

The signals file (see example_signals.xml) is re-read on every latestsigs poll:
<signals> holds signalpacket elements sent as they are, cancelsiglist elements whose
children hold cancelled signal ids, and ocachanges elements (groupmodified /
groupcanceled, each with groupid and sigid children). Confirmations are kept
server-wide and appended to the log (default: confirmations.log beside the signals
file), one line each, e.g. "confirmsig 1001". Stop it with SIGTERM or Ctrl-C.
"""
import argparse
import os
import re
import signal
import sys
import threading
import time
import uuid
import xml.etree.ElementTree as ET
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import unquote

lock = threading.Lock()
sessions = set()
confirmed = {"confirmsig": set(), "cancelconfirm": set(), "confirmocamod": set(), "confirmocacancel": set()}


def now():
    return time.strftime("%Y-%m-%d %H:%M:%S")


def answer(status, data=None, code=None):
    root = ET.Element("collective2")
    ET.SubElement(root, "status").text = status
    if code is not None:
        err = ET.SubElement(root, "error")
        ET.SubElement(err, "code").text = code
        ET.SubElement(err, "url").text = ""
    if data is not None:
        root.append(data)
    return ET.tostring(root, encoding="us-ascii")


def add(parent, tag, text):
    ET.SubElement(parent, tag).text = str(text)


def latest_signals():
    data = ET.Element("data")
    add(data, "humantime", now())
    cancels = ET.SubElement(data, "cancelsiglist")
    packets = []
    oca = ET.Element("ocachanges")
    with lock:
        done = {k: set(v) for k, v in confirmed.items()}
    for node in ET.parse(args.signals).getroot():
        if node.tag == "signalpacket":
            if node.findtext("signalid", "").strip() not in done["confirmsig"]:
                packets.append(node)
        elif node.tag == "cancelsiglist":
            for sig in node:
                if (sig.text or "").strip() not in done["cancelconfirm"]:
                    cancels.append(sig)
        elif node.tag == "ocachanges":
            for change in node:
                kind = "confirmocamod" if change.tag == "groupmodified" else "confirmocacancel"
                if change.findtext("groupid", "").strip() not in done[kind]:
                    oca.append(change)
    data.extend(packets)
    data.append(oca)
    return data


def handle(q):
    cmd = q.get("cmd", "")
    if cmd == "login":
        if q.get("e") != args.email or q.get("p") != args.password:
            return answer("error", code="INCORRECTEMAILPW")
        session = uuid.uuid4().hex
        with lock:
            sessions.add(session)
        data = ET.Element("data")
        for tag, text in (("session", session), ("first", "Test"), ("last", "Subscriber"),
                          ("redirectip", args.host), ("redirectport", args.port),
                          ("pollinterval", 1000), ("humantime", now())):
            add(data, tag, text)
        return answer("OK", data)
    if cmd == "logoff":
        with lock:
            sessions.discard(q.get("session"))
        return answer("OK")
    if cmd not in ("latestsigs",) + tuple(confirmed):
        return answer("error", code="UNKNOWNCOMMAND")
    with lock:
        known = q.get("session") in sessions
    if not known:
        return answer("error", code="SESSION TIMED OUT")
    if cmd == "latestsigs":
        try:
            return answer("OK", latest_signals())
        except (OSError, ET.ParseError) as e:
            print("cannot read signals file: %s" % e, file=sys.stderr)
            return answer("error", code="SIGNALSFILE")
    key = q.get("ocagroupid" if cmd.startswith("confirmoca") else "sigid")
    if not key:
        return answer("error", code="MISSINGORINCORRECTPARAMS")
    with lock:
        confirmed[cmd].add(key)
        with open(args.log, "a") as f:
            f.write("%s %s\n" % (cmd, key))
    return answer("OK")


class Handler(BaseHTTPRequestHandler):
    def do_GET(self):
        # The query is whatever follows the first "?" of the request target, whether
        # "/?...", "?..." or an absolute URL sent to a proxy. Collective2.cs sends
        # latestsigs as "?cmd=latestsigs?session=...", so "?" also separates pairs.
        query = self.path.split("?", 1)[1] if "?" in self.path else ""
        q = {}
        for pair in re.split("[&?]", query):
            name, _, value = pair.partition("=")
            q.setdefault(unquote(name), unquote(value))
        body = handle(q)
        self.send_response(200)
        self.send_header("Content-Type", "text/xml")
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)


def stop(signum, frame):
    sys.exit(0)


if __name__ == "__main__":
    ap = argparse.ArgumentParser(description="Stand-in Collective2 signal service")
    ap.add_argument("--host", default="127.0.0.1")
    ap.add_argument("--port", type=int, required=True)
    ap.add_argument("--email", required=True)
    ap.add_argument("--password", required=True)
    ap.add_argument("--signals", required=True)
    ap.add_argument("--log", help="confirmations log (default: confirmations.log beside the signals file)")
    args = ap.parse_args()
    if not args.log:
        args.log = os.path.join(os.path.dirname(os.path.abspath(args.signals)), "confirmations.log")
    signal.signal(signal.SIGTERM, stop)
    signal.signal(signal.SIGINT, stop)
    server = ThreadingHTTPServer((args.host, args.port), Handler)
    server.daemon_threads = True
    print("Collective2 stand-in on %s:%d, signals %s" % (args.host, args.port, args.signals), flush=True)
    try:
        server.serve_forever()
    finally:
        server.server_close()
