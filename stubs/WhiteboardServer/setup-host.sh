#!/bin/bash
# Stand-in set-up for the Norritec Whiteboard's session servers on this machine (run as root):
#  - makes a self-signed test certificate (cert/server.crt + cert/server.key beside this script; never committed)
#    for whiteboard-server.example, sessions.example and localhost,
#  - installs it as a trusted root (the client's .NET reads /etc/ssl/certs), beside those of other checkouts,
#  - points whiteboard-server.example and sessions.example at 127.0.0.1 in /etc/hosts.
set -e
cd "$(dirname "$0")"

if ! command -v openssl >/dev/null || ! command -v update-ca-certificates >/dev/null; then
    apt-get install -y openssl ca-certificates
fi

if [ ! -s cert/server.crt ] || [ ! -s cert/server.key ]; then
    mkdir -p cert
    openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/CN=whiteboard-server.example" \
        -addext "subjectAltName=DNS:whiteboard-server.example,DNS:sessions.example,DNS:localhost,IP:127.0.0.1" \
        -keyout cert/server.key -out cert/server.crt 2>/dev/null
fi

# named by the certificate, so that the checkouts on one machine each keep theirs trusted
trusted=/usr/local/share/ca-certificates/whiteboard-server-$(sha256sum < cert/server.crt | cut -c1-12).crt
if ! cmp -s cert/server.crt "$trusted"; then
    mkdir -p /usr/local/share/ca-certificates
    cp cert/server.crt "$trusted"
    update-ca-certificates >/dev/null 2>&1
fi

for name in whiteboard-server.example sessions.example; do
    grep -q "[[:space:]]$name\([[:space:]]\|$\)" /etc/hosts || echo "127.0.0.1 $name" >> /etc/hosts
done
