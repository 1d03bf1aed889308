#!/usr/bin/env python3
"""Stand-in for the licence and update server, on 127.0.0.1.

Usage: server.py PORT VERSION FILE [NOTES]

The update check ({"update":true}) gets the given VERSION, this server's own /update address and
NOTES; every other request (activation, trial, refresh) is refused with ERROR|<reason>, since this
stand-in activates nothing. GET /update sends the bytes of FILE."""
import json
import sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

PORT, VERSION, FILE = int(sys.argv[1]), sys.argv[2], sys.argv[3]
NOTES = sys.argv[4] if len(sys.argv) > 4 else ""


class Handler(BaseHTTPRequestHandler):
    def reply(self, status, body, content_type):
        self.send_response(status)
        self.send_header("Content-Type", content_type)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def do_POST(self):
        try:
            request = json.loads(self.rfile.read(int(self.headers.get("Content-Length", 0))))
        except ValueError:
            request = {}
        if isinstance(request, dict) and request.get("update") is True:
            answer = {"version": VERSION, "url": f"http://127.0.0.1:{PORT}/update", "notes": NOTES}
            self.reply(200, json.dumps(answer).encode(), "application/json")
        else:
            reason = "trial-refused" if isinstance(request, dict) and request.get("trial") else "key-refused"
            self.reply(200, f"ERROR|{reason}".encode(), "text/plain")

    def do_GET(self):
        if self.path != "/update":
            self.reply(404, b"", "text/plain")
            return
        with open(FILE, "rb") as f:
            self.reply(200, f.read(), "application/octet-stream")


if __name__ == "__main__":
    ThreadingHTTPServer(("127.0.0.1", PORT), Handler).serve_forever()
