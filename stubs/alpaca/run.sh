#!/usr/bin/env bash
# Starts the local stand-in for the Alpaca Trading and Market Data APIs (tests and local runs) on
# http://127.0.0.1:5490 unless --urls says otherwise; other options are passed through (--cash, --seed,
# --time-scale, --key-id, ...). For an https address it passes the certificate of stubs/cert.sh (made first if missing).
set -euo pipefail
here="$(cd "$(dirname "$0")" && pwd)"
extra=()
if [[ " $* " == *"https://"* ]]; then
  [[ -s "$here/../certs/server.pfx" ]] || bash "$here/../cert.sh"
  extra=(--cert "$here/../certs/server.pfx")
fi
exec dotnet run --project "$here/AlpacaStub.csproj" -c Release -- "${extra[@]}" "$@"
