#!/usr/bin/env bash
# Installs the Debian packages the tests need, starts the stand-ins they use, builds every part and runs
# every test. Run as root (it installs packages, starts a system D-Bus, a root service and a VPN server
# in a network namespace).
set -euo pipefail
cd "$(dirname "$0")"

export DEBIAN_FRONTEND=noninteractive
apt-get update -q
apt-get install -y -q --no-install-recommends \
    dbus openvpn iproute2 openssl gcc make libc6-dev procps util-linux

dotnet build VELLAREN.slnx -nologo -v q

# The privileged service stand-in on a system bus, and the VPN server stand-in (stubs/README in README.md).
bash stubs/GtkService/start.sh
bash stubs/VpnServer/start.sh

dotnet test VELLAREN.slnx --no-build -nologo
