#!/usr/bin/env bash
# Stand-in for the host program QUADATO.exe, to which the debugger attaches: runs a copy of sleep
# named QUADATO, the executable name that Process.GetProcessesByName("QUADATO") matches, until it
# is stopped (Ctrl+C, or pkill -x QUADATO).
set -e
cp /bin/sleep "${TMPDIR:-/tmp}/QUADATO"
exec "${TMPDIR:-/tmp}/QUADATO" infinity
