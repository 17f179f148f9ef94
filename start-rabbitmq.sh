#!/usr/bin/env bash
# Starts the RabbitMQ server when it is not running, and waits until it answers.
if ! rabbitmqctl -q status >/dev/null 2>&1; then
  service rabbitmq-server start
  for _ in $(seq 60); do rabbitmqctl -q status >/dev/null 2>&1 && break; sleep 2; done
fi
