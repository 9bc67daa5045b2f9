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

# The telemetry tests run moto (the cloud stand-in) with python3: use the Python that has it.
if ! python3 -c "import moto" 2>/dev/null; then
    for shims in "$HOME/.pyenv/shims" /root/.pyenv/shims; do
        if [ -x "$shims/python3" ] && "$shims/python3" -c "import moto" 2>/dev/null; then
            export PATH="$shims:$PATH"
            break
        fi
    done
fi

dotnet build VELLAREN.slnx -nologo -v q

# The privileged service stand-in on a system bus, and the VPN server stand-in (stubs/README in README.md).
bash stubs/GtkService/start.sh
bash stubs/VpnServer/start.sh

dotnet test VELLAREN.slnx --no-build -nologo
