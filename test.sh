#!/usr/bin/env bash
# Installs the Debian packages the tests need, starts the stand-ins they use, builds every part and runs
# every test. Run as root (it installs packages, starts a system D-Bus, a root service and a VPN server
# in a network namespace).
set -euo pipefail
cd "$(dirname "$0")"

. ./deps.sh

dotnet build VELLAREN.slnx -nologo -v q

# The privileged service stand-in on a system bus, and the VPN server stand-in (stubs/README in README.md).
bash stubs/GtkService/start.sh
bash stubs/VpnServer/start.sh

# The GTK tests run the program under Xvfb; it reads its images and texts from /opt/melnoro/Resources.
# One test project at a time (-m:1): the program's start ends every OpenVPN process the service runs.
mkdir -p /opt/melnoro/Resources
cp 001_VELLARENGTK/Resources/* /opt/melnoro/Resources/
xvfb-run -a -s "-screen 0 1280x800x24" dotnet test VELLAREN.slnx --no-build -nologo -m:1
