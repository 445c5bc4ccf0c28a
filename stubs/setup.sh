#!/bin/bash
# Sets up the stand-ins in stubs/ (idempotent).
#   stubs/setup.sh [LIBDIR]
# Builds the native stand-ins into LIBDIR (default: the TallelorLib folders of the CLI and the
# test build outputs), where the C# DllImports look for them:
#   Tallelor.Storyboard.Linux.ST.so  from stubs/storyboard/gre_io.c
#   Tallelor.Wifi.ST.so              from stubs/wifi/wifi.c
# and makes the stand-in commands (stubs/*/bin/*, stubs/device/run) executable; installs azurite
# (npm ci) for the SparkServer stand-in.
set -e
stubs=$(cd "$(dirname "${BASH_SOURCE[0]}")" && pwd)
repo=$(dirname "$stubs")

# Installs the packages that are missing; runs apt-get update once, only when needed.
apt_updated=
need_pkg() {
    local missing=()
    for pkg in "$@"; do
        dpkg-query -W -f '${Status}' "$pkg" 2>/dev/null | grep -q 'ok installed' || missing+=("$pkg")
    done
    [ ${#missing[@]} -eq 0 ] && return 0
    if [ -z "$apt_updated" ]; then
        apt-get update -qq
        apt_updated=1
    fi
    DEBIAN_FRONTEND=noninteractive apt-get install -y -qq "${missing[@]}"
}

# ---- packages: add need_pkg lines here -------------------------------------------------
need_pkg gcc libc6-dev
need_pkg xvfb x11-apps xauth
command -v npm >/dev/null || need_pkg nodejs npm
need_pkg mosquitto openssl
# sshd for the display stand-in (stubs/device/sshd), installed without starting it: a policy
# script that forbids every service start is handed to invoke-rc.d while it installs.
POLICYRCD=$(mktemp) && printf '#!/bin/sh\nexit 101\n' > "$POLICYRCD" && chmod +x "$POLICYRCD" && export POLICYRCD
need_pkg openssh-server unzip
rm -f "$POLICYRCD" && unset POLICYRCD
# sudo, which Customer Tools puts before STM32_Programmer_CLI (stubs/stm32) when it flashes a BSP.
need_pkg sudo
# -----------------------------------------------------------------------------------------

# azurite, the blob store of the SparkServer stand-in (stubs/SparkServer/package.json).
[ -x "$stubs/SparkServer/node_modules/.bin/azurite-blob" ] || (cd "$stubs/SparkServer" && npm ci --no-audit --no-fund --loglevel=error)

for libdir in ${1:-$repo/001_Tallelor/bin/Debug/net10.0/TallelorLib $repo/tests/Tallelor.Tests/bin/Debug/net10.0/TallelorLib}; do
    mkdir -p "$libdir"
    gcc -shared -fPIC -O2 -Wall -pthread -o "$libdir/Tallelor.Storyboard.Linux.ST.so" "$stubs/storyboard/gre_io.c"
    gcc -shared -fPIC -O2 -Wall -pthread -o "$libdir/Tallelor.Wifi.ST.so" "$stubs/wifi/wifi.c"
done

chmod +x "$stubs"/*/bin/* "$stubs/device/run"
echo "stand-ins ready"
