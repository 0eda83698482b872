#!/usr/bin/env bash
# Builds and runs the tests against a throwaway PostgreSQL cluster on a spare port,
# and stops that cluster however the tests end.
set -euo pipefail
cd "$(dirname "$0")/.."
bin=$(ls -d /usr/lib/postgresql/*/bin | sort -V | tail -n 1)
as_postgres=()
[ "$(id -u)" = 0 ] && as_postgres=(runuser -u postgres --)

port=55432
while (echo > "/dev/tcp/127.0.0.1/$port") 2>/dev/null; do port=$((port + 1)); done

data=$(mktemp -d)
chown "$("${as_postgres[@]}" id -un)" "$data"
trap '"${as_postgres[@]}" "$bin/pg_ctl" -D "$data/cluster" -m immediate stop >/dev/null 2>&1 || true; rm -rf "$data"' EXIT
"${as_postgres[@]}" "$bin/initdb" -D "$data/cluster" -U postgres --auth=trust >/dev/null
"${as_postgres[@]}" "$bin/pg_ctl" -D "$data/cluster" -l "$data/log" -w \
	-o "-p $port -k $data -c listen_addresses=localhost" start >/dev/null

TEST_DB_PORT=$port dotnet test tests/DashboardService.Tests
