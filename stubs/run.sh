#!/bin/bash
# Starts the stand-ins (WebSocket relay, JALDELIA web API, ZalmerexTankstellenService API, update host) on 127.0.0.1.
# It makes a self-signed certificate for the https stand-ins, lets Mono trust it, maps the update host's and the relay's
# names to 127.0.0.1 and runs the stand-in program in the foreground (add & to run it in the background).
set -e
here=$(cd "$(dirname "$0")" && pwd)
certs="$here/certs"
mkdir -p "$certs"
if [ ! -f "$certs/stand-in.pfx" ] || ! openssl x509 -in "$certs/stand-in.crt" -noout -text | grep -q "DNS:relay.helpdesk.example"; then
  openssl req -x509 -newkey rsa:2048 -nodes -days 825 -subj "/CN=127.0.0.1" \
    -addext "subjectAltName=IP:127.0.0.1,DNS:127.0.0.1,DNS:localhost,DNS:updates.support-desk.example,DNS:relay.helpdesk.example" \
    -keyout "$certs/stand-in.key" -out "$certs/stand-in.crt" 2>/dev/null
  openssl pkcs12 -export -passout pass: -inkey "$certs/stand-in.key" -in "$certs/stand-in.crt" -out "$certs/stand-in.pfx"
fi
if command -v cert-sync >/dev/null; then
  # cert-sync keeps an older certificate of the same subject: drop it when the stand-in certificate was made anew.
  hash=$(openssl x509 -in "$certs/stand-in.crt" -noout -subject_hash)
  for trusted in /usr/share/.mono/new-certs/Trust/$hash.0 "$HOME/.config/.mono/new-certs/Trust/$hash.0"; do
    if [ -f "$trusted" ] && ! cmp -s <(openssl x509 -in "$trusted" -outform DER) <(openssl x509 -in "$certs/stand-in.crt" -outform DER); then
      rm -f "$trusted"
    fi
  done
  cert-sync --quiet "$certs/stand-in.crt" 2>/dev/null || cert-sync --quiet --user "$certs/stand-in.crt"
fi
for name in updates.support-desk.example relay.helpdesk.example; do
  if ! grep -q "$name" /etc/hosts 2>/dev/null; then
    echo "127.0.0.1 $name" >> /etc/hosts 2>/dev/null || echo "run.sh: add '127.0.0.1 $name' to /etc/hosts" >&2
  fi
done
export STANDIN_CERT="$certs/stand-in.pfx"
dotnet build "$here/StandIns.csproj" -nologo -v q
exec dotnet "$here/bin/Debug/net10.0/StandIns.dll"
