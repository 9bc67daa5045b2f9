#!/bin/sh
# Starts the VPN server stand-in (stubs/VpnServer): Debian's openvpn in server mode inside the network
# namespace "vellaren-vpn", linked to this machine by the veth pair vlrvpn0 (host, 10.213.0.1/30) /
# vlrvpn1 (namespace, 10.213.0.2/30). Clients reach it at 10.213.0.2 udp 1194 and get the route
# 10.215.0.0/24 (mfauser: 10.216.0.0/24, see ccd/; addresses inside the namespace); nothing is forwarded, no traffic leaves this machine.
# Certificates are made on the first run in /var/lib/vellaren-vpn-server/pki. Idempotent; run as root.
# Users: see auth.sh. Sample client configurations: client-password.ovpn, client-mfa.ovpn, client-saml.ovpn. Stop: stop.sh.
# IDP_URL: the identity-provider stand-in's address for federated logins (saml-auth.sh; default https://127.0.0.1:8443).
set -e
if [ "$(id -u)" != 0 ]; then
    exec sudo "$0" "$@"
fi
HERE=$(cd "$(dirname "$0")" && pwd)
STATE=/var/lib/vellaren-vpn-server
NS=vellaren-vpn
in_ns() { ip netns exec "$NS" "$@"; }

if [ -f "$STATE/server.pid" ] && kill -0 "$(cat "$STATE/server.pid")" 2>/dev/null; then
    exit 0
fi

# Certificates.
mkdir -p -m 755 "$STATE/pki"
if [ ! -f "$STATE/pki/server.crt" ]; then
    cd "$STATE/pki"
    openssl req -x509 -newkey rsa:2048 -nodes -keyout ca.key -out ca.crt -days 3650 -subj "/CN=VPN stand-in CA" \
        -addext "basicConstraints=critical,CA:TRUE" -addext "keyUsage=critical,keyCertSign,cRLSign" 2>/dev/null
    openssl req -newkey rsa:2048 -nodes -keyout server.key -out server.csr -subj "/CN=vpn-server" 2>/dev/null
    printf 'basicConstraints=CA:FALSE\nkeyUsage=digitalSignature,keyEncipherment\nextendedKeyUsage=serverAuth\n' > server.ext
    openssl x509 -req -in server.csr -CA ca.crt -CAkey ca.key -CAcreateserial -out server.crt -days 825 -extfile server.ext 2>/dev/null
    chmod 600 ca.key server.key
    chmod 644 ca.crt
    cd - >/dev/null
fi

# Namespace and veth link.
ip netns list | grep -qw "$NS" || ip netns add "$NS"
if ! ip link show vlrvpn0 >/dev/null 2>&1; then
    ip link add vlrvpn0 type veth peer name vlrvpn1 netns "$NS"
fi
ip addr replace 10.213.0.1/30 dev vlrvpn0
ip link set vlrvpn0 up
in_ns ip addr replace 10.213.0.2/30 dev vlrvpn1
in_ns ip link set vlrvpn1 up
in_ns ip link set lo up
in_ns ip addr replace 10.215.0.1/24 dev lo
in_ns ip addr replace 10.216.0.1/24 dev lo

# Server configuration. The banner (banner.txt) is pushed as echo lines
# "banner-message PART/PARTS SHA256 CHUNK", the chunks being its UTF-8 bytes in Base64.
TEXT=$(cat "$HERE/banner.txt")
SUM=$(printf '%s' "$TEXT" | sha256sum | cut -d' ' -f1)
CHUNKS=$(printf '%s' "$TEXT" | base64 -w0 | fold -w 100)
PARTS=$(echo "$CHUNKS" | wc -l)
BANNER=$(echo "$CHUNKS" | awk -v n="$PARTS" -v sum="$SUM" '{ printf "push \"echo banner-message %d/%d %s %s\"\n", NR, n, sum, $0 }')
sed -e "s|@STATE@|$STATE|g" -e "s|@HERE@|$HERE|g" "$HERE/server.conf" | while IFS= read -r line; do
    if [ "$line" = "@BANNER@" ]; then printf '%s\n' "$BANNER"; else printf '%s\n' "$line"; fi
done > "$STATE/server.conf"

in_ns openvpn --config "$STATE/server.conf" ${IDP_URL:+--setenv IDP_URL "$IDP_URL"} --daemon vellaren-vpn-server --writepid "$STATE/server.pid" --log "$STATE/server.log"
for _ in $(seq 50); do
    grep -q "Initialization Sequence Completed" "$STATE/server.log" 2>/dev/null && break
    sleep 0.1
done
echo "VPN server stand-in running in netns $NS at 10.213.0.2 udp 1194, log $STATE/server.log"
