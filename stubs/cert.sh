#!/usr/bin/env bash
# Local CA and server certificate for the local stand-ins (tests and local runs): the CA is made
# once in stubs/certs/, the server certificate (127.0.0.1, ::1, localhost) is signed by it and
# written as stubs/certs/server.pfx (no password) plus server.crt/server.key (PEM); the CA is
# installed in the system trust store, which .NET on Linux and curl read. Idempotent: run it again
# and it only redoes what is missing, expiring or no longer trusted. Needs root (or sudo) to install.
set -euo pipefail
dir="$(cd "$(dirname "$0")" && pwd)/certs"
mkdir -p "$dir"
cd "$dir"
umask 077

if [[ ! -s ca.key || ! -s ca.crt ]]; then
  openssl req -x509 -newkey rsa:2048 -nodes -sha256 -days 3650 -keyout ca.key -out ca.crt \
    -subj "/CN=Selvedex local stand-in CA" \
    -addext "basicConstraints=critical,CA:TRUE" -addext "keyUsage=critical,keyCertSign,cRLSign" 2>/dev/null
  rm -f server.crt server.pfx
  echo "cert.sh: new CA in $dir/ca.crt"
fi

if [[ ! -s server.pfx || ! -s server.crt ]] \
   || ! openssl verify -CAfile ca.crt server.crt >/dev/null 2>&1 \
   || ! openssl x509 -checkend 604800 -noout -in server.crt >/dev/null; then
  openssl req -newkey rsa:2048 -nodes -keyout server.key -out server.csr -subj "/CN=localhost" 2>/dev/null
  printf '%s\n' "basicConstraints=CA:FALSE" "keyUsage=critical,digitalSignature,keyEncipherment" \
    "extendedKeyUsage=serverAuth" "subjectAltName=IP:127.0.0.1,IP:::1,DNS:localhost" > server.ext
  openssl x509 -req -in server.csr -CA ca.crt -CAkey ca.key -CAcreateserial -sha256 -days 825 \
    -extfile server.ext -out server.crt 2>/dev/null
  openssl pkcs12 -export -inkey server.key -in server.crt -certfile ca.crt -out server.pfx -passout pass:
  rm -f server.csr server.ext
  echo "cert.sh: new server certificate in $dir/server.pfx"
fi
chmod 644 ca.crt server.crt server.pfx

# Named by the CA's fingerprint, so that two checkouts on one machine each keep their own CA trusted.
fp=$(openssl x509 -noout -fingerprint -sha256 -in ca.crt | cut -d= -f2 | tr -d : | cut -c1-16)
dest=/usr/local/share/ca-certificates/selvedex-stub-ca-$fp.crt
if ! cmp -s ca.crt "$dest"; then
  sudo=""; [[ $(id -u) -eq 0 ]] || sudo=sudo
  $sudo cp ca.crt "$dest"
  $sudo update-ca-certificates >/dev/null 2>&1
  echo "cert.sh: CA installed in the system trust store ($dest)"
fi
echo "cert.sh: ready ($dir/server.pfx)"
