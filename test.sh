#!/bin/bash
# Installs what is missing (Mono), builds every project and runs all tests,
# with PostgreSQL and the SQL Server stand-in started for them.
set -e
cd "$(dirname "$0")"
if ! command -v mono-service >/dev/null; then
    apt-get update && DEBIAN_FRONTEND=noninteractive apt-get install -y mono-complete
fi
dotnet build MdcWebApi.slnx
stubs/SqlServer/with-sqlserver.sh dotnet test tests/MdcWebApi.Tests --no-build
