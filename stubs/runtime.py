#!/usr/bin/env python3
"""Stand-in for the glasses' XR runtime service (what the OpenXR manifest's runtime.service_path names).

Start: python3 stubs/runtime.py [--log PATH] [--version 2.4.0], or let the hub start it from a manifest
(XR_RUNTIME_JSON). Serves the runtime tool pipe (Unix socket $TMPDIR/CoreFxPipe_dorvivia-runtime-tools: status,
clients, to2d, framedump, stop, event, crash; `connect` keeps an XR client, whose `frames` lines give the figures of
its render-log blocks), writes the service log and render-log blocks, sees the glasses in $LINK_DEVICE_FILE.
Details: README, "The XR runtime stand-in".
"""
import json, os, random, re, socket, socketserver, sys, tempfile, threading, time
from datetime import datetime

args = sys.argv[1:]
def arg(name, default):
    return args[args.index(name) + 1] if name in args and args.index(name) + 1 < len(args) else default

LOG = arg("--log", os.path.join(os.environ.get("XDG_DATA_HOME") or os.path.expanduser("~/.local/share"),
                                "DORVIVIA", "Runtime", "logs", "service.log"))
DATA = os.path.dirname(os.path.dirname(os.path.abspath(LOG)))
VERSION = arg("--version", "2.4.0")
SOCK = os.path.join(tempfile.gettempdir(), "CoreFxPipe_dorvivia-runtime-tools")
FALLBACK = float(os.environ.get("LINK_RUNTIME_FALLBACK_S", "30"))
VID = 0x35CA

lock = threading.RLock()
clients = {}          # id -> {name, api, pid, since, session, frames: its last report}
state = {"glasses": None, "firmware": None, "direct": False, "idle": None, "seq": 0, "frames": 0,
         "dumps": [], "dumpn": 0, "pose": None}


def log(message):
    os.makedirs(os.path.dirname(LOG), exist_ok=True)
    with open(LOG, "a", encoding="utf-8") as f:
        f.write(datetime.now().strftime("%Y-%m-%d %H:%M:%S.%f")[:-3] + " " + message + "\n")


def q(v):
    v = str(v)
    return '"' + v + '"' if " " in v else v


def event(code, kind="info", **fields):
    log(" ".join(["event", code, kind] + [k + "=" + q(v) for k, v in fields.items()]))


def fields(line):
    return {k: (q[1:-1] if q.startswith('"') else q) for k, q in re.findall(r'([^\s=]+)=("[^"]*"|\S*)', line)}


def devices():
    """The glasses, panel and head state from the device file."""
    glasses, panel, head = None, None, False
    try:
        with open(os.environ.get("LINK_DEVICE_FILE", ""), encoding="utf-8") as f:
            lines = [l.strip() for l in f]
    except OSError:
        lines = []
    for l in lines:
        kind, _, rest = l.partition(" ")
        v = fields(rest)
        if kind == "usb" and glasses is None and int(v.get("vid", "0"), 16) == VID and v.get("present", "1") != "0" \
                and v.get("problem", "0") == "0" and v.get("driver") and "&MI_" not in v.get("instance", "").upper():
            glasses = {"pid": int(v.get("pid", "0"), 16), "firmware": v.get("firmware"), "held": v.get("held") == "1"}
        elif kind == "display" and panel is None and ("DORVIVIA" in v.get("name", "").upper() or v.get("height") == "1200"):
            panel = {"width": int(v.get("width", 1920)), "height": int(v.get("height", 1200)), "hz": int(v.get("hz", 60))}
        elif kind == "head":
            head = v.get("mounted") == "1"
    return glasses, panel, head


def switch(name):
    d = os.path.join(DATA, "switches")
    return os.path.exists(os.path.join(d, name + ".on")) or os.path.exists(os.path.join(d, name + ".held"))


def session_active():
    return any(c["session"] for c in clients.values())


def to_2d(reason):
    if not state["direct"]: return False
    state["direct"], state["idle"] = False, None
    event("display.extended", reason=reason)
    return True


def status():
    g, panel, head = devices()
    return {"running": True, "version": VERSION, "headMounted": bool(g) and head, "sessionActive": session_active(),
            "directMode": state["direct"], "glassesOpen": bool(g) and not g["held"],
            "panel": panel or ({"width": 1920, "height": 1200, "hz": 60} if g else None)}


def foreground():
    live = [i for i, c in clients.items() if c["session"]] or list(clients)
    return max(live, key=lambda i: clients[i]["since"]) if live else None


def answer(req):
    cmd = req.get("cmd")
    with lock:
        if cmd == "status": return status()
        if cmd == "clients":
            fg = foreground()
            return {"clients": [{"name": c["name"], "api": c["api"], "pid": c["pid"], "foreground": i == fg}
                                for i, c in clients.items()]}
        if cmd == "to2d":
            # Going to 2D ends the XR sessions; the apps stay connected.
            for c in clients.values():
                if c["session"]:
                    c["session"] = False
                    event("session.end", app=c["name"], reason="to2d")
            return {"ok": to_2d("request")}
        if cmd == "framedump":
            state["dumpn"] += 1
            t = "fd%d" % state["dumpn"]
            state["dumps"].append({"trigger": t, "frames": int(req.get("frames") or 1), "note": req.get("note") or "",
                                   "output": req.get("output") or ""})
            log("framedump %s pending" % t)
            return {"trigger": t}
        if cmd == "event":
            event(str(req.get("code", "runtime.note")), "problem" if req.get("kind") == "problem" else "info",
                  **fields(str(req.get("text", ""))))
            return {"ok": True}
        if cmd == "stop":
            log("service stop")
            os.path.exists(SOCK) and os.unlink(SOCK)
            threading.Timer(0.2, lambda: os._exit(0)).start()
            return {"ok": True}
        if cmd == "crash":
            threading.Timer(0.2, lambda: os._exit(3)).start()
            return {"ok": True}
    return {"error": "unknown command"}


class Handler(socketserver.StreamRequestHandler):
    def handle(self):
        line = self.rfile.readline()
        try:
            req = json.loads(line)
        except ValueError:
            return
        if req.get("cmd") != "connect":
            self.wfile.write((json.dumps(answer(req)) + "\n").encode())
            return
        app, api, pid = str(req.get("app") or "app"), str(req.get("api") or "openxr"), int(req.get("pid") or 0)
        with lock:
            cid = object()
            clients[cid] = {"name": app, "api": api, "pid": pid, "since": time.time(), "session": True}
            event("client.connect", app=app, api=api, pid=pid)
            event("session.begin", app=app)
            g, _, _ = devices()
            if g and not g["held"] and not state["direct"]:
                state["direct"] = True
                event("display.direct", app=app)
            state["idle"] = None
        self.wfile.write(b'{"ok":true}\n')
        self.wfile.flush()
        reason = "lost"
        for more in self.rfile:
            try:
                msg = json.loads(more)
                if msg.get("cmd") == "disconnect":
                    reason = msg.get("reason") or "exit"
                    break
                if msg.get("cmd") == "frames":
                    with lock: clients[cid]["frames"] = msg
            except ValueError:
                pass
        with lock:
            c = clients.pop(cid)
            if c["session"]: event("session.end", app=app, reason=reason)
            event("client.disconnect", app=app, reason=reason)
            if not session_active() and state["direct"]: state["idle"] = time.time()


def render_block(c, hz):
    # The client's own last report (a client that has not reported yet has no figures to write). The panel shows
    # at most hz frames a second: each refresh without a new frame is late, each frame over hz is dropped.
    f = c.get("frames")
    if not f: return
    state["seq"] += 1
    fps = round(min(float(f["fps"]), hz), 1)
    late, drops = int(round(hz - fps)), max(0, int(round(float(f["fps"]) - hz)))
    state["frames"] += int(fps)
    lines = ["renderlog begin seq=%d frames_total=%d" % (state["seq"], state["frames"]),
             "renderlog App | Info | name = %s" % c["name"],
             "renderlog App | Frames | fps = %s" % fps, "renderlog App | Frames | late = %d" % late]
    def ms(key, a, lo, hi):
        lines.append("renderlog %s = avg %.2f min %.2f max %.2f" % (key, a, lo, hi))
    ms("App | Cost | frame", *f["frame"]); ms("App | Cost | cpu", *f["cpu"])
    lines += ["renderlog Warp | Frames | drawn = %d" % hz, "renderlog Warp | Frames | onTime = %d" % (hz - late),
              "renderlog Warp | Frames | late = %d" % late, "renderlog Warp | Frames | dropped = %d" % drops]
    # The stand-in's warp and scan-out do no work of their own, so their times are constants.
    ms("Warp | Cost | frame", 1.2, 1.2, 1.2)
    for k, a in (("mid", 24.0), ("top", 20.0), ("bottom", 28.0)): ms("M2P | Latency | " + k, a, a, a)
    for n in range(late):
        # The app draws on the CPU only: a late frame lost its time there.
        lines.append("renderlog late frame=%d slot=%d cpu=%.2f bridge=%.2f gpu=%.2f done=%.2f"
                     % (state["frames"] - n, n % 3, f["cpu"][0], 0, 0, f["frame"][0]))
    lines.append("renderlog end")
    for l in lines: log(l)


def write_dump(d):
    if not clients:
        log("framedump %s failed reason=%s" % (d["trigger"], q("no client connected")))
        return
    now = datetime.now()
    folder = os.path.join(DATA, "framedumps", now.strftime("%Y%m%d-%H%M%S") + "-" + d["trigger"])
    os.makedirs(folder, exist_ok=True)
    with open(os.path.join(folder, "framedump.json"), "w", encoding="utf-8") as f:
        json.dump(dict(d, crossGpu=False, time=now.isoformat(timespec="seconds")), f)
    for n in range(d["frames"]):
        # A tiny grey ramp stands in for each captured frame.
        with open(os.path.join(folder, "frame-%03d.pgm" % n), "wb") as f:
            f.write(b"P5 4 1 255\n" + bytes([(n * 16 + i * 60) % 256 for i in range(4)]))
    log("framedump %s written dir=%s frames=%d" % (d["trigger"], q(folder), d["frames"]))


def tick():
    last_second = 0.0
    while True:
        time.sleep(0.25)
        if not os.path.isdir(DATA): os._exit(0)
        with lock:
            g, panel, _ = devices()
            was = state["glasses"]
            if (g and g["pid"]) != (was and was["pid"]):
                if was: event("glasses.detach", pid="0x%04X" % was["pid"]); to_2d("detach")
                if g: event("glasses.attach", pid="0x%04X" % g["pid"])
                state["firmware"] = None
            if g and g["firmware"] and g["firmware"] != state["firmware"]:
                log("glasses pid=0x%04X firmware=%s" % (g["pid"], g["firmware"]))
                state["firmware"] = g["firmware"]
            state["glasses"] = g
            if state["idle"] and time.time() - state["idle"] >= FALLBACK: to_2d("idle")
            while state["dumps"]: write_dump(state["dumps"].pop(0))
            if time.time() - last_second < 1: continue
            last_second = time.time()
            if switch("RenderLog"):
                for c in list(clients.values()): render_block(c, (panel or {"hz": 60})["hz"])
            pose()


def pose():
    if not switch("PoseDump"):
        state["pose"] = None
        return
    if state["pose"] is None:
        state["pose"] = os.path.join(DATA, "posedump-%s.csv" % datetime.now().strftime("%Y%m%d-%H%M%S"))
        with open(state["pose"], "w") as f: f.write("time,x,y,z,qx,qy,qz,qw\n")
    t = time.time()
    with open(state["pose"], "a") as f:
        f.write("%s,0,1.6,0,0,%.4f,0,%.4f\n" % (datetime.now().isoformat(timespec="milliseconds"),
                                                  0.1 * random.uniform(-1, 1), 1.0))


def main():
    try:
        probe = socket.socket(socket.AF_UNIX); probe.settimeout(0.5); probe.connect(SOCK); probe.close()
        sys.stderr.write("another runtime already serves %s\n" % SOCK)
        sys.exit(1)
    except OSError:
        pass
    if os.path.exists(SOCK): os.unlink(SOCK)
    server = socketserver.ThreadingUnixStreamServer(SOCK, Handler)
    server.daemon_threads = True
    log("service start version=%s" % VERSION)
    threading.Thread(target=tick, daemon=True).start()
    server.serve_forever()


if __name__ == "__main__":
    main()
