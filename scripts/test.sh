#!/usr/bin/env bash
# Builds every project and runs the tests on a clean checkout. The program's start-up falls back to
# `sudo -u postgres psql` to create the catalog role and database, so sudo is installed when
# missing, and the machine's stopped PostgreSQL clusters are started.
set -euo pipefail
cd "$(dirname "$0")/.."

if ! command -v sudo >/dev/null; then
  apt-get update -qq && apt-get install -y -qq sudo >/dev/null
fi
if command -v pg_lsclusters >/dev/null; then
  pg_lsclusters -h | while read -r version cluster _ status _; do
    [ "$status" = online ] || pg_ctlcluster "$version" "$cluster" start
  done
fi

dotnet build stubs/DesktopShell
dotnet build examples/CatalogApiExample
dotnet test tests/DashboardService.Tests
