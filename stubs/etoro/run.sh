#!/usr/bin/env bash
# Starts the local stand-in for the eToro Public API (tests and local runs) on https://127.0.0.1:5443
# unless --urls says otherwise; other options are passed through (--balance, --seed, --time-scale, ...).
# Makes the certificate first if stubs/cert.sh has not run yet.
set -euo pipefail
here="$(cd "$(dirname "$0")" && pwd)"
stubs="$(dirname "$here")"
[[ -s "$stubs/certs/server.pfx" ]] || bash "$stubs/cert.sh"
exec dotnet run --project "$here/EtoroStub.csproj" -c Release -- --cert "$stubs/certs/server.pfx" "$@"
