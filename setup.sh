#!/usr/bin/env bash
# Debian, como root: instala MariaDB y Mono, arranca MariaDB, carga db/schema.sql
# y crea la cuenta ws/ws en 127.0.0.1. Se puede correr más de una vez.
set -e
cd "$(dirname "$0")"
pkgs="mariadb-server mono-runtime libmono-system-data4.0-cil libmono-system-management4.0-cil
  libmono-system-transactions4.0-cil libmono-system-configuration4.0-cil libmono-system-net-http4.0-cil"
if ! dpkg -s $pkgs >/dev/null 2>&1; then
  apt-get update -q
  DEBIAN_FRONTEND=noninteractive apt-get install -y -q $pkgs
fi
service mariadb start
mysql < db/schema.sql
mysql -e "CREATE USER IF NOT EXISTS 'ws'@'127.0.0.1' IDENTIFIED BY 'ws'; GRANT ALL ON fss1.* TO 'ws'@'127.0.0.1';"
