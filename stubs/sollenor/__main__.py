"""Stand-in for the sollenor Python application, which is another program and not part
of this repository. It takes what the launcher forwards and serves a health check and a
placeholder page, so that the launcher's start, reuse and shutdown paths can run."""
import argparse
import json
import webbrowser
from http.server import BaseHTTPRequestHandler, HTTPServer

VERSION = "1.0.0"
PAGE = b"<!DOCTYPE html><html><head><title>sollenor</title></head><body><h1>sollenor (stand-in UI)</h1></body></html>"


class Handler(BaseHTTPRequestHandler):
    def do_GET(self):
        if self.path == "/api/health":
            self.reply(200, "application/json", json.dumps({"status": "ok", "version": VERSION}).encode("utf-8"))
        elif self.path == "/":
            self.reply(200, "text/html; charset=utf-8", PAGE)
        else:
            self.reply(404, "text/plain", b"not found")

    def reply(self, status, content_type, body):
        self.send_response(status)
        self.send_header("Content-Type", content_type)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)


def main():
    parser = argparse.ArgumentParser(prog="sollenor", description="sollenor (stand-in): serves the UI and /api/health")
    parser.add_argument("--host", default="127.0.0.1")
    parser.add_argument("--port", type=int, default=8765)
    parser.add_argument("--no-browser", action="store_true", help="do not open the UI in a browser")
    parser.add_argument("--version", action="version", version="sollenor " + VERSION)
    args = parser.parse_args()

    server = HTTPServer((args.host, args.port), Handler)
    url = "http://{0}:{1}/".format(args.host, args.port)
    print("sollenor (stand-in) serving on " + url, flush=True)
    if not args.no_browser:
        webbrowser.open(url)
    try:
        server.serve_forever()
    except KeyboardInterrupt:
        pass
    finally:
        server.server_close()


if __name__ == "__main__":
    main()
