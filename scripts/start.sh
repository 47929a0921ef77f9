#!/usr/bin/env bash
# Starts the web application as a user would try it: PostgreSQL, the private network stand-in,
# and the application (published to run/app) on http://127.0.0.1:5080, logging to run/app/logs.
# On the first start a PostInstall.ini points it at the stand-in. Stop with scripts/start.sh stop.
set -eu
cd "$(dirname "$0")/.."
export PGPORT=${PGPORT:-55432}
export SSL_CERT_FILE=$PWD/run/standin/trusted.pem
APP=$PWD/run/app
DB="Host=127.0.0.1;Port=$PGPORT;Username=postgres;Database=${ELTENOR_DB:-eltenor}"
if [ "${1:-}" = stop ]; then
  [ -f run/app.pid ] && kill "$(cat run/app.pid)" 2>/dev/null || true; rm -f run/app.pid
  scripts/standin.sh stop; scripts/postgres.sh stop; exit 0
fi
scripts/postgres.sh start
scripts/standin.sh start
dotnet publish ELTENOR/ELTENOR.csproj -c Release -o "$APP" -v quiet -nologo
mkdir -p run/data
if [ ! -f run/installed ]; then
  cat > "$APP/PostInstall.ini" <<INI
InstallType=INSTALL
DropDirectory=$PWD/run/data/drop
PickupDirectory=$PWD/run/data/pickup
WorkingDirectory=$PWD/run/data/working
CentralServerId=atlas
PrivateNetworkDomain=nimbus.test:5443
SharedServiceTokenClientId=shared-client-id
SharedServiceTokenSecret=shared-client-secret
Environment=Production
EnableRulesEngine=true
INI
  touch run/installed
fi
cd "$APP"
nohup dotnet ELTENOR.dll --ConnectionStrings:DefaultConnection="$DB" --Url=http://127.0.0.1:5080 \
  --WanIPLookupUrl=https://atlas.nimbus.test:5443/wanip --CloudflaredPath="$PWD/../../stubs/cloudflared/cloudflared" "$@" > run.log 2>&1 &
echo $! > ../app.pid
for _ in $(seq 120); do
  curl -sf -o /dev/null http://127.0.0.1:5080/swagger/v1/swagger.json && break
  sleep 0.5
done
# This endpoint's own host, for the tunnel and Access sign-in
ID=$(psql -h 127.0.0.1 -p "$PGPORT" -U postgres -d "${ELTENOR_DB:-eltenor}" -Atc "SELECT \"Value\" FROM \"Settings\" WHERE \"Key\" = 'EndpointId'")
../../scripts/standin.sh map "$ID"
echo "ELTENOR runs on http://127.0.0.1:5080 (endpoint $ID); log: run/app/run.log"
