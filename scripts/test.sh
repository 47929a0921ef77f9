#!/usr/bin/env bash
# Builds and runs the tests: starts PostgreSQL and the private network stand-in, runs every test
# of the solution, then stops both.
set -eu
cd "$(dirname "$0")/.."
export PGPORT=${PGPORT:-55432}
export ELTENOR_TEST_PG="Host=127.0.0.1;Port=$PGPORT;Username=postgres"
export SSL_CERT_FILE=$PWD/run/standin/trusted.pem
scripts/postgres.sh start
trap 'scripts/standin.sh stop; scripts/postgres.sh stop' EXIT
scripts/standin.sh start
dotnet test ELTENOR.sln "$@"
