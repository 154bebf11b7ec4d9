#!/usr/bin/env bash
# Builds, then starts the REST server stand-in on 127.0.0.1:8765 (where the shipped
# sollaDor.config points) and the Excel stand-in with the add-in; stops the server on exit.
set -euo pipefail
cd "$(dirname "$0")/../../.."
for p in stubs/Server/Server.csproj stubs/Excel/Host/Host.csproj; do dotnet build "$p" -nologo -v q; done
export MONO_IOMAP=all
mono stubs/Server/bin/Debug/net48/ServerStandIn.exe --port 8765 & server=$!
trap 'kill $server' EXIT
until (exec 3<>/dev/tcp/127.0.0.1/8765) 2>/dev/null; do sleep 0.2; done
exe=stubs/Excel/Host/bin/Debug/net48/ExcelHost.exe
if [ -n "${DISPLAY:-}" ]; then mono "$exe"; else xvfb-run -a mono "$exe"; fi
