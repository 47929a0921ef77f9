#!/usr/bin/env bash
# Starts (or stops) stubs/PrivateNetwork on this machine: a certificate for *.DOMAIN made with
# openssl (the program trusts it through SSL_CERT_FILE=run/standin/trusted.pem, which adds it to
# the system's authorities), the central server
# and the given endpoint identifiers mapped to 127.0.0.1 in /etc/hosts, and the server on PORT.
# Usage: standin.sh start [IDENTIFIER...] | standin.sh map IDENTIFIER... | standin.sh stop
set -eu
cd "$(dirname "$0")/.."
DOMAIN=${STANDIN_DOMAIN:-nimbus.test}
PORT=${STANDIN_PORT:-5443}
DIR=run/standin
mkdir -p "$DIR"
map() {
  for name in "$@"; do
    grep -q " $name.$DOMAIN\$" /etc/hosts || echo "127.0.0.1 $name.$DOMAIN" >> /etc/hosts
  done
}
case "${1:-start}" in
  start)
    shift || true
    if [ ! -f "$DIR/cert.pem" ]; then
      openssl req -x509 -newkey rsa:2048 -nodes -days 30 -subj "/CN=$DOMAIN" \
        -addext "subjectAltName=DNS:$DOMAIN,DNS:*.$DOMAIN" -addext "basicConstraints=critical,CA:TRUE" \
        -keyout "$DIR/key.pem" -out "$DIR/cert.pem" 2>/dev/null
    fi
    # The system's authorities and the stand-in's certificate: what SSL_CERT_FILE points at
    cat /etc/ssl/certs/ca-certificates.crt "$DIR/cert.pem" > "$DIR/trusted.pem" 2>/dev/null || cp "$DIR/cert.pem" "$DIR/trusted.pem"
    # The central server, and the endpoints the tests and the README's tries use
    map atlas 11111111-1111-4111-8111-111111111111 22222222-2222-4222-8222-222222222222 33333333-3333-4333-8333-333333333333 "$@"
    if [ -f "$DIR/pid" ] && kill -0 "$(cat "$DIR/pid")" 2>/dev/null; then exit 0; fi
    nohup python3 stubs/PrivateNetwork/server.py --port "$PORT" --cert "$DIR/cert.pem" --key "$DIR/key.pem" > "$DIR/standin.log" 2>&1 &
    echo $! > "$DIR/pid"
    for _ in $(seq 50); do
      curl -sf --cacert "$DIR/cert.pem" "https://atlas.$DOMAIN:$PORT/Status/" >/dev/null && exit 0
      sleep 0.2
    done
    echo "stand-in did not start"; cat "$DIR/standin.log"; exit 1 ;;
  map)
    shift; map "$@" ;;
  stop)
    [ -f "$DIR/pid" ] && kill "$(cat "$DIR/pid")" 2>/dev/null || true; rm -f "$DIR/pid" ;;
esac
