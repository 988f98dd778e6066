#!/bin/sh
# Stand-in set-up for the report mail server (stubs/smtp-server/server.py): makes a self-signed
# certificate for localhost (subjectAltName DNS:localhost, IP:127.0.0.1) and has this machine
# trust it, so MailKit (the shell's EmailSender) and Python verify the TLS connection.
# Idempotent: keeps a certificate that is still valid for 30 days and already trusted.
# Needs root (writes /usr/local/share/ca-certificates) and the openssl and ca-certificates packages.
set -eu
DIR="${SMTP_CERT_DIR:-/usr/local/share/melvevik-smtp}"
CRT="$DIR/localhost.crt"
KEY="$DIR/localhost.key"
TRUSTED=/usr/local/share/ca-certificates/melvevik-smtp-localhost.crt

mkdir -p "$DIR"
if [ ! -s "$CRT" ] || [ ! -s "$KEY" ] || ! openssl x509 -in "$CRT" -noout -checkend 2592000 >/dev/null 2>&1; then
    openssl req -x509 -newkey rsa:2048 -nodes -sha256 -days 3650 \
        -keyout "$KEY" -out "$CRT" -subj "/CN=localhost" \
        -addext "subjectAltName=DNS:localhost,IP:127.0.0.1" \
        -addext "basicConstraints=critical,CA:TRUE" \
        -addext "keyUsage=critical,digitalSignature,keyEncipherment,keyCertSign" \
        -addext "extendedKeyUsage=serverAuth" 2>/dev/null
    chmod 600 "$KEY"
    echo "created $CRT"
fi

if ! cmp -s "$CRT" "$TRUSTED"; then
    cp "$CRT" "$TRUSTED"
    update-ca-certificates >/dev/null
    echo "trusted $CRT"
fi
