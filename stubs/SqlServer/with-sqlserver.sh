#!/bin/bash
# Stand-in for SQL Server for this project's tests and start script, not part of the product.
# Usage: with-sqlserver.sh COMMAND [ARGS...]: starts PostgreSQL 15, recreates the database mdc from
# schema.sql, starts the TDS stand-in (built before by dotnet build) on 127.0.0.1:${MDC_SQL_PORT:-14330},
# runs COMMAND with MDC_SQL_PORT and MDC_SQL_CONNECTION exported, then ends the stand-in.
# Exits with COMMAND's exit code.
set -e
here=$(cd "$(dirname "$0")" && pwd)
[ $# -gt 0 ] || { echo "usage: $0 COMMAND [ARGS...]" >&2; exit 2; }
dll=$(ls "$here"/bin/*/net10.0/SqlServer.dll 2>/dev/null | head -n 1)
[ -n "$dll" ] || { echo "$0: build $here/SqlServer.csproj first" >&2; exit 1; }
export MDC_SQL_PORT=${MDC_SQL_PORT:-14330}
export MDC_SQL_CONNECTION="Data Source=127.0.0.1,$MDC_SQL_PORT;Initial Catalog=mdc;User ID=mdc;Password=mdc"
if (exec 3<>/dev/tcp/127.0.0.1/$MDC_SQL_PORT) 2>/dev/null; then
    echo "$0: port $MDC_SQL_PORT is already in use" >&2; exit 1
fi

pg_ctlcluster 15 main status >/dev/null 2>&1 || pg_ctlcluster 15 main start
if [ "$(id -u)" = 0 ]; then su postgres -c "createuser -s root" 2>/dev/null || true; fi
dropdb --if-exists --force mdc 2>/dev/null || true
createdb mdc
psql -q -v ON_ERROR_STOP=1 -d mdc -f "$here/schema.sql"

dotnet "$dll" "$MDC_SQL_PORT" "Host=/var/run/postgresql;Database=mdc;Username=$(id -un)" &
pid=$!
trap 'kill $cmd $pid 2>/dev/null; wait' EXIT
until (exec 3<>/dev/tcp/127.0.0.1/$MDC_SQL_PORT) 2>/dev/null; do
    kill -0 $pid 2>/dev/null || { echo "$0: the stand-in did not start" >&2; exit 1; }
    sleep 0.1
done
# The command runs in the background so that INT and TERM end it and the stand-in at once.
"$@" <&0 &
cmd=$!
trap 'exit 130' INT
trap 'exit 143' TERM
set +e
wait $cmd
