#!/bin/sh
# Local stand-in for Google Drive, pCloud, the National Weather Service and the licence beacon.
# Usage (as root): stubs/stop.sh — stops the server start.sh started, removes its /etc/hosts lines
# and takes its CA out of the system trust store (rebuilt with --fresh so no stale links stay).
set -eu
state=${SIGNAGE_STUBS_STATE:-/var/lib/signage-stubs}
if [ -f "$state/pid" ]; then
    kill "$(cat "$state/pid")" 2>/dev/null || true
    rm -f "$state/pid"
fi
if grep -q '^# signage-stubs begin' /etc/hosts; then
    sed '/^# signage-stubs begin/,/^# signage-stubs end/d' /etc/hosts >"$state/hosts.new"
    cat "$state/hosts.new" >/etc/hosts
fi
rm -f /usr/local/share/ca-certificates/signage-stubs-ca.crt
update-ca-certificates --fresh >/dev/null 2>&1
echo "stand-in stopped"
