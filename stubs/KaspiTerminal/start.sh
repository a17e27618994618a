#!/bin/sh
# Stand-in for the Kaspi POS terminal (a device): makes the network namespace "kaspi" with a veth pair (the till's side
# 10.77.0.1/24 as kaspi0, the terminal's 10.77.0.2/24), a CA and a certificate for terminal.kaspipos.kz, adds the CA
# to Mono's trust store for this user (cert-sync --user), then runs terminal.py there: HTTPS on 10.77.0.2:8080.
# Needs root (ip netns). "start.sh stop" removes the namespace. Files go to ${KASPI_DIR:-/tmp/kaspi-terminal}.
set -e
dir=${KASPI_DIR:-/tmp/kaspi-terminal}
if [ "$1" = stop ]; then ip netns del kaspi 2>/dev/null || true; exit 0; fi
mkdir -p "$dir"
if ! ip netns list | grep -qw kaspi; then
  ip netns add kaspi
  ip link add kaspi0 type veth peer name kaspi1
  ip link set kaspi1 netns kaspi
  ip addr add 10.77.0.1/24 dev kaspi0 && ip link set kaspi0 up
  ip netns exec kaspi ip addr add 10.77.0.2/24 dev kaspi1
  ip netns exec kaspi ip link set kaspi1 up
  ip netns exec kaspi ip link set lo up
fi
if [ ! -f "$dir/terminal.crt" ]; then
  openssl req -x509 -newkey rsa:2048 -nodes -days 365 -subj "/CN=Kaspi terminal stand-in CA" \
    -keyout "$dir/ca.key" -out "$dir/ca.crt" 2>/dev/null
  openssl req -newkey rsa:2048 -nodes -subj "/CN=terminal.kaspipos.kz" -keyout "$dir/terminal.key" -out "$dir/terminal.csr" 2>/dev/null
  printf 'subjectAltName=DNS:terminal.kaspipos.kz\nextendedKeyUsage=serverAuth\n' > "$dir/ext.cnf"
  openssl x509 -req -in "$dir/terminal.csr" -CA "$dir/ca.crt" -CAkey "$dir/ca.key" -CAcreateserial -days 365 \
    -extfile "$dir/ext.cnf" -out "$dir/terminal.crt" 2>/dev/null
fi
# Trusted on every start, so a till run under another HOME, or after the trust store was reset, still accepts it.
cert-sync --user "$dir/ca.crt" >/dev/null
exec ip netns exec kaspi python3 "$(dirname "$0")/terminal.py" 10.77.0.2 "$dir/terminal.crt" "$dir/terminal.key"
