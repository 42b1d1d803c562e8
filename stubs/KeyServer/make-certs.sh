#!/usr/bin/env bash
# Makes the key server stand-in's own CA and TLS certificate (certs/), and trusts the CA for Mono.
set -euo pipefail
cd "$(dirname "$0")"
mkdir -p certs && cd certs
[ -f server.p12 ] && exit 0
san="DNS:keyhost-a.example,DNS:*.keyhost-a.example,DNS:keyhost-b.example,DNS:*.keyhost-b.example"
san="$san,DNS:keyhost-c.example,DNS:*.keyhost-c.example,DNS:keyhost-d.example,DNS:*.keyhost-d.example"
openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/CN=Key server stand-in CA $(openssl rand -hex 4)" \
  -keyout ca.key -out ca.crt -addext "basicConstraints=critical,CA:TRUE" -addext "keyUsage=critical,keyCertSign"
openssl req -newkey rsa:2048 -nodes -subj "/CN=keyhost-a.example" -keyout server.key -out server.csr
printf 'subjectAltName=%s\nextendedKeyUsage=serverAuth\n' "$san" > server.ext
openssl x509 -req -in server.csr -CA ca.crt -CAkey ca.key -CAcreateserial -days 3650 -extfile server.ext -out server.crt
openssl pkcs12 -export -in server.crt -inkey server.key -certfile ca.crt -out server.p12 -passout pass:keyserver \
  -keypbe PBE-SHA1-3DES -certpbe PBE-SHA1-3DES -macalg sha1
cert-sync --user ca.crt
