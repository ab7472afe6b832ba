#!/bin/sh
# Local stand-in for Google Drive, pCloud, the National Weather Service and the licence beacon.
# Usage (as root): stubs/start.sh <data folder>
# Builds the stand-in, makes a local CA and a server certificate for the real host names, adds the
# CA to the system trust store, maps the host names to 127.0.0.1 in /etc/hosts and starts the
# server on 127.0.0.1:443 in the background. stubs/stop.sh undoes all of it.
set -eu
here=$(cd "$(dirname "$0")" && pwd)
state=${SIGNAGE_STUBS_STATE:-/var/lib/signage-stubs}
data=$(cd "${1:?usage: start.sh <data folder>}" && pwd)
if [ -f "$state/pid" ] && kill -0 "$(cat "$state/pid")" 2>/dev/null; then
    echo "stand-in already running (pid $(cat "$state/pid")); run stubs/stop.sh first" >&2
    exit 1
fi
mkdir -p "$state"
cd "$state"

dotnet build "$here/Signage.Stubs.csproj" -c Release -o "$state/bin" -nologo -v q >build.log || { cat build.log >&2; exit 1; }
hosts=$(dotnet bin/Signage.Stubs.dll --hosts)

openssl req -x509 -newkey rsa:2048 -nodes -days 30 -subj "/CN=Signage local stand-in CA" \
    -keyout ca.key -out ca.crt 2>/dev/null
openssl req -newkey rsa:2048 -nodes -subj "/CN=Signage local stand-in" -keyout server.key -out server.csr 2>/dev/null
san=$(printf 'DNS:%s,' $hosts)
printf 'subjectAltName=%s\nbasicConstraints=CA:FALSE\nextendedKeyUsage=serverAuth\n' "${san%,}" >server.ext
openssl x509 -req -in server.csr -CA ca.crt -CAkey ca.key -CAcreateserial -days 30 -extfile server.ext -out server.crt 2>/dev/null
cp ca.crt /usr/local/share/ca-certificates/signage-stubs-ca.crt
update-ca-certificates >/dev/null 2>&1

# /etc/hosts may be a mount point, so it is rewritten in place rather than replaced.
{ sed '/^# signage-stubs begin/,/^# signage-stubs end/d' /etc/hosts
  echo "# signage-stubs begin"
  for h in $hosts; do echo "127.0.0.1 $h"; done
  echo "# signage-stubs end"; } >hosts.new
cat hosts.new >/etc/hosts

nohup dotnet bin/Signage.Stubs.dll "$data" server.crt server.key >server.log 2>&1 &
echo $! >pid
for _ in $(seq 50); do
    curl -s -o /dev/null https://api.weather.gov/ && { echo "stand-in serving $data (pid $(cat pid), log $state/server.log)"; exit 0; }
    sleep 0.2
done
echo "stand-in did not answer; see $state/server.log" >&2
exit 1
