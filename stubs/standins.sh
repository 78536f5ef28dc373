#!/usr/bin/env bash
# Starts the stand-ins in stubs/: the print-management server on 127.0.0.1:8765 and the printer,
# Debian's snmpd on udp:127.0.0.2:161 (port 161 needs root). Then runs the command given and stops
# both when it ends.
stubs=$(dirname "$0")
python3 "$stubs/server/server.py" 8765 & server=$!
/usr/sbin/snmpd -f -Lo -C -M /dev/null -m '' -c "$stubs/printer/snmpd.conf" udp:127.0.0.2:161 & printer=$!
trap 'kill $server $printer' EXIT
sleep 1
"$@"
