#!/bin/sh
# Stops the VPN server stand-in (stubs/VpnServer) and removes its network namespace and veth link.
if [ "$(id -u)" != 0 ]; then
    exec sudo "$0" "$@"
fi
STATE=/var/lib/vellaren-vpn-server
if [ -f "$STATE/server.pid" ]; then
    kill "$(cat "$STATE/server.pid")" 2>/dev/null
    rm -f "$STATE/server.pid"
fi
ip netns del vellaren-vpn 2>/dev/null
ip link del vlrvpn0 2>/dev/null
exit 0
