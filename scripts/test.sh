#!/bin/bash
# Builds PelraLin and its tests, makes a new test database from db/schema.sql and runs every test
# under Mono: bash scripts/test.sh
set -e
cd "$(dirname "$0")/.."
DB=/var/lib/firebird/3.0/data/pelralin_test.fdb
rm -f "$DB"
bash scripts/setup.sh "$DB"
dotnet build tests/Tests.csproj -c Release -nologo -v q
PACKAGES=$(dotnet nuget locals global-packages -l | sed 's/^global-packages: //')
export MONO_REGISTRY_PATH=$(mktemp -d) MONO_IOMAP=all PELRALIN_TEST_DB="localhost:$DB"
export PATH="$PWD/stubs:$PATH" SC_SERVICES_DIR=$(mktemp -d)
mono "$PACKAGES/xunit.runner.console/2.9.3/tools/net472/xunit.console.exe" tests/bin/Release/Tests.dll -parallel none -noshadow "$@"
