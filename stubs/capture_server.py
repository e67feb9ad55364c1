#!/usr/bin/env python3
"""Stand-in for the usage-report capture service (a PostHog-style host) the hub's analytics engine sends to.

Usage: python3 capture_server.py <port|0> <received.jsonl>
Listens on 127.0.0.1, prints the port it took on its first line, takes `POST /batch/` with
{"api_key": ..., "batch": [events]}, appends each event (with the api_key it came with) as one JSON line to
<received.jsonl>, and answers 200 {"status": 1}. A batch without api_key or batch is refused with 400.
Point the program at it with an analytics-keys.json beside the program:
  {"overseas": {"host": "http://127.0.0.1:<port>", "key": "<any>"}}
"""
import json
import sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer


class Handler(BaseHTTPRequestHandler):
    def do_POST(self):
        body = self.rfile.read(int(self.headers.get("Content-Length", 0)))
        try:
            data = json.loads(body)
            key, batch = data["api_key"], data["batch"]
            assert isinstance(batch, list)
        except (ValueError, KeyError, AssertionError, TypeError):
            return self.answer(400, {"error": "bad batch"})
        if self.path.rstrip("/") != "/batch":
            return self.answer(404, {"error": "not found"})
        with open(sys.argv[2], "a", encoding="utf-8") as out:
            for event in batch:
                out.write(json.dumps({"api_key": key, **event}) + "\n")
        self.answer(200, {"status": 1})

    def answer(self, code, payload):
        data = json.dumps(payload).encode()
        self.send_response(code)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def log_message(self, *args):
        pass


if __name__ == "__main__":
    server = ThreadingHTTPServer(("127.0.0.1", int(sys.argv[1])), Handler)
    print(server.server_address[1], flush=True)
    server.serve_forever()
