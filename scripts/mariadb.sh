#!/usr/bin/env bash
# Installs MariaDB from Debian's packages when it is missing, starts it when it is not running,
# then creates the database and user that src/appsettings.json names and loads src/schema.sql.
# Run as root, with no input; running it again changes nothing.
set -euo pipefail
cd "$(dirname "$0")/.."

if ! command -v mariadbd >/dev/null 2>&1 && ! [ -x /usr/sbin/mariadbd ]; then
    apt-get update
    DEBIAN_FRONTEND=noninteractive apt-get install -y mariadb-server
fi

if ! mariadb-admin ping --silent >/dev/null 2>&1; then
    mkdir -p /run/mysqld
    chown mysql:mysql /run/mysqld
    [ -d /var/lib/mysql/mysql ] || mariadb-install-db --user=mysql --datadir=/var/lib/mysql >/dev/null
    nohup mysqld_safe >/dev/null 2>&1 &
    for _ in $(seq 1 60); do
        mariadb-admin ping --silent >/dev/null 2>&1 && break
        sleep 1
    done
    mariadb-admin ping --silent
fi

mariadb -uroot <<'SQL'
CREATE DATABASE IF NOT EXISTS petal CHARACTER SET utf8mb4;
CREATE USER IF NOT EXISTS 'petal'@'localhost' IDENTIFIED BY 'petal';
GRANT ALL PRIVILEGES ON petal.* TO 'petal'@'localhost';
SQL
mariadb -uroot petal < src/schema.sql
