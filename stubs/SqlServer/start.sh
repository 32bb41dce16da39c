#!/usr/bin/env bash
# Stand-in for SQL Server: installs (when missing) and starts PostgreSQL 15, creates the role and
# database qm, loads the catalog views (sys.sql) and the sample database (sample.sql), then builds
# and starts the TDS stand-in in the background. Idempotent; returns once it accepts connections.
# Settings: SQLSERVER_ADDRESS, SQLSERVER_PORT (127.0.0.1, 1433), PGHOST, PGPORT (127.0.0.1, 5432).
set -euo pipefail
cd "$(dirname "$0")"
address=${SQLSERVER_ADDRESS:-127.0.0.1}
port=${SQLSERVER_PORT:-1433}
export PGHOST=${PGHOST:-127.0.0.1} PGPORT=${PGPORT:-5432}

if ! command -v pg_ctlcluster >/dev/null || ! ls /usr/lib/postgresql/*/bin/postgres >/dev/null 2>&1; then
    apt-get update -q
    DEBIAN_FRONTEND=noninteractive apt-get install -y -q postgresql
fi
read -r version cluster _ _ _ datadir _ < <(pg_lsclusters -h | head -n 1)
if ! pg_isready -q -h /var/run/postgresql -p "$PGPORT"; then
    # a machine restored from a snapshot keeps the pid and socket lock files of a server that no longer
    # runs; the numbers they name may belong to other processes now, so they are not asked
    pgrep -x postgres >/dev/null || rm -f "$datadir/postmaster.pid" /var/run/postgresql/.s.PGSQL.*
    pg_ctlcluster "$version" "$cluster" start
fi

as_postgres() { runuser -u postgres -- psql -h /var/run/postgresql -p "$PGPORT" -qtA "$@"; }
[ -n "$(as_postgres -c "SELECT 1 FROM pg_roles WHERE rolname = 'qm'")" ] || as_postgres -c "CREATE ROLE qm LOGIN PASSWORD 'qm'"
[ -n "$(as_postgres -c "SELECT 1 FROM pg_database WHERE datname = 'qm'")" ] || as_postgres -c "CREATE DATABASE qm OWNER qm"
PGPASSWORD=qm psql -U qm -d qm -q -v ON_ERROR_STOP=1 -c "SET client_min_messages = warning" -f sys.sql -f sample.sql

listening() { (exec 3<>"/dev/tcp/$address/$port") 2>/dev/null; }
if ! listening; then
    dotnet build -c Release -o bin/standin -v q -nologo
    nohup dotnet bin/standin/SqlServer.dll "$address" "$port" "$PGHOST" "$PGPORT" >bin/standin.log 2>&1 &
    for _ in $(seq 1 60); do listening && break; sleep 0.5; done
fi
listening || { echo "the SQL Server stand-in did not start: see stubs/SqlServer/bin/standin.log" >&2; exit 1; }
echo "SQL Server stand-in listening on $address:$port"
