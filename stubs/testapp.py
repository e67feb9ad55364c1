#!/usr/bin/env python3
"""Stand-in for an XR test program (a user's OpenXR app, the official test scene or the benchmark).

It connects to the runtime stand-in (stubs/runtime.py) as a client the way CONTRACTS.md describes: one JSON
line {"cmd":"connect","app":<name>,"pid":<pid>} on the runtime-tool socket (<TMPDIR or /tmp>/CoreFxPipe_...), kept open while it runs, and
{"cmd":"disconnect"} when it ends cleanly. Once a second it tells the runtime how it drew over that second:
{"cmd":"frames","fps":F,"frame":[avg,min,max],"cpu":[avg,min,max]} (frame and CPU time per frame, in ms).
The app name is its own file name without extension, so a copy
named LiquidBenchmark(.py) is taken for the benchmark.

  testapp.py [--seconds N] [--crash-after S] [--load PCT] [--app NAME]
  testapp.py --status FILE --out FILE          (benchmark mode: sweeps workloads, writes status + envelope)

Environment (read when the option is absent, so a test can steer a program the hub starts):
  TESTAPP_SECONDS      run time; default: until killed (benchmark: until the sweep ends)
  TESTAPP_CRASH_AFTER  seconds after which it crashes (exit 3, no disconnect)
  TESTAPP_LOAD         the work per frame, in percent (default 100)
  TESTAPP_RUNG_SECONDS benchmark time per rung (default 1.0)
Exit codes: 0 done, 2 no runtime to connect to, 3 crashed on request, 4 runtime went away.
"""
import argparse, json, os, signal, socket, sys, tempfile, time

PIPE = "dorvivia-runtime-tools"


def connect(app):
    path = os.path.join(tempfile.gettempdir(), "CoreFxPipe_" + PIPE)  # where .NET puts the pipe (TMPDIR)
    until = time.time() + 10
    while True:
        try:
            if os.name == "nt":
                f = open("\\\\.\\pipe\\" + PIPE, "r+b", buffering=0)
                f.write((json.dumps({"cmd": "connect", "app": app, "pid": os.getpid()}) + "\n").encode())
                return f
            s = socket.socket(socket.AF_UNIX, socket.SOCK_STREAM)
            s.connect(path)
            s.sendall((json.dumps({"cmd": "connect", "app": app, "pid": os.getpid()}) + "\n").encode())
            s.setblocking(False)
            return s
        except OSError:
            if time.time() > until:
                sys.exit(2)
            time.sleep(0.25)


def runtime_gone(conn):
    """True once the runtime closed its end (EOF); answers it sends are read and dropped."""
    if os.name == "nt":
        return False
    try:
        return conn.recv(4096) == b""
    except BlockingIOError:
        return False
    except OSError:
        return True


def send(conn, message):
    (conn.write if os.name == "nt" else conn.sendall)((json.dumps(message) + "\n").encode())


drawn = []   # (seconds, CPU seconds) of each frame since the last report


def frame(load):
    """One frame's worth of work, proportional to the load; returns its duration in seconds."""
    t, cpu = time.perf_counter(), time.process_time()
    n = 0
    for i in range(int(2000 * max(load, 1))):
        n += i * i
    drawn.append((time.perf_counter() - t, time.process_time() - cpu))
    return drawn[-1][0]


def report(conn, seconds):
    """Tells the runtime the frame rate and frame times of the frames drawn over the last `seconds`."""
    def ms(xs): return [round(1000 * sum(xs) / len(xs), 2), round(1000 * min(xs), 2), round(1000 * max(xs), 2)]
    send(conn, {"cmd": "frames", "fps": round(len(drawn) / seconds, 1),
                "frame": ms([f for f, _ in drawn]), "cpu": ms([c for _, c in drawn])})
    drawn.clear()


def main():
    ap = argparse.ArgumentParser()
    ap.add_argument("--seconds", type=float, default=float(os.environ.get("TESTAPP_SECONDS", "0") or 0))
    ap.add_argument("--crash-after", type=float, default=float(os.environ.get("TESTAPP_CRASH_AFTER", "0") or 0))
    ap.add_argument("--load", type=float, default=float(os.environ.get("TESTAPP_LOAD", "100") or 100))
    ap.add_argument("--app", default=os.path.splitext(os.path.basename(sys.argv[0]))[0])
    ap.add_argument("--status")
    ap.add_argument("--out")
    a = ap.parse_args()

    conn = connect(a.app)
    stop = {"now": False}
    signal.signal(signal.SIGTERM, lambda *_: stop.update(now=True))
    start = time.time()
    reported = {"at": start}

    def tick():
        if a.crash_after and time.time() - start >= a.crash_after:
            os._exit(3)
        if runtime_gone(conn):
            os._exit(4)
        if drawn and time.time() - reported["at"] >= 1:
            report(conn, time.time() - reported["at"])
            reported["at"] = time.time()
        return not stop["now"] and not (a.seconds and time.time() - start >= a.seconds)

    if a.out:
        bench(a, tick)
    else:
        while tick():
            frame(a.load / 100.0)
            time.sleep(1 / 60)
    try:
        send(conn, {"cmd": "disconnect"})
        conn.close()
    except OSError:
        pass


def bench(a, tick):
    """Raises each workload's load rung by rung, measures the frame rate it holds, and writes the envelope."""
    refresh, rung_s = 60.0, float(os.environ.get("TESTAPP_RUNG_SECONDS", "1.0"))
    workloads = [("objects", "Objects", "objects"), ("drawcalls", "Draw calls", "calls")]
    loads = [100, 400, 1600, 6400]
    out = []

    def status(i, name, load, fps):
        tmp = a.status + ".tmp"
        with open(tmp, "w") as f:
            json.dump({"workload": name, "workloadIndex": i, "workloadCount": len(workloads),
                       "load": load, "unit": workloads[min(i, len(workloads) - 1)][2], "appFps": fps}, f)
        os.replace(tmp, a.status)

    for i, (wid, name, unit) in enumerate(workloads):
        rungs, knee, collapse = [], 0.0, 0.0
        for load in loads:
            status(i, name, load, None)
            times, until = [], time.time() + rung_s
            while time.time() < until:
                if not tick():
                    return
                times.append(frame(load / 100.0))
                # Paced to the panel as the runtime paces an XR app; the rung's rate comes from the frame times.
                time.sleep(max(0.0, 1 / refresh - times[-1]))
            fps = min(refresh, 1.0 / max(sum(times) / len(times), 1e-6))
            rungs.append({"load": load, "appFps": round(fps, 1), "runtimeAvailable": False, "runtimeFps": None})
            status(i, name, load, round(fps, 1))
            if fps >= 0.9 * refresh:
                knee = load
            elif fps < 0.5 * refresh and not collapse:
                collapse = load
        out.append({"id": wid, "displayName": name, "unit": unit, "phase": "auto", "rungs": rungs,
                    "hasKnee": knee > 0, "kneeLoad": knee, "collapseLoad": collapse, "bottleneckAtKnee": "Cpu",
                    "kpi": {"key": "fps"}, "knee": {"load": knee or None, "switch": None}})
    status(len(workloads), "-", None, None)
    env = {"schemaVersion": 1, "deviceModel": None, "graphicsApi": "stand-in", "refreshHz": refresh,
           "budgetMs": round(1000 / refresh, 2), "baselineAppFps": out[0]["rungs"][0]["appFps"], "workloads": out}
    with open(a.out, "w") as f:
        json.dump(env, f, indent=1)


if __name__ == "__main__":
    main()
