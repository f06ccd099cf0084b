#!/usr/bin/env python3
"""Stand-in for the telemetry ingest and feedback servers, which can't be had here.

Listens on 127.0.0.1, answers every POST with 200 and {"ok": true}, and records each one
(path, headers that matter, JSON body) as a line of JSON in the log file and on stdout.
Point the app at it with GLASS_TELEMETRY_URL=http://127.0.0.1:PORT/ingest and
GLASS_FEEDBACK_URL=http://127.0.0.1:PORT/feedback.

Usage: python3 stubs/ingest_server.py [--port 8765] [--log posts.jsonl]
"""
import argparse
import json
import sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer


def main():
    ap = argparse.ArgumentParser()
    ap.add_argument("--port", type=int, default=8765)
    ap.add_argument("--log", default="posts.jsonl")
    args = ap.parse_args()

    class Handler(BaseHTTPRequestHandler):
        def do_POST(self):
            raw = self.rfile.read(int(self.headers.get("Content-Length") or 0))
            try:
                body = json.loads(raw.decode("utf-8"))
            except ValueError:
                body = raw.decode("utf-8", "replace")
            record = {"path": self.path, "usageKey": self.headers.get("x-usage-key"), "body": body}
            line = json.dumps(record)
            with open(args.log, "a", encoding="utf-8") as f:
                f.write(line + "\n")
            print(line, flush=True)
            out = b'{"ok": true}'
            self.send_response(200)
            self.send_header("Content-Type", "application/json")
            self.send_header("Content-Length", str(len(out)))
            self.end_headers()
            self.wfile.write(out)

        def log_message(self, *a):
            pass

    server = ThreadingHTTPServer(("127.0.0.1", args.port), Handler)
    print(f"listening on http://127.0.0.1:{server.server_address[1]}", file=sys.stderr, flush=True)
    server.serve_forever()


if __name__ == "__main__":
    main()
