#!/usr/bin/env bash
# Installs Debian's PostgreSQL when it is missing, starts it on 127.0.0.1:5432 and creates the database
# nortero (user nortero, password nortero) anew from src/schema.sql. Runs as root.
set -euo pipefail
cd "$(dirname "$0")"
if [ -z "$(ls /usr/lib/postgresql/*/bin/postgres 2>/dev/null)" ]; then
  apt-get update -q && DEBIAN_FRONTEND=noninteractive apt-get install -y -q postgresql
fi
v=$(ls /usr/lib/postgresql | sort -n | tail -1)
pg_lsclusters -h | grep -q "^$v main " || pg_createcluster "$v" main -p 5432 -- --auth-local=peer
pg_ctlcluster "$v" main status >/dev/null 2>&1 || pg_ctlcluster "$v" main start
sql() { runuser -u postgres -- psql -p 5432 -qAt -v ON_ERROR_STOP=1 "$@"; }
[ "$(sql -c "SELECT 1 FROM pg_roles WHERE rolname = 'nortero'")" = 1 ] || sql -c "CREATE ROLE nortero LOGIN PASSWORD 'nortero'"
sql -c "DROP DATABASE IF EXISTS nortero WITH (FORCE)" -c "CREATE DATABASE nortero OWNER nortero"
PGPASSWORD=nortero psql -h 127.0.0.1 -p 5432 -U nortero -d nortero -qAt -v ON_ERROR_STOP=1 -f src/schema.sql
