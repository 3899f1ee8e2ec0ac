#!/usr/bin/env python3
"""Stand-in for the maker's licence and update server of R Macro Studio (not the real server).

Listens on this machine at the address of the LicenseServer setting in App.config.
- /activate and /session: always refused, with a message. No key, setting, date or file makes it accept.
- /version: answers the newest version and download address given on the command line
  (license_server.py [VERSION URL]); none given: an empty answer, so no update.
- /usage: prints each usage report on standard output, one line each.
"""
import sys, urllib.parse, xml.etree.ElementTree as ET
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from os.path import dirname, join

config = ET.parse(join(dirname(__file__), "..", "App.config"))
address = urllib.parse.urlparse(config.find("appSettings/add[@key='LicenseServer']").get("value"))
newest = sys.argv[1:3]


class Handler(BaseHTTPRequestHandler):
    def do_POST(self):
        form = urllib.parse.parse_qs(self.rfile.read(int(self.headers.get("Content-Length", 0))).decode("utf-8"))
        field = lambda name: form.get(name, [""])[0]
        action = self.path.strip("/")
        if action == "activate":
            answer = "라이선스 키가 유효하지 않습니다: " + field("key")
        elif action == "session":
            answer = "라이선스 세션이 만료되었거나 유효하지 않습니다."
        elif action == "version":
            answer = "\n".join(newest)
        elif action == "usage":
            print("usage", field("kind"), field("machine"), field("detail"), flush=True)
            answer = "OK"
        else:
            self.send_error(404)
            return
        body = answer.encode("utf-8")
        self.send_response(200)
        self.send_header("Content-Type", "text/plain; charset=utf-8")
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def log_message(self, *args):
        pass


server = ThreadingHTTPServer((address.hostname, address.port), Handler)
print("licence server stand-in on", address.geturl(), flush=True)
server.serve_forever()
