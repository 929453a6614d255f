#!/bin/bash
# Stand-in for Kaseya VSA's database server: starts Debian's PostgreSQL 15 (cluster 15/main on 127.0.0.1:5432) and
# creates role and database ksubscribers (password ksubscribers) with Kaseya's objects (kaseya.sql) and the plug-in's
# schema (003_Webpages/Database/solveren.sql) when they are missing (database name: DB_NAME, default ksubscribers). --reset drops and recreates the database.
set -e
here="$(cd "$(dirname "${BASH_SOURCE[0]}")" && pwd)"
root="$(cd "$here/../.." && pwd)"
ver=15 cluster=main db=${DB_NAME:-ksubscribers}

as_postgres() {
  (cd / && if [ "$(id -u)" = 0 ]; then runuser -u postgres -- "$@"; elif [ "$(id -un)" = postgres ]; then "$@"; else sudo -u postgres "$@"; fi)
}
run_root() { if [ "$(id -u)" = 0 ]; then "$@"; else sudo "$@"; fi; }

if ! pg_lsclusters -h | awk '{print $1"/"$2}' | grep -qx "$ver/$cluster"; then
  run_root pg_createcluster "$ver" "$cluster" -p 5432 -- --auth-local=peer --auth-host=scram-sha-256
fi
if ! pg_lsclusters -h | awk -v c="$ver/$cluster" '$1"/"$2==c {print $4}' | grep -qx online; then
  run_root pg_ctlcluster "$ver" "$cluster" start
fi
for i in $(seq 1 30); do pg_isready -q -h 127.0.0.1 -p 5432 && break; sleep 1; done

psql_admin() { as_postgres psql -p 5432 -v ON_ERROR_STOP=1 -qAtX "$@"; }
export PGPASSWORD=ksubscribers
psql_ks() { psql -h 127.0.0.1 -p 5432 -U ksubscribers -d "$db" -v ON_ERROR_STOP=1 -qX "$@"; }

if [ "$(psql_admin -c "SELECT 1 FROM pg_roles WHERE rolname = 'ksubscribers'")" != 1 ]; then
  psql_admin -c "CREATE ROLE ksubscribers LOGIN PASSWORD 'ksubscribers'"
fi
if [ "$1" = --reset ]; then
  psql_admin -c "DROP DATABASE IF EXISTS $db WITH (FORCE)"
fi
if [ "$(psql_admin -c "SELECT 1 FROM pg_database WHERE datname = '$db'")" != 1 ]; then
  psql_admin -c "CREATE DATABASE $db OWNER ksubscribers"
fi
if [ "$(psql_ks -At -c "SELECT 1 FROM pg_namespace WHERE nspname = 'dbo'")" != 1 ]; then
  psql_ks -1 -f "$here/kaseya.sql"
fi
if [ -f "$root/003_Webpages/Database/solveren.sql" ] &&
   [ "$(psql_ks -At -c "SELECT 1 FROM pg_namespace WHERE nspname = 'solveren'")" != 1 ]; then
  psql_ks -1 -f "$root/003_Webpages/Database/solveren.sql"
fi
echo "PostgreSQL up: Host=127.0.0.1;Port=5432;Database=$db;Username=ksubscribers;Password=ksubscribers"
