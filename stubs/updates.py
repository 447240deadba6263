#!/usr/bin/env python3
"""Stand-in for Aim's update server (https://updates.example/), for runs and tests on this machine.

It serves a folder of installers named Aim-<version>.exe on 127.0.0.1:
  GET /latest               the newest version that the folder holds, as plain text
  GET /Aim-<version>.exe    that installer
Start:  python3 stubs/updates.py FOLDER [PORT]   (port 0 takes a free one; the address is printed)
Then:   AIM_UPDATES=<that address> Aim.exe
"""
import http.server
import os
import re
import sys

FOLDER = sys.argv[1]
INSTALLER = re.compile(r"^Aim-(\d+(?:\.\d+){1,3})\.exe$")


def newest():
    versions = [m.group(1) for m in map(INSTALLER.match, os.listdir(FOLDER)) if m]
    return max(versions, key=lambda v: [int(n) for n in v.split(".")], default=None)


class Handler(http.server.BaseHTTPRequestHandler):
    def do_GET(self):
        name = self.path.lstrip("/")
        path = os.path.join(FOLDER, name)
        if name == "latest" and newest():
            body, kind = newest().encode(), "text/plain"
        elif INSTALLER.match(name) and os.path.isfile(path):
            with open(path, "rb") as f:
                body, kind = f.read(), "application/octet-stream"
        else:
            self.send_error(404)
            return
        self.send_response(200)
        self.send_header("Content-Type", kind)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def log_message(self, *args):
        pass


server = http.server.HTTPServer(("127.0.0.1", int(sys.argv[2]) if len(sys.argv) > 2 else 8765), Handler)
print("http://127.0.0.1:%d/" % server.server_port, flush=True)
server.serve_forever()
