#!/bin/bash
# Stand-in for the SQL Server that holds the "Authorization" database: starts a private MariaDB in
# MSSQL mode on 127.0.0.1:3307 (data under .db/ in the repo), creates the database "pap" and loads
# src/Database/schema.sql into it. When the server already runs, it only loads the schema again.
# The host connects with: Server=127.0.0.1;Port=3307;Database=pap;User ID=root;Password=;
set -e
ROOT=$(cd "$(dirname "$0")/../.." && pwd)
D="$ROOT/.db"
DATA="$D/data"
SOCK="$D/mariadb.sock"
OPTS="--no-defaults --user=root --datadir=$DATA --lower-case-table-names=1 --character-set-server=utf8mb4 --collation-server=utf8mb4_unicode_ci"

ping() { mariadb-admin --no-defaults --socket="$SOCK" -uroot ping >/dev/null 2>&1; }

if ! ping; then
	mkdir -p "$D"
	if [ ! -d "$DATA/mysql" ]; then
		mariadb-install-db $OPTS --auth-root-authentication-method=normal --skip-test-db >"$D/install.log" 2>&1
	fi
	nohup mariadbd $OPTS --socket="$SOCK" --pid-file="$D/mariadb.pid" --port=3307 --bind-address=127.0.0.1 \
		--sql-mode=MSSQL >"$D/mariadb.log" 2>&1 &
	for i in $(seq 1 60); do
		ping && break
		sleep 0.5
	done
	ping || { cat "$D/mariadb.log"; exit 1; }
fi

mariadb --no-defaults --socket="$SOCK" -uroot -e "CREATE DATABASE IF NOT EXISTS pap"
mariadb --no-defaults --socket="$SOCK" -uroot pap <"$ROOT/src/Database/schema.sql"
echo "MariaDB ready on 127.0.0.1:3307, database pap"
