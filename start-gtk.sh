#!/usr/bin/env bash
# Starts the GTK program on the user's X display ($DISPLAY) with what it needs from stubs/: the privileged
# service stand-in on the system D-Bus (needs root: it re-runs itself through sudo) and, unless
# MELNORO_NO_CLOUD=1, the cloud stand-in on loopback. Installs the missing packages of deps.sh and the program's
# resources to /opt/melnoro/Resources. Under Xvfb: xvfb-run -a -s "-screen 0 1280x800x24" ./start-gtk.sh
set -euo pipefail
cd "$(dirname "$0")"
. ./deps.sh
dotnet build 001_VELLARENGTK/VELLARENGTK.csproj -nologo -v q
SUDO=; [ "$(id -u)" = 0 ] || SUDO=sudo
$SUDO mkdir -p /opt/melnoro/Resources
$SUDO cp 001_VELLARENGTK/Resources/* /opt/melnoro/Resources/
bash stubs/GtkService/start.sh
if [ "${MELNORO_NO_CLOUD:-0}" != 1 ]; then
    [ -f /tmp/melnoro-cloud.env.pid ] && kill -0 "$(cat /tmp/melnoro-cloud.env.pid)" 2>/dev/null \
        || sh stubs/cloud/start-cloud.sh /tmp/melnoro-cloud.env >/dev/null
    set -a; . /tmp/melnoro-cloud.env; set +a
fi
exec dotnet 001_VELLARENGTK/bin/Debug/net10.0/melnoro.dll "$@"
