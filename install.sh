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
# Debian's knxd 0.14 serves none of the management requests of its m* tools, and knxtool's groupresponse
# fails after connecting; so all eight are the stand-in stubs/bus/knxd_mgmt.py (it picks the tool by the
# name it is called by). groupread/groupwrite/groupswrite/groupsresponse are called as /usr/bin/knxtool.
for t in groupresponse mpropread mpropwrite mread mwrite maskver writeaddress mrestart; do
    install -m 755 "$here/stubs/bus/knxd_mgmt.py" "/usr/local/bin/$t"
done
# The bus stand-in (a TP-UART with simulated devices on /dev/obrevioKNX) is started by hand, before knxd:
#   socat PTY,link=/dev/obrevioKNX,raw,echo=0 EXEC:"python3 $here/stubs/bus/tpuart_bus.py $here/stubs/bus/devices.json"
