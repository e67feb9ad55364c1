#!/usr/bin/env python3
"""Stand-in for the CMS feedback upload server that the hub's CmsFeedbackTransport sends reports to.

Start:  python3 stubs/feedback_server.py [--port 0] [--dir DIR] [--key KEY] [--max-bytes N] [--sources liquid-hub]
It listens on 127.0.0.1 (port 0 picks a free one) and prints one line `listening http://127.0.0.1:<port>/v1/feedback`.
Point the hub at it with the key file beside the program (cloud-keys.json):
  {"feedback": {"global": {"url": "http://127.0.0.1:<port>/v1/feedback", "key": "<KEY>"}}}

POST /v1/feedback, body = the package zip (Content-Type application/zip), headers
`Authorization: Bearer <key>`, `X-Feedback-Source`, `X-Feedback-Id`. It answers as the real one would:
  401 {"error": ...}   wrong or missing key
  413 {"error": ...}   body larger than --max-bytes (default 10 MB)
  400 {"error": ...}   body is not a zip with a report.json
  500 {"error": ...}   it could not keep the upload (DIR missing or not writable)
  200 {"accepted": false}            the source is not one it takes (--sources, comma separated)
  201 {"reference": "FB-000001"}     kept as DIR/<reference>.zip with DIR/<reference>.json (headers, size)
GET /v1/feedback/<reference> answers the kept metadata (404 if unknown).
"""
import argparse, io, json, os, sys, threading, zipfile
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

args = None
lock = threading.Lock()


def next_reference():
    with lock:
        n = len([f for f in os.listdir(args.dir) if f.endswith(".json")]) + 1
        while os.path.exists(os.path.join(args.dir, "FB-%06d.json" % n)):
            n += 1
        ref = "FB-%06d" % n
        open(os.path.join(args.dir, ref + ".json"), "w").close()  # reserve the number
        return ref


class Handler(BaseHTTPRequestHandler):
    def answer(self, code, obj):
        data = json.dumps(obj).encode()
        self.send_response(code)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def do_POST(self):
        if self.path.rstrip("/") != "/v1/feedback":
            return self.answer(404, {"error": "not found"})
        length = int(self.headers.get("Content-Length") or 0)
        if self.headers.get("Authorization") != "Bearer " + args.key:
            self.rfile.read(length)
            return self.answer(401, {"error": "invalid key"})
        if length > args.max_bytes:
            # Refused on the announced size; the body is drained so the client reads the answer
            # instead of a reset connection.
            while length > 0:
                chunk = self.rfile.read(min(length, 65536))
                if not chunk:
                    break
                length -= len(chunk)
            return self.answer(413, {"error": "package larger than %d bytes" % args.max_bytes})
        body = self.rfile.read(length)
        try:
            with zipfile.ZipFile(io.BytesIO(body)) as z:
                report = json.loads(z.read("report.json"))
        except Exception as e:
            return self.answer(400, {"error": "not a feedback package: %s" % e})
        source = self.headers.get("X-Feedback-Source") or ""
        if source not in args.sources.split(","):
            return self.answer(200, {"accepted": False})
        try:
            ref = next_reference()
            with open(os.path.join(args.dir, ref + ".zip"), "wb") as f:
                f.write(body)
            meta = {"reference": ref, "source": source, "id": self.headers.get("X-Feedback-Id"),
                    "bytes": len(body), "kind": (report.get("report") or {}).get("kind")}
            with open(os.path.join(args.dir, ref + ".json"), "w") as f:
                json.dump(meta, f)
        except OSError as e:
            return self.answer(500, {"error": "storage failed: %s" % e})
        self.answer(201, {"reference": ref})

    def do_GET(self):
        ref = self.path.rstrip("/").rsplit("/", 1)[-1]
        meta = os.path.join(args.dir, os.path.basename(ref) + ".json")
        if not self.path.startswith("/v1/feedback/") or not os.path.isfile(meta):
            return self.answer(404, {"error": "unknown reference"})
        with open(meta) as f:
            self.answer(200, json.load(f))

    def log_message(self, fmt, *a):
        sys.stderr.write("feedback_server: " + (fmt % a) + "\n")


def main():
    global args
    p = argparse.ArgumentParser(description="feedback upload server stand-in")
    p.add_argument("--port", type=int, default=0)
    p.add_argument("--dir", default=os.path.join(os.getcwd(), "feedback-received"))
    p.add_argument("--key", default="test-feedback-key")
    p.add_argument("--max-bytes", type=int, default=10 * 1024 * 1024)
    p.add_argument("--sources", default="liquid-hub")
    args = p.parse_args()
    os.makedirs(args.dir, exist_ok=True)
    server = ThreadingHTTPServer(("127.0.0.1", args.port), Handler)
    print("listening http://127.0.0.1:%d/v1/feedback" % server.server_address[1], flush=True)
    try:
        server.serve_forever()
    except KeyboardInterrupt:
        pass


if __name__ == "__main__":
    main()
