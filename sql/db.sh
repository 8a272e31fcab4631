# Sourced by test.sh and start.sh: starts PostgreSQL if it is down and makes a login role for
# the user running the script; db_create NAME makes database NAME from schema.sql.
as_postgres() {
	if [ "$(id -u)" = 0 ]; then runuser -u postgres -- "$@"; else sudo -u postgres "$@"; fi
}

db_up() {
	if ! pg_lsclusters -h 15 main | grep -q online; then
		as_postgres pg_ctlcluster 15 main start
	fi
	if ! psql -h /var/run/postgresql -d postgres -Xqc '' 2>/dev/null; then
		as_postgres createuser --createdb "$(id -un)"
	fi
}

db_create() {
	createdb -h /var/run/postgresql "$1"
	psql -h /var/run/postgresql -XqAt -v ON_ERROR_STOP=1 -d "$1" -f "$(dirname "${BASH_SOURCE[0]}")/schema.sql"
}
