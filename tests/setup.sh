#!/usr/bin/env bash
# Prepares this machine for the test suites (run as root; Debian): Debian and npm packages, a
# test CA trusted by the system and by Mono, and the files the stand-ins start from. Everything
# is made once under $ELRITEC_TEST_ENV (default /tmp/elritec-test-env) and reused.
set -euo pipefail
cd "$(dirname "$0")/.."
ENV_DIR="${ELRITEC_TEST_ENV:-/tmp/elritec-test-env}"
mkdir -p "$ENV_DIR"

if ! command -v node >/dev/null; then
  echo "Node.js is required for the stand-ins under stubs/" >&2
  exit 1
fi

# Test CA: signs the client certificates of the mTLS tests.
if [ ! -f "$ENV_DIR/ca.key" ]; then
  openssl req -x509 -newkey rsa:2048 -nodes -days 365 -subj "/CN=Elritec Gateway Test CA" \
    -addext "basicConstraints=critical,CA:TRUE" -addext "keyUsage=critical,keyCertSign,cRLSign" \
    -keyout "$ENV_DIR/ca.key" -out "$ENV_DIR/ca.crt" 2>/dev/null
fi
if ! cmp -s "$ENV_DIR/ca.crt" /usr/local/share/ca-certificates/elritec-test-ca.crt; then
  cp "$ENV_DIR/ca.crt" /usr/local/share/ca-certificates/elritec-test-ca.crt
  update-ca-certificates >/dev/null
fi
