# Stand-in for the update server (updates.example) that 019's UpdateCheck asks for a notice.
#
# It listens on loopback only and is reached as the HTTP proxy of the program under test
# (http_proxy=http://127.0.0.1:PORT), so the code keeps its own endpoints: the https endpoint's
# CONNECT is refused, which the code takes as a transport failure, and the http endpoint's POST
# is answered here from the posted channel and version.
#
#   python3 update_server.py LATEST [--forced] [--port 8765]
import argparse
import json
from http.server import BaseHTTPRequestHandler, HTTPServer
from urllib.parse import urlsplit

NOTICE_PATH = "/license/api/v1/update-notice"


def version_key(text):
    # Much as UpdateRules.CompareVersions: empty segments dropped, at most four parts, missing
    # parts and an unparseable version count as 0.
    parts = [p for p in (text or "").strip().split(".") if p][:4]
    if not all(p.isdigit() for p in parts):
        parts = []
    numbers = [int(p) for p in parts]
    return numbers + [0] * (4 - len(numbers))


class Handler(BaseHTTPRequestHandler):
    def do_POST(self):
        if urlsplit(self.path).path != NOTICE_PATH:
            self.send_error(404)
            return
        length = int(self.headers.get("Content-Length") or 0)
        try:
            request = json.loads(self.rfile.read(length).decode("utf-8"))
        except ValueError:
            self.send_error(400)
            return
        channel = str(request.get("channel", ""))
        version = str(request.get("version", ""))
        latest = self.server.latest
        data = {}
        if version_key(version) < version_key(latest):
            data["notice"] = {
                "version": latest,
                "title": "TortaRia " + latest,
                "body": "channel " + channel + ": " + version + " -> " + latest,
                "forced": self.server.forced,
            }
        body = json.dumps({"data": data}, ensure_ascii=False).encode("utf-8")
        self.send_response(200)
        self.send_header("Content-Type", "application/json; charset=utf-8")
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)


def main():
    parser = argparse.ArgumentParser(description="Stand-in for the update server.")
    parser.add_argument("latest", help="the latest version, e.g. 2.1.0")
    parser.add_argument("--forced", action="store_true", help="mark notices as forced")
    parser.add_argument("--port", type=int, default=8765)
    args = parser.parse_args()
    server = HTTPServer(("127.0.0.1", args.port), Handler)
    server.latest = args.latest
    server.forced = args.forced
    print("update server stand-in on 127.0.0.1:%d, latest %s%s"
          % (server.server_address[1], args.latest, ", forced" if args.forced else ""), flush=True)
    server.serve_forever()


if __name__ == "__main__":
    main()
