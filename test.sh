#!/usr/bin/env bash
# Builds the solution and runs all its tests; starts the RabbitMQ server first when it is not running.
set -euo pipefail
cd "$(dirname "$0")"
bash start-rabbitmq.sh
dotnet test Libraries.slnx
