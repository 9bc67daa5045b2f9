# Sourced by test.sh, start-gtk.sh and stubs/cloud/start-cloud.sh; `sh deps.sh` runs it alone. Installs, when one
# is missing, the Debian packages that the program, the stand-ins, the README's Xvfb form and the tests need (as
# root, through sudo when needed), and puts first on PATH the Python that has moto (the cloud stand-in).
PACKAGES="libgtk-3-0 xvfb xauth dbus xdg-utils openvpn iproute2 openssl gcc make libc6-dev procps util-linux"
if [ -n "$(dpkg-query -W -f='${db:Status-Abbrev}\n' $PACKAGES 2>&1 | grep -v '^ii')" ]; then
    SUDO=; [ "$(id -u)" = 0 ] || SUDO=sudo
    $SUDO env DEBIAN_FRONTEND=noninteractive apt-get update -q
    $SUDO env DEBIAN_FRONTEND=noninteractive apt-get install -y -q --no-install-recommends $PACKAGES
fi

if ! python3 -c "import moto" 2>/dev/null; then
    for shims in "$HOME/.pyenv/shims" /root/.pyenv/shims; do
        if [ -x "$shims/python3" ] && "$shims/python3" -c "import moto" 2>/dev/null; then
            export PATH="$shims:$PATH"
            break
        fi
    done
fi
