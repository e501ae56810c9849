#!/usr/bin/env bash
# Stand-in for the game's patch server: a static HTTPS host (Debian's nginx) that serves a release
# signed here with openssl, so that the launcher can be run on this machine.
# Usage: serve.sh RELEASE_DIR STATE_DIR. Run it again with another folder to publish the next release.
set -euo pipefail
[ $# -eq 2 ] || { echo "usage: serve.sh RELEASE_DIR STATE_DIR" >&2; exit 2; }
release=$(cd "$1" && pwd)
mkdir -p "$2"
state=$(cd "$2" && pwd)
if ! command -v nginx >/dev/null || ! command -v openssl >/dev/null; then
  apt-get update -qq && DEBIAN_FRONTEND=noninteractive apt-get install -y -qq nginx openssl >/dev/null
fi

mkdir -p "$state/tls" "$state/signing" "$state/data/Telbetix" "$state/game" "$state/logs"
if [ ! -f "$state/tls/cert.pem" ]; then
  openssl req -x509 -newkey rsa:2048 -nodes -days 365 -subj /CN=localhost -addext subjectAltName=DNS:localhost \
    -keyout "$state/tls/key.pem" -out "$state/tls/cert.pem" 2>/dev/null
  openssl genpkey -algorithm RSA -pkeyopt rsa_keygen_bits:2048 -out "$state/signing/private.pem" 2>/dev/null
  openssl pkey -in "$state/signing/private.pem" -pubout -out "$state/signing/public.pem"
fi

# Publish the release: its files, then the manifest signed with RSA-PSS SHA-256 inside its envelope.
www="$state/www/game"
rm -rf "$www" && mkdir -p "$www/files" && cp -R "$release/." "$www/files/"
entries=""
while IFS= read -r -d '' file; do
  path=${file#"$www/files/"}
  sha=$(sha256sum "$file" | cut -d' ' -f1)
  entries+="${entries:+,}{\"path\":\"$path\",\"size\":$(stat -c %s "$file"),\"sha256\":\"$sha\",\"url\":\"files/$path\"}"
done < <(find "$www/files" -type f -print0 | sort -z)
printf '{"schemaVersion":1,"releaseId":"%s","channel":"test","files":[%s]}' "$(date -u +%Y%m%d%H%M%S)" "$entries" > "$state/manifest.json"
openssl dgst -sha256 -sign "$state/signing/private.pem" -sigopt rsa_padding_mode:pss -sigopt rsa_pss_saltlen:digest \
  -out "$state/manifest.sig" "$state/manifest.json"
printf '{"manifest":"%s","signature":"%s"}' "$(openssl base64 -A -in "$state/manifest.json")" \
  "$(openssl base64 -A -in "$state/manifest.sig")" > "$www/release.json"

cat > "$state/data/Telbetix/launcher.json" <<EOF
{
  "InstallDirectory": "$state/game",
  "GameFeedUrl": "https://localhost:8443/game/",
  "WebsiteUrl": "https://localhost:8443/",
  "PublicKeyPath": "$state/signing/public.pem",
  "LauncherFeedUrl": "https://localhost:8443/launcher/"
}
EOF

cat > "$state/nginx.conf" <<EOF
daemon on;
master_process off;
pid $state/nginx.pid;
error_log $state/logs/error.log;
events {}
http {
  access_log $state/logs/access.log;
  client_body_temp_path $state/logs;
  server {
    listen 127.0.0.1:8443 ssl;
    server_name localhost;
    ssl_certificate $state/tls/cert.pem;
    ssl_certificate_key $state/tls/key.pem;
    root $state/www;
  }
}
EOF
if [ -f "$state/nginx.pid" ] && kill -0 "$(cat "$state/nginx.pid")" 2>/dev/null; then
  echo "Published $release; the patch server already runs at https://localhost:8443/"
else
  nginx -e "$state/logs/error.log" -c "$state/nginx.conf"
  echo "Published $release; the patch server runs at https://localhost:8443/"
fi
