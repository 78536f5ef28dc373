#!/usr/bin/env python3
"""Stand-in for the print-management server that Print Monitor Service reports to.

Answers the service's form-encoded POSTs with query strings, as PM_Service.API reads them.
/api/rCheck is the reseller licence check: this stand-in always refuses it.
The device families and the OIDs to read from each come from oids.json beside this file.
Every report sent to /api/OIDsValues is appended to received.log beside this file.

Usage: python3 server.py PORT   (binds 127.0.0.1)
"""
import json
import os
import sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, urlencode

HERE = os.path.dirname(os.path.abspath(__file__))
with open(os.path.join(HERE, "oids.json")) as f:
    FAMILIES = json.load(f)


def oid_list(oids):
    answer = {"response": 0, "oidNum": len(oids)}
    for i, oid in enumerate(oids):
        answer["oid[%d]" % i] = oid
    return answer


def handle(path, form):
    if path == "/api/rCheck":
        return {"response": 1, "msg": "licence refused"}
    if path == "/api/OIDsIndex":
        return oid_list(list(FAMILIES))
    if path == "/api/OIDsAttributes":
        index = form.get("OID_index", "")
        if index not in FAMILIES:
            return {"response": 2, "msg": "unknown OID_index"}
        return oid_list(FAMILIES[index])
    if path == "/api/OIDsValues":
        if not form.get("ip") or not form.get("OID_index"):
            return {"response": 3, "msg": "ip and OID_index are required"}
        with open(os.path.join(HERE, "received.log"), "a") as log:
            log.write(" ".join("%s=%s" % kv for kv in form.items()) + "\n")
        return {"response": 0}
    return {"response": 4, "msg": "unknown call"}


class Handler(BaseHTTPRequestHandler):
    def do_POST(self):
        body = self.rfile.read(int(self.headers.get("Content-Length", 0))).decode("utf-8")
        form = {k: v[0] for k, v in parse_qs(body).items()}
        answer = urlencode(handle(self.path, form)).encode("utf-8")
        self.send_response(200)
        self.send_header("Content-Type", "text/plain")
        self.send_header("Content-Length", str(len(answer)))
        self.end_headers()
        self.wfile.write(answer)


if __name__ == "__main__":
    ThreadingHTTPServer(("127.0.0.1", int(sys.argv[1])), Handler).serve_forever()
