#!/bin/bash
# Starts the MDC Web Service on this machine as its users run it (after ./test.sh or dotnet build):
# PostgreSQL and the SQL Server stand-in, then MdcWebApiService.exe in the foreground under mono-service,
# with HKLM\SOFTWARE\Predator\Paths pointing (through Mono's file registry) at a run folder that holds
# "MDC Web Service\MdcWebApi.config" and the static client folder "MDC Web Service\Apps\MDC Executive".
# Settings: MDC_WEB_PORT (8080), MDC_AUTH_MODE (none, windows or predator; none), MDC_RUN_DIR (./run).
# Ctrl-C ends the service (OnStop stops the server) and the stand-in.
set -e
cd "$(dirname "$0")"
if [ -z "$MDC_SQL_CONNECTION" ]; then
    exec stubs/SqlServer/with-sqlserver.sh "$0" "$@"
fi
RUN=${MDC_RUN_DIR:-$PWD/run}
BIN=$PWD/src/MdcWebApiService/bin/Debug/net48
REG=$RUN/registry/LocalMachine/software/predator/paths
mkdir -p "$REG" "$RUN/MDC Web Service\\Apps\\MDC Executive"
echo "<values><value name=\"\" type=\"string\">$RUN/</value></values>" > "$REG/values.xml"
sed -e "s|\"WebApiPort\" value=\"[^\"]*\"|\"WebApiPort\" value=\"${MDC_WEB_PORT:-8080}\"|" \
    -e "s|\"WebApiAuthMode\" value=\"[^\"]*\"|\"WebApiAuthMode\" value=\"${MDC_AUTH_MODE:-none}\"|" \
    -e "s|connectionString=\"[^\"]*\"|connectionString=\"$MDC_SQL_CONNECTION\"|" \
    "$BIN/MdcWebApi.config.blank" > "$RUN/MDC Web Service\\MdcWebApi.config"
# mono-service says through syslog whether the service started, and why not: without a syslog daemon,
# print it here until mono-service ends
if [ ! -S /dev/log ]; then
    python3 -c 'import os, re, socket
log = socket.socket(socket.AF_UNIX, socket.SOCK_DGRAM); log.bind("/dev/log"); log.settimeout(1); parent = os.getppid()
while os.getppid() == parent:
    try: print(re.sub(r"^<\d+>", "", log.recv(65536).decode(errors="replace")), flush=True)
    except socket.timeout: pass
os.remove("/dev/log")' &
fi
MONO_REGISTRY_PATH=$RUN/registry exec mono-service --no-daemon -d:"$BIN" "$BIN/MdcWebApiService.exe"
