#!/usr/bin/env python3
"""Stands in for the Hub's update feed server (the HTTPS host that update.json / LIQUID_UPDATE_FEED name).

Serves one feed folder over HTTP on 127.0.0.1: the manifests (app.json, runtime.json, webspace.json) and the
package files they name, exactly as written into the folder. A package entry that leaves out "size" and
"sha256" gets them filled in from the file its "url" names, so a try only has to drop files in; an entry that
gives them is served as written (a wrong "sha256" is how a tampered package is tried).

    python3 stubs/update_feed.py <feed-folder> [--port N]     (N = 0 or absent: any free port)

Prints "listening http://127.0.0.1:<port>/" once it serves; point the Hub at it with
LIQUID_UPDATE_FEED=http://127.0.0.1:<port>/app.json. A file "<name>.status" beside a file makes the feed
answer that HTTP status for it instead (e.g. 500). Runs until killed.
"""
import hashlib, http.server, json, os, sys, urllib.parse


def fill(manifest_path, data):
    base = os.path.dirname(manifest_path)
    for package in (data.get("packages") or {}).values():
        url = package.get("url", "")
        local = os.path.join(base, urllib.parse.unquote(urllib.parse.urlparse(url).path.lstrip("/"))) \
            if not urllib.parse.urlparse(url).scheme else None
        if local and os.path.isfile(local):
            with open(local, "rb") as f:
                content = f.read()
            package.setdefault("size", len(content))
            package.setdefault("sha256", hashlib.sha256(content).hexdigest())
    return data


class Feed(http.server.BaseHTTPRequestHandler):
    root = "."

    def do_GET(self):
        rel = urllib.parse.unquote(urllib.parse.urlparse(self.path).path).lstrip("/")
        path = os.path.realpath(os.path.join(self.root, rel))
        if not path.startswith(os.path.realpath(self.root) + os.sep) or not os.path.isfile(path):
            return self.send_error(404)
        if os.path.isfile(path + ".status"):
            with open(path + ".status") as f:
                return self.send_error(int(f.read().strip() or 500))
        with open(path, "rb") as f:
            body = f.read()
        kind = "application/octet-stream"
        if path.endswith(".json"):
            try:
                body = json.dumps(fill(path, json.loads(body))).encode()
                kind = "application/json"
            except ValueError:
                pass  # served as written: a broken manifest is a case too
        self.send_response(200)
        self.send_header("Content-Type", kind)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def log_message(self, fmt, *args):
        sys.stderr.write("update_feed: " + fmt % args + "\n")


def main():
    if len(sys.argv) < 2:
        sys.exit(__doc__)
    Feed.root = os.path.abspath(sys.argv[1])
    port = int(sys.argv[sys.argv.index("--port") + 1]) if "--port" in sys.argv else 0
    server = http.server.ThreadingHTTPServer(("127.0.0.1", port), Feed)
    print(f"listening http://127.0.0.1:{server.server_address[1]}/", flush=True)
    server.serve_forever()


if __name__ == "__main__":
    main()
