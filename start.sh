#!/usr/bin/env bash
# Runs one command of the example host: ./start.sh COMMAND TYPE ARGS...
set -euo pipefail
cd "$(dirname "$0")"
. sql/db.sh
db_up
if ! psql -h /var/run/postgresql -d program -Xqc '' 2>/dev/null; then
	db_create program >&2
fi
exec dotnet run --project example -- "$@"
