#!/usr/bin/env python3
"""Stands in for the Hub's and the runtime's installers (Inno Setup programs run with
/SILENT /SUPPRESSMSGBOXES /NORESTART /UPDATE /LOG="<log>").

The Hub starts the downloaded package itself, so a try puts a copy of this file on the update feed as the
package (e.g. LiquidHub-9.0.0-setup.exe); the Hub downloads it, marks it executable and runs it.
It records what it was given, writes an installer-style log to /LOG (the Hub reads it for the outcome),
waits, and exits with the code asked of it:

    LIQUID_INSTALLER_EXIT=<code>     exit code (default 0)
    LIQUID_INSTALLER_ERROR=<text>    the error line written to the log when the code is not 0
    LIQUID_INSTALLER_NOLOG=1         write no log, as when elevation is refused
    LIQUID_INSTALLER_WAIT=<seconds>  wait before exiting (default 0), e.g. to restart the Hub meanwhile
    LIQUID_INSTALLER_RECORD=<file>   where the record goes (default installer-runs.jsonl in the working folder)
It installs nothing.
"""
import json, os, sys, time

args = sys.argv[1:]
code = int(os.environ.get("LIQUID_INSTALLER_EXIT", "0"))
log = next((a[5:].strip('"') for a in args if a.upper().startswith("/LOG=")), None)
record = os.environ.get("LIQUID_INSTALLER_RECORD") or os.path.join(os.getcwd(), "installer-runs.jsonl")
with open(record, "a") as f:
    f.write(json.dumps({"program": sys.argv[0], "args": args, "cwd": os.getcwd(), "exit": code,
                        "time": time.strftime("%Y-%m-%dT%H:%M:%S")}) + "\n")

if log and os.environ.get("LIQUID_INSTALLER_NOLOG") != "1":
    def line(text):
        return time.strftime("%Y-%m-%d %H:%M:%S.000") + "   " + text + "\n"
    with open(log, "w") as f:
        f.write(line("Log opened. (installer stand-in)"))
        f.write(line("Command line: " + " ".join(args)))
        f.write(line("Installation process succeeded." if code == 0
                     else "Error: " + os.environ.get("LIQUID_INSTALLER_ERROR", f"setup ended with code {code}")))

time.sleep(float(os.environ.get("LIQUID_INSTALLER_WAIT", "0")))
sys.exit(code)
