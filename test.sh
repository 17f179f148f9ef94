#!/usr/bin/env bash
# Builds the solution and runs all its tests; starts the RabbitMQ server first when it is not running.
set -euo pipefail
cd "$(dirname "$0")"
if ! rabbitmqctl -q status >/dev/null 2>&1; then
  service rabbitmq-server start
  for _ in $(seq 60); do rabbitmqctl -q status >/dev/null 2>&1 && break; sleep 2; done
fi
dotnet test Libraries.slnx
