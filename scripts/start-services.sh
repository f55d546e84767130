#!/usr/bin/env bash
# Installs (when missing) and starts what RestoreMD talks to on this machine:
# rabbitmq-server with plain AMQP on 5672 and TLS on 5671 (certificate from a local CA the machine trusts),
# Azurite (Azure Blob emulator) on 127.0.0.1:10000, and Xvfb on :99 for the UI.
set -euo pipefail

if ! command -v rabbitmq-server >/dev/null || [ ! -f /usr/lib/mono/4.5/Facades/System.Runtime.dll ] || ! command -v Xvfb >/dev/null \
   || [ ! -d /usr/lib/mono/gac/System.Windows.Forms ] || ! command -v openssl >/dev/null; then
  apt-get update -qq
  DEBIAN_FRONTEND=noninteractive apt-get install -y -qq rabbitmq-server mono-runtime mono-devel libmono-system-windows-forms4.0-cil \
    libmono-system-serviceprocess4.0-cil libmono-system-xml-linq4.0-cil xvfb xauth openssl ca-certificates >/dev/null
fi
command -v azurite >/dev/null || npm install -g azurite >/dev/null

TLS=/etc/rabbitmq/tls
if [ ! -f "$TLS/server.pem" ]; then
  mkdir -p "$TLS"
  openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/CN=RestoreMD Test CA" -keyout "$TLS/ca.key" -out "$TLS/ca.pem" 2>/dev/null
  openssl req -newkey rsa:2048 -nodes -subj "/CN=localhost" -keyout "$TLS/server.key" -out "$TLS/server.csr" 2>/dev/null
  printf "subjectAltName=DNS:localhost,IP:127.0.0.1\n" > "$TLS/ext.cnf"
  openssl x509 -req -in "$TLS/server.csr" -CA "$TLS/ca.pem" -CAkey "$TLS/ca.key" -CAcreateserial -days 3650 -extfile "$TLS/ext.cnf" -out "$TLS/server.pem" 2>/dev/null
  chmod 644 "$TLS"/*.pem "$TLS/server.key"
  cp "$TLS/ca.pem" /usr/local/share/ca-certificates/restoremd-test-ca.crt
  update-ca-certificates >/dev/null
fi
cat > /etc/rabbitmq/rabbitmq.conf <<CONF
listeners.tcp.default = 5672
listeners.ssl.default = 5671
ssl_options.cacertfile = $TLS/ca.pem
ssl_options.certfile = $TLS/server.pem
ssl_options.keyfile = $TLS/server.key
ssl_options.verify = verify_none
ssl_options.fail_if_no_peer_cert = false
CONF

if ! rabbitmqctl -q status >/dev/null 2>&1; then
  (service rabbitmq-server start >/dev/null 2>&1) || rabbitmq-server -detached
fi
rabbitmqctl -q await_startup --timeout 120 >/dev/null
if ! (exec 3<>/dev/tcp/127.0.0.1/5671) 2>/dev/null; then
  # started before the TLS configuration was written (e.g. by the package install): restart with it
  rabbitmqctl -q stop >/dev/null 2>&1 || true
  (service rabbitmq-server start >/dev/null 2>&1) || rabbitmq-server -detached
  rabbitmqctl -q await_startup --timeout 120 >/dev/null
fi

if ! (exec 3<>/dev/tcp/127.0.0.1/10000) 2>/dev/null; then
  mkdir -p /tmp/azurite
  nohup azurite-blob --blobHost 127.0.0.1 --blobPort 10000 --location /tmp/azurite --skipApiVersionCheck >/tmp/azurite.log 2>&1 &
  for _ in $(seq 1 60); do (exec 3<>/dev/tcp/127.0.0.1/10000) 2>/dev/null && break; sleep 0.5; done
fi

if ! pgrep -x Xvfb >/dev/null; then
  nohup Xvfb :99 -screen 0 1280x1024x24 >/tmp/xvfb.log 2>&1 &
  sleep 1
fi
echo "services up: rabbitmq 5672/5671, azurite 127.0.0.1:10000, Xvfb :99"
