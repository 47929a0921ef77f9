#!/usr/bin/env bash
# Starts (or stops) a PostgreSQL cluster of this checkout's own on PGPORT (default 55432),
# run as user postgres with trust on 127.0.0.1; prints nothing but pg_ctl's own lines.
set -eu
PGPORT=${PGPORT:-55432}
PGDATA=${PGDATA:-/tmp/eltenor-pg-$PGPORT}
BIN=$(ls -d /usr/lib/postgresql/*/bin 2>/dev/null | tail -n 1)
if [ -z "$BIN" ]; then
  apt-get update -qq && DEBIAN_FRONTEND=noninteractive apt-get install -y -qq postgresql >/dev/null
  BIN=$(ls -d /usr/lib/postgresql/*/bin | tail -n 1)
fi
case "${1:-start}" in
  start)
    if [ ! -f "$PGDATA/PG_VERSION" ]; then
      mkdir -p "$PGDATA" && chown postgres "$PGDATA"
      su postgres -c "$BIN/initdb -D $PGDATA -A trust -U postgres" >/dev/null
    fi
    su postgres -c "$BIN/pg_ctl -D $PGDATA status" >/dev/null && exit 0
    su postgres -c "$BIN/pg_ctl -D $PGDATA -o '-p $PGPORT -k /tmp -c listen_addresses=127.0.0.1 -c max_connections=300' -l $PGDATA/log -w start" ;;
  stop)
    su postgres -c "$BIN/pg_ctl -D $PGDATA -m fast -w stop" ;;
esac
