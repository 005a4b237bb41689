#!/usr/bin/env bash
# Builds and runs the tests on a clean checkout: installs what a new machine lacks (Mono, MariaDB, CUPS),
# starts the stand-in database and the CUPS printer, then `dotnet test` under Mono with MONO_IOMAP=all.
set -eu
cd "$(dirname "$0")"
missing=""
command -v mono >/dev/null || missing="$missing mono-complete"
command -v mariadbd >/dev/null || missing="$missing mariadb-server"
if [ -n "$missing" ]; then apt-get update && DEBIAN_FRONTEND=noninteractive apt-get install -y $missing; fi
bash stubs/db.sh
bash stubs/printer.sh
export MONO_IOMAP=all
dotnet test tests/AtomStore.Tests
