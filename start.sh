#!/usr/bin/env bash
# Runs one command of the example host: ./start.sh COMMAND TYPE ARGS...
set -euo pipefail
cd "$(dirname "$0")"
. sql/db.sh
db_up
if [ -z "$(psql -h /var/run/postgresql -XAtqc "SELECT 1 FROM pg_database WHERE datname = 'program'" postgres)" ]; then
	db_create program >&2
fi
exec dotnet run --project example -- "$@"
