#!/usr/bin/env bash
# Starts the local stand-in for the calendar JSON and RSS feeds (tests and local runs) on http://127.0.0.1:5480
# unless --urls says otherwise, serving the files in stubs/feeds/data unless --data says otherwise.
# Point the program at it with run.feedsBaseUrl = http://127.0.0.1:5480.
set -euo pipefail
here="$(cd "$(dirname "$0")" && pwd)"
exec dotnet run --project "$here/FeedsStub.csproj" -c Release -- --data "$here/data" "$@"
