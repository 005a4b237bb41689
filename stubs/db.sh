#!/usr/bin/env bash
# Stand-in for Optima's SQL Server: installs MariaDB if missing, starts it, creates the company and
# configuration databases and the user named in src/App.config, and loads stubs/optima.sql.
set -eu
here=$(cd "$(dirname "$0")" && pwd)
cfg="$here/../src/App.config"
val() { grep -A1 "name=\"$1\"" "$cfg" | sed -n 's:.*<value>\(.*\)</value>.*:\1:p'; }
command -v mariadbd >/dev/null || { apt-get update && DEBIAN_FRONTEND=noninteractive apt-get install -y mariadb-server; }
mysqladmin ping >/dev/null 2>&1 || service mariadb start >/dev/null
user=$(val SQLUserID); pass=$(val SQLPassword); db=$(val SQLDatabase); confdb=$(val SQLDatabaseConfiguration)
mysql -uroot <<SQL
CREATE DATABASE IF NOT EXISTS \`$db\` CHARACTER SET utf8mb4;
CREATE DATABASE IF NOT EXISTS \`$confdb\` CHARACTER SET utf8mb4;
CREATE USER IF NOT EXISTS '$user'@'localhost' IDENTIFIED BY '$pass';
CREATE USER IF NOT EXISTS '$user'@'127.0.0.1' IDENTIFIED BY '$pass';
GRANT ALL ON \`$db\`.* TO '$user'@'localhost'; GRANT ALL ON \`$confdb\`.* TO '$user'@'localhost';
GRANT ALL ON \`$db\`.* TO '$user'@'127.0.0.1'; GRANT ALL ON \`$confdb\`.* TO '$user'@'127.0.0.1';
SQL
sed -e "s/OPTIMA_COMPANY/\`$db\`/" -e "s/OPTIMA_CONFIG/\`$confdb\`/" "$here/optima.sql" | mysql -uroot
