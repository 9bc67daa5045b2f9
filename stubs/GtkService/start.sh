#!/bin/sh
# Starts the stand-in of the privileged service (stubs/GtkService) as root on the system D-Bus,
# starting a system bus first when none runs. Idempotent: does nothing when the service already
# owns its bus name. "start.sh restart" rebuilds and restarts it, "start.sh stop" ends it.
# Log: /var/log/vellaren-gtk-service.log
set -e
if [ "$(id -u)" != 0 ]; then
    exec sudo env "PATH=$PATH" "$0" "$@"
fi
HERE=$(cd "$(dirname "$0")" && pwd)
STATE=/run/vellaren-gtk-service
LOG=/var/log/vellaren-gtk-service.log
NAME=$(sed -n 's/.*DBusInterface("\([^"]*\)").*/\1/p' "$HERE/../../005_VELLARENCore/src/OpenVpn/IOvpnGtkService.cs")

bus_call() {
    dbus-send --system --print-reply --dest=org.freedesktop.DBus /org/freedesktop/DBus "$@"
}
has_owner() {
    bus_call org.freedesktop.DBus.NameHasOwner "string:$NAME" 2>/dev/null | grep -q "boolean true"
}
stop_service() {
    if [ -f "$STATE/pid" ] && kill "$(cat "$STATE/pid")" 2>/dev/null; then
        while kill -0 "$(cat "$STATE/pid")" 2>/dev/null; do sleep 0.2; done
    fi
    rm -f "$STATE/pid"
}

# A system bus.
if ! bus_call org.freedesktop.DBus.GetId >/dev/null 2>&1; then
    mkdir -p /run/dbus
    dbus-uuidgen --ensure
    rm -f /run/dbus/pid
    dbus-daemon --system --fork
    for _ in $(seq 50); do bus_call org.freedesktop.DBus.GetId >/dev/null 2>&1 && break; sleep 0.1; done
fi

# The policy that lets root own the name and everyone call it.
POLICY=/etc/dbus-1/system.d/$NAME.conf
sed "s/@BUS_NAME@/$NAME/g" "$HERE/dbus-policy.conf.in" > "$POLICY.new"
if cmp -s "$POLICY.new" "$POLICY"; then
    rm "$POLICY.new"
else
    mv "$POLICY.new" "$POLICY"
    bus_call org.freedesktop.DBus.ReloadConfig >/dev/null
fi

case "$1" in
    stop) stop_service; exit 0 ;;
    restart) stop_service ;;
    *) if has_owner; then exit 0; fi ;;
esac

# Build, and run a copy of the build so that later builds don't touch the running files.
dotnet build "$HERE/GtkService.csproj" -c Release -nologo -v q >"$STATE.build.log" 2>&1 || { cat "$STATE.build.log"; exit 1; }
mkdir -p -m 700 "$STATE"
rm -rf "$STATE/app"
cp -r "$HERE/bin/Release/net10.0" "$STATE/app"
setsid dotnet "$STATE/app/GtkService.dll" >>"$LOG" 2>&1 </dev/null &
echo $! > "$STATE/pid"
for _ in $(seq 150); do
    if has_owner; then echo "GtkService stand-in running (pid $(cat "$STATE/pid")), log $LOG"; exit 0; fi
    kill -0 "$(cat "$STATE/pid")" 2>/dev/null || break
    sleep 0.2
done
echo "GtkService stand-in did not start; see $LOG" >&2
tail -20 "$LOG" >&2
exit 1
