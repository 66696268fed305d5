#!/usr/bin/env bash
# Installs MariaDB (stand-in for the MySQL server) when missing, starts it in the background
# and creates the schemas from db/*.sql: the user schema (default User_001), the auth schema
# BBT and the data schema BBT_DATA. Idempotent.
# Usage: bash scripts/db.sh [extra user schema ...]
set -euo pipefail
cd "$(dirname "$0")/.."

if ! command -v mariadbd >/dev/null 2>&1; then
    apt-get update -qq
    DEBIAN_FRONTEND=noninteractive apt-get install -y -qq mariadb-server >/dev/null
fi

if ! mariadb-admin ping >/dev/null 2>&1; then
    mkdir -p /run/mysqld && chown mysql:mysql /run/mysqld
    (mysqld_safe >/dev/null 2>&1 &)
    for _ in $(seq 1 60); do
        mariadb-admin ping >/dev/null 2>&1 && break
        sleep 1
    done
fi

# The server's default connection string logs in as root with an empty password over TCP.
mariadb -e "ALTER USER 'root'@'localhost' IDENTIFIED VIA mysql_native_password USING PASSWORD('') OR unix_socket;"

create_schema() { # name sql-file
    mariadb -e "CREATE DATABASE IF NOT EXISTS \`$1\` CHARACTER SET utf8mb4;"
    mariadb "$1" < "$2"
}

create_schema BBT db/auth_schema.sql
create_schema BBT_DATA db/data_schema.sql
for schema in User_001 "$@"; do
    create_schema "$schema" db/user_schema.sql
done
echo "MariaDB ready (schemas BBT, BBT_DATA, User_001 $*)"
