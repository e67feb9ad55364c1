#!/usr/bin/env python3
"""Stand-in for the glasses maker's firmware cloud (release list, package download, update
reports), which FirmwareCloudClient and FirmwareReport talk to over HTTP.

Start:  python3 stubs/firmware_cloud.py ROOT [--port N] [--key K] [--keys FILE] [--country CC]
  ROOT/releases/<any name>/   one folder per release, written by a try: image files named
                              <family>_<app|dp>_<version>.bin (family 10 = PIDs 1100/1101, 09 = 1103/1104)
                              and optionally release.json {"note":{"en-us":"..","zh-cn":".."},
                              "forceUpdate":false,"test":false}
  ROOT/reports.jsonl          every report received, one JSON object per line (with its mode)
  --port N     port on 127.0.0.1 (default 0: any free one); the first stdout line says the URL
  --key K      the key requests must carry as X-Api-Key (default: any key is taken)
  --keys FILE  writes the program's key file (firmware-cloud.json) pointing at this server
  --country CC what GET /region answers ({"country":CC}); without it /region is 404
Endpoints: GET /releases?pid=<decimal>&lang=<zh-cn|en-us>[&current=..] → {"releases":[{version,
family,url,sha256,size,note,forceUpdate,test}]}; GET /packages/<name>.zip → the release folder
zipped with a manifest.json (name, size, sha256 of each image); POST /reports?mode=.. → 204.
"""
import hashlib, io, json, os, sys, threading, time, zipfile
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import urlparse, parse_qs

FAMILY = {0x1100: "10", 0x1101: "10", 0x1103: "09", 0x1104: "09"}
args = {"root": None, "port": 0, "key": None, "keys": None, "country": None}
lock = threading.Lock()


def package(folder):
    """The release's zip (fixed timestamps, so its hash only changes with its files)."""
    names = sorted(n for n in os.listdir(folder) if n.endswith(".bin"))
    manifest = []
    buf = io.BytesIO()
    with zipfile.ZipFile(buf, "w", zipfile.ZIP_DEFLATED) as z:
        for n in names:
            data = open(os.path.join(folder, n), "rb").read()
            manifest.append({"name": n, "size": len(data), "sha256": hashlib.sha256(data).hexdigest()})
            z.writestr(zipfile.ZipInfo(n, (2024, 1, 1, 0, 0, 0)), data)
        z.writestr(zipfile.ZipInfo("manifest.json", (2024, 1, 1, 0, 0, 0)), json.dumps({"files": manifest}))
    return buf.getvalue()


def releases(pid, lang):
    root = os.path.join(args["root"], "releases")
    out = []
    for name in sorted(os.listdir(root)) if os.path.isdir(root) else []:
        folder = os.path.join(root, name)
        apps = [n[:-4].split("_", 2) for n in os.listdir(folder) if n.endswith(".bin") and n.count("_") >= 2]
        apps = [a for a in apps if a[1] == "app" and a[0] == FAMILY.get(pid)]
        if not apps:
            continue
        meta = {}
        if os.path.exists(os.path.join(folder, "release.json")):
            meta = json.load(open(os.path.join(folder, "release.json"), encoding="utf-8"))
        data = package(folder)
        note = meta.get("note")
        out.append({"version": apps[0][2], "family": apps[0][0], "url": "/packages/%s.zip" % name,
                    "sha256": hashlib.sha256(data).hexdigest(), "size": len(data),
                    "note": note.get(lang) if isinstance(note, dict) else note,
                    "forceUpdate": bool(meta.get("forceUpdate")), "test": bool(meta.get("test"))})
    return out


class Handler(BaseHTTPRequestHandler):
    def send(self, code, body=b"", kind="application/json"):
        self.send_response(code)
        self.send_header("Content-Type", kind)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def allowed(self):
        if args["key"] is None or self.headers.get("X-Api-Key") == args["key"]:
            return True
        self.send(401, b'{"error":"bad key"}')
        return False

    def do_GET(self):
        url = urlparse(self.path)
        q = parse_qs(url.query)
        if url.path == "/region":
            if args["country"]:
                return self.send(200, json.dumps({"country": args["country"]}).encode())
            return self.send(404)
        if not self.allowed():
            return
        if url.path == "/releases":
            try:
                pid = int(q.get("pid", ["0"])[0])
            except ValueError:
                return self.send(400)
            body = {"releases": releases(pid, q.get("lang", ["en-us"])[0])}
            return self.send(200, json.dumps(body).encode())
        if url.path.startswith("/packages/") and url.path.endswith(".zip"):
            folder = os.path.join(args["root"], "releases", os.path.basename(url.path)[:-4])
            if os.path.isdir(folder):
                return self.send(200, package(folder), "application/zip")
        self.send(404)

    def do_POST(self):
        url = urlparse(self.path)
        if url.path != "/reports" or not self.allowed():
            return self.send(404) if url.path != "/reports" else None
        body = self.rfile.read(int(self.headers.get("Content-Length", "0")))
        try:
            item = json.loads(body)
        except ValueError:
            return self.send(400)
        mode = parse_qs(url.query).get("mode", ["live"])[0]
        with lock, open(os.path.join(args["root"], "reports.jsonl"), "a", encoding="utf-8") as f:
            f.write(json.dumps({"mode": mode, "received": time.time(), "report": item}) + "\n")
        self.send(204)

    def log_message(self, fmt, *a):
        sys.stderr.write("firmware_cloud: " + (fmt % a) + "\n")


def main():
    argv = sys.argv[1:]
    i = 0
    while i < len(argv):
        if argv[i].startswith("--") and i + 1 < len(argv):
            args[argv[i][2:]] = argv[i + 1]
            i += 2
        else:
            args["root"] = argv[i]
            i += 1
    if not args["root"]:
        sys.exit(__doc__)
    os.makedirs(args["root"], exist_ok=True)
    server = ThreadingHTTPServer(("127.0.0.1", int(args["port"])), Handler)
    base = "http://127.0.0.1:%d" % server.server_address[1]
    if args["keys"]:
        keys = {"hosts": [base], "key": args["key"] or "", "report": {"host": base, "key": args["key"] or ""}}
        with open(args["keys"], "w", encoding="utf-8") as f:
            json.dump(keys, f)
    print(base, flush=True)
    server.serve_forever()


if __name__ == "__main__":
    main()
