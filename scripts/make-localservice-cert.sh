#!/usr/bin/env bash
# Makes the self-signed TLS certificate the local service (008) listens with on https://127.0.0.1:5109.
# Kestrel loads it through its own configuration: appsettings.json, Kestrel:Endpoints:HttpsInlineCertFile:Certificate:Path
# = certs/localservice.pfx (relative to the service's content root, the 008 folder under `dotnet run --project`).
set -euo pipefail
dir="$(cd "$(dirname "$0")/.." && pwd)/VideoOS.Installation.Manager.LocalService/certs"
mkdir -p "$dir"
tmp="$(mktemp -d)"
trap 'rm -rf "$tmp"' EXIT
openssl req -x509 -newkey rsa:2048 -nodes -days 825 -subj "/CN=localhost" \
  -addext "subjectAltName=DNS:localhost,IP:127.0.0.1" -keyout "$tmp/key.pem" -out "$tmp/cert.pem" 2>/dev/null
openssl pkcs12 -export -in "$tmp/cert.pem" -inkey "$tmp/key.pem" -out "$dir/localservice.pfx" -passout pass:
echo "$dir/localservice.pfx"
