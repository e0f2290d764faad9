#!/usr/bin/env bash
# Starts the local stand-in for the Telegram Bot API (tests and local runs) on https://127.0.0.1:5444
# unless --urls says otherwise; other options are passed through (--token, --username, ...).
# Makes the certificate first if stubs/cert.sh has not run yet.
set -euo pipefail
here="$(cd "$(dirname "$0")" && pwd)"
[[ -s "$here/../certs/server.pfx" ]] || bash "$here/../cert.sh"
exec dotnet run --project "$here/TelegramStub.csproj" -c Release -- --cert "$here/../certs/server.pfx" "$@"
