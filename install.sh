#!/bin/bash
# Install step on a Debian machine (as root): Debian packages, the program's resources in /opt/falcon,
# and the knxd tools that FalconBusManager calls from /usr/local/bin.
set -e
here=$(cd "$(dirname "$0")" && pwd)
# Debian would start knxd on the machine's real interface when the package is installed: forbid it.
[ -e /usr/sbin/policy-rc.d ] || printf '#!/bin/sh\nexit 101\n' > /usr/sbin/policy-rc.d && chmod +x /usr/sbin/policy-rc.d
apt-get update -qq
DEBIAN_FRONTEND=noninteractive apt-get install -y -qq knxd knxd-tools socat procps iproute2 python3 protobuf-compiler netcat-openbsd
mkdir -p /opt/falcon
install -m 644 "$here/src/KNX_Middleware/log4net.config" /opt/falcon/log4net.config
install -m 755 "$here/src/KNX_Middleware/watchdog_knxd.sh" /opt/falcon/watchdog_knxd.sh
# knxd tools (TOOLS SECTION, filled in with the bus stand-in)
