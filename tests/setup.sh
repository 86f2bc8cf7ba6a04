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

# Azurite's HTTPS certificate for 127.0.0.1, signed by the test CA (the agent accepts only an
# HTTPS Blob container URL).
if [ ! -f "$ENV_DIR/azurite.key" ]; then
  openssl req -newkey rsa:2048 -nodes -subj "/CN=127.0.0.1" -keyout "$ENV_DIR/azurite.key" -out "$ENV_DIR/azurite.csr" 2>/dev/null
  printf 'subjectAltName=IP:127.0.0.1,DNS:localhost\nextendedKeyUsage=serverAuth\n' > "$ENV_DIR/azurite.ext"
  openssl x509 -req -in "$ENV_DIR/azurite.csr" -CA "$ENV_DIR/ca.crt" -CAkey "$ENV_DIR/ca.key" -CAcreateserial \
    -days 365 -extfile "$ENV_DIR/azurite.ext" -out "$ENV_DIR/azurite.crt" 2>/dev/null
fi

# npm packages of the stand-ins (rhea and ws for Service Bus, azurite for Blob Storage).
if [ ! -d stubs/node_modules/azurite ] || [ ! -d stubs/node_modules/rhea ]; then
  npm install --prefix stubs --no-audit --no-fund >/dev/null
fi

# Debian packages: OpenSSH's sshd serves SFTP; Mono and Xvfb run the configurator's net48 build.
missing=""
command -v /usr/sbin/sshd >/dev/null || missing="$missing openssh-server"
command -v mono >/dev/null || missing="$missing mono-complete"
command -v xvfb-run >/dev/null || missing="$missing xvfb xauth"
if [ -n "$missing" ]; then
  apt-get update >/dev/null
  DEBIAN_FRONTEND=noninteractive apt-get install -y --no-install-recommends $missing >/dev/null
fi

# SFTP test server: user gwsftp (password gwsftp-password, or the key sftp_client_key) chrooted to
# /srv/elritec-sftp; tests start sshd -f $ENV_DIR/sshd_config on a free loopback port.
id gwsftp >/dev/null 2>&1 || useradd --no-create-home --shell /usr/sbin/nologin gwsftp
echo 'gwsftp:gwsftp-password' | chpasswd
mkdir -p /srv/elritec-sftp /run/sshd
chmod 755 /srv/elritec-sftp
[ -f "$ENV_DIR/ssh_host_ed25519_key" ] || ssh-keygen -q -t ed25519 -N '' -f "$ENV_DIR/ssh_host_ed25519_key"
[ -f "$ENV_DIR/sftp_client_key" ] || ssh-keygen -q -t ed25519 -N '' -f "$ENV_DIR/sftp_client_key"
cp "$ENV_DIR/sftp_client_key.pub" "$ENV_DIR/authorized_keys"
cat > "$ENV_DIR/sshd_config" <<SSHD
ListenAddress 127.0.0.1
HostKey $ENV_DIR/ssh_host_ed25519_key
PidFile none
UsePAM no
PasswordAuthentication yes
KbdInteractiveAuthentication no
PubkeyAuthentication yes
AuthorizedKeysFile $ENV_DIR/authorized_keys
StrictModes no
AllowUsers gwsftp
Subsystem sftp internal-sftp
ForceCommand internal-sftp
ChrootDirectory /srv/elritec-sftp
SSHD

# Mono keeps its own trusted roots: give it the system's, test CA included (Azurite over HTTPS).
cert-sync --quiet /etc/ssl/certs/ca-certificates.crt >/dev/null

# The gateway client certificate of the configurator tests, as a PFX that Mono can read.
if [ ! -f "$ENV_DIR/gateway-client.pfx" ]; then
  openssl req -x509 -newkey rsa:2048 -nodes -days 365 -subj "/CN=gateway-test-client" -addext "extendedKeyUsage=clientAuth" \
    -keyout "$ENV_DIR/gateway-client.key" -out "$ENV_DIR/gateway-client.crt" 2>/dev/null
  openssl pkcs12 -export -certpbe PBE-SHA1-3DES -keypbe PBE-SHA1-3DES -macalg sha1 -passout pass:test-pfx-password \
    -inkey "$ENV_DIR/gateway-client.key" -in "$ENV_DIR/gateway-client.crt" -out "$ENV_DIR/gateway-client.pfx"
fi
