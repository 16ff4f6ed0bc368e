#!/usr/bin/env bash
# Installs (when missing) and starts PostgreSQL, MariaDB and Redis on 127.0.0.1 with a test
# database and user, builds and starts the MongoDB stand-in (stubs/MongoStub), then prints the
# connection strings that the tests read.
set -euo pipefail
export DEBIAN_FRONTEND=noninteractive
# a download that fails once (package mirror, NuGet) is tried once more
twice() { "$@" || { sleep 5; "$@"; }; }
need=()
# the server itself: a PostgreSQL client alone brings /usr/lib/postgresql/N but no bin/postgres
compgen -G '/usr/lib/postgresql/*/bin/postgres' >/dev/null || need+=(postgresql)
command -v mariadbd >/dev/null || need+=(mariadb-server)
command -v redis-server >/dev/null || need+=(redis-server)
if [ ${#need[@]} -gt 0 ]; then
   twice apt-get update -qq --allow-releaseinfo-change >&2
   twice apt-get install -y -qq "${need[@]}" >&2
fi

# PostgreSQL
PGV=$(ls /usr/lib/postgresql/*/bin/postgres | sort -V | tail -1 | cut -d/ -f5)
pg_lsclusters -h | awk '{print $1" "$2}' | grep -qx "$PGV main" || pg_createcluster "$PGV" main >&2
# a machine restored from a snapshot keeps a stopped server's lock files, whose pids may now be taken
if ! su postgres -c "pg_isready -q -h 127.0.0.1"; then
   rm -f /var/run/postgresql/.s.PGSQL.*.lock "/var/lib/postgresql/$PGV/main/postmaster.pid"
   pg_ctlcluster "$PGV" main start >&2
fi
for i in $(seq 30); do su postgres -c "pg_isready -q -h 127.0.0.1" && break; sleep 1; done
su postgres -c "psql -qtc \"SELECT 1 FROM pg_roles WHERE rolname='dbutil'\"" | grep -q 1 \
   || su postgres -c "psql -qc \"CREATE ROLE dbutil LOGIN PASSWORD 'dbutil'\"" >&2
su postgres -c "psql -qtc \"SELECT 1 FROM pg_database WHERE datname='dbutil_test'\"" | grep -q 1 \
   || su postgres -c "createdb -O dbutil dbutil_test" >&2

# MariaDB
mkdir -p /run/mysqld && chown mysql:mysql /run/mysqld
if ! mysqladmin ping --silent >/dev/null 2>&1; then
   (mysqld_safe --bind-address=127.0.0.1 >/dev/null 2>&1 &)
   for i in $(seq 30); do mysqladmin ping --silent >/dev/null 2>&1 && break; sleep 1; done
fi
mysql -uroot -e "CREATE DATABASE IF NOT EXISTS dbutil_test;
   CREATE USER IF NOT EXISTS 'dbutil'@'127.0.0.1' IDENTIFIED BY 'dbutil';
   CREATE USER IF NOT EXISTS 'dbutil'@'localhost' IDENTIFIED BY 'dbutil';
   GRANT ALL ON dbutil_test.* TO 'dbutil'@'127.0.0.1';
   GRANT ALL ON dbutil_test.* TO 'dbutil'@'localhost';" >&2

# Redis
redis-cli -h 127.0.0.1 ping >/dev/null 2>&1 || redis-server --bind 127.0.0.1 --port 6379 --daemonize yes --save '' --dir /tmp >&2

# MongoDB stand-in
mongo_up() { (exec 3<>/dev/tcp/127.0.0.1/27017) 2>/dev/null; }
if ! mongo_up; then
   stub="$(dirname "$0")/../stubs/MongoStub"
   twice dotnet build "$stub" -nologo -v q -c Release >&2
   (setsid dotnet "$stub/bin/Release/net10.0/MongoStub.dll" 27017 >/dev/null 2>&1 &)
   for i in $(seq 30); do mongo_up && break; sleep 1; done
fi

echo "export DBUTIL_TEST_PG='Host=127.0.0.1;Port=5432;Database=dbutil_test;Username=dbutil;Password=dbutil'"
echo "export DBUTIL_TEST_MYSQL='Server=127.0.0.1;Port=3306;Database=dbutil_test;User ID=dbutil;Password=dbutil'"
echo "export DBUTIL_TEST_REDIS='127.0.0.1:6379'"
echo "export DBUTIL_TEST_MONGO='mongodb://127.0.0.1:27017'"
