#!/usr/bin/env bash
# Setup of a clean Debian machine, run as root: Mono with Windows Forms, Xvfb and xdotool for the
# message boxes, and the stand-ins for regedit.exe and RegAsm.exe where the program starts them.
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
export DEBIAN_FRONTEND=noninteractive
apt-get update
apt-get install -y --no-install-recommends mono-devel libmono-system-windows-forms4.0-cil xvfb xauth xdotool
# regedit.exe is started by its bare name, so it goes on PATH.
mcs -out:/usr/local/bin/regedit.exe "$here/regedit.cs"
# RegAsm.exe is started at RuntimeEnvironment.GetRuntimeDirectory() + "RegAsm.exe", which under
# Mono is this file (the runtime folder has no trailing slash).
mcs -out:/usr/lib/mono/4.5RegAsm.exe "$here/RegAsm.cs"
