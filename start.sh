#!/usr/bin/env bash
# Starts Torridor on this machine: PostgreSQL with PostGIS and the "torridor" database, the
# Pufferfish analysis engine stand-in on 127.0.0.1:26667, then the API on 127.0.0.1:5080 with the
# system administrator "tester" (NoAuth sign-in) seeded. Ctrl+C stops both.
set -euo pipefail
cd "$(dirname "$0")"

bash .ci/services
su postgres -c "psql -tAc \"SELECT 1 FROM pg_database WHERE datname='torridor'\"" | grep -q 1 \
    || su postgres -c "createdb torridor"

dotnet build stubs/Pufferfish -v q -nologo
dotnet build 003_TorridorApi -v q -nologo
dotnet stubs/Pufferfish/bin/Debug/net10.0/pufferfish.dll --port 26667 &
engine=$!
trap 'kill $engine 2>/dev/null' EXIT

cd 003_TorridorApi
TORRIDOR_SA="${TORRIDOR_SA:-tester::NoAuth::Tester}" \
    dotnet bin/Debug/net10.0/Torridor.Api.dll --urls "${TORRIDOR_URLS:-http://127.0.0.1:5080}"
