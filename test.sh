#!/usr/bin/env bash
# Recreates the test database from sql/ and runs the tests.
set -euo pipefail
cd "$(dirname "$0")"
. sql/db.sh
db_up
dropdb -h /var/run/postgresql --if-exists program_test
db_create program_test
export PROGRAM_DB="Host=/var/run/postgresql;Database=program_test"
dotnet test tests "$@"
