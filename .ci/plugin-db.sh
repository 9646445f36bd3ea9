#!/usr/bin/env bash
# MariaDB on loopback as the plug-in's web database (MySQL): installs, starts, creates the database, user and
# tables from the TargetConnString of the stand-in host's settings file, and exports SYNC_HOST_SETTINGS.
# Idempotent; runs as root; meant to be sourced by .ci/run (or run on its own). Its shell options stay in its own run.

plugin_db() {
  local - root settings conn db user pass i
  set -euo pipefail
  root=$(cd "$(dirname "${BASH_SOURCE[0]}")/.." && pwd)
  settings=${SYNC_HOST_SETTINGS:-$root/examples/PluginHost/sync.settings}
  conn=$(sed -n 's/^TargetConnString=//p' "$settings")
  val() { tr ';' '\n' <<<"$conn" | sed -n "s/^ *$1 *= *//Ip" | head -n1; }
  db=$(val Database) user=$(val 'User ID') pass=$(val Password)

  if ! command -v mariadbd >/dev/null; then
    export DEBIAN_FRONTEND=noninteractive
    ls /var/lib/apt/lists/*_Packages* >/dev/null 2>&1 || apt-get update
    apt-get install -y -q -o DPkg::Lock::Timeout=600 mariadb-server \
      || { apt-get update && apt-get install -y -q -o DPkg::Lock::Timeout=600 mariadb-server; }
  fi

  if ! mariadb-admin ping --silent >/dev/null 2>&1; then
    install -d -o mysql -g mysql /run/mysqld
    [ -d /var/lib/mysql/mysql ] || mariadb-install-db --user=mysql --datadir=/var/lib/mysql >/dev/null
    setsid nohup mariadbd --user=mysql --bind-address=127.0.0.1 --port=3306 >/var/log/plugin-db.log 2>&1 < /dev/null &
    for i in $(seq 60); do mariadb-admin ping --silent >/dev/null 2>&1 && break; sleep 0.5; done
    mariadb-admin ping --silent >/dev/null || { cat /var/log/plugin-db.log >&2; return 1; }
  fi

  # mysql_native_password: the plug-in MySql.Data authenticates with against MariaDB.
  mariadb --protocol=socket -u root <<SQL
CREATE DATABASE IF NOT EXISTS \`$db\`;
CREATE USER IF NOT EXISTS '$user'@'localhost' IDENTIFIED VIA mysql_native_password USING PASSWORD('$pass');
CREATE USER IF NOT EXISTS '$user'@'127.0.0.1' IDENTIFIED VIA mysql_native_password USING PASSWORD('$pass');
GRANT ALL ON \`$db\`.* TO '$user'@'localhost', '$user'@'127.0.0.1';
USE \`$db\`;
CREATE TABLE IF NOT EXISTS reconciliation (id INT AUTO_INCREMENT PRIMARY KEY, query_status INT);
CREATE TABLE IF NOT EXISTS x_reconciliation_content (customer_id VARCHAR(64), bill_date VARCHAR(32),
  bill_code VARCHAR(64), amount DECIMAL(18,4), reconciliation_id INT);
CREATE TABLE IF NOT EXISTS x_reconciliation_total (reconciliation_id INT, dQty DECIMAL(18,4), dTotal DECIMAL(18,4));
SQL
  export SYNC_HOST_SETTINGS=$settings
}

plugin_db
unset -f plugin_db val
