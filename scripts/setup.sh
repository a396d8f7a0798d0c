#!/bin/bash
# Installs and starts what PelraLin needs on this machine (Mono, Firebird), sets SYSDBA's
# password to the one src/App.config holds, and creates a database from db/schema.sql when it
# is absent: scripts/setup.sh [database file]
set -e
cd "$(dirname "$0")/.."
PASSWORD=$(sed -n 's/.*key="DatabasePassword" value="\([^"]*\)".*/\1/p' src/App.config)
if ! command -v mono >/dev/null || ! command -v isql-fb >/dev/null || ! command -v csharp >/dev/null; then
    apt-get update
    DEBIAN_FRONTEND=noninteractive apt-get install -y mono-complete firebird3.0-server
fi
if ! /etc/init.d/firebird3.0 status >/dev/null 2>&1; then
    /etc/init.d/firebird3.0 start
    sleep 2
fi
if ! gsec -user SYSDBA -password "$PASSWORD" -display >/dev/null 2>&1; then
    OLD=$(sed -n 's/^ISC_PASSWORD="\?\([^"]*\)"\?/\1/p' /etc/firebird/3.0/SYSDBA.password)
    gsec -user SYSDBA -password "$OLD" -modify SYSDBA -pw "$PASSWORD"
    sed -i "s/^ISC_PASSWORD=.*/ISC_PASSWORD=\"$PASSWORD\"/" /etc/firebird/3.0/SYSDBA.password
fi
DB=${1:-/var/lib/firebird/3.0/data/pelralin.fdb}
if [ ! -f "$DB" ]; then
    echo "create database 'localhost:$DB' user 'SYSDBA' password '$PASSWORD';" | isql-fb -q
    # The sample HI settings name the HI stand-in's directory file inside this checkout.
    sed "s|@REPO@|$PWD|g" db/schema.sql > /tmp/pelralin-schema.sql
    isql-fb -q -bail -user SYSDBA -password "$PASSWORD" "localhost:$DB" -i /tmp/pelralin-schema.sql
fi
