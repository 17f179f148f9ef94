#!/usr/bin/env bash
# Runs the example against the stand-in server: starts the RabbitMQ server when it is not running,
# the stand-in in the background, gives the terminal a task, runs the example, then stops the stand-in.
set -euo pipefail
cd "$(dirname "$0")/.."
port=${PORT:-5341}
bash start-rabbitmq.sh
dotnet build stubs/TerminalServer/TerminalServer.csproj -v q -nologo
dotnet build examples/Example.csproj -v q -nologo
mono stubs/TerminalServer/bin/Debug/net48/TerminalServer.exe port=$port location.city=Springfield location.country=Utopia location.lat=52.52 location.lon=13.4 &
server=$!
trap 'kill $server' EXIT
sleep 2
device=$(cat /proc/sys/kernel/random/uuid)
curl -s -H "Authorization: Bearer run" -X POST -d '{"method":"say","payload":{"text":"hi"}}' \
  "http://127.0.0.1:$port/api/v1/terminals/$device/tasks"; echo
http_proxy=http://127.0.0.1:$port no_proxy=127.0.0.1,localhost \
  mono examples/bin/Debug/net48/Example.exe "http://127.0.0.1:$port" "$device" "${WAIT:-5}"
curl -s -H "Authorization: Bearer run" "http://127.0.0.1:$port/api/v1/terminals/$device"; echo
