#!/usr/bin/env bash
# Starts the SQL Server and DND API stand-ins of stubs/ on a new database, src/bin/valrovia.db,
# filled from src/Schema.sql and stubs/sample.sql, then the service under mono-service in the
# foreground. Ctrl-C (or SIGTERM) stops the service, which traces "Stop", and the stand-ins.
set -e
cd "$(dirname "$0")"
rm -f src/bin/valrovia.db
mono stubs/bin/Stubs.exe 1433 src/bin/valrovia.db 8086 dnd@example.com sample-key stubs/register.txt src/Schema.sql stubs/sample.sql &
stubs=$!
trap 'kill $stubs' EXIT
until (echo > /dev/tcp/127.0.0.1/8086) 2> /dev/null; do sleep 0.2; done
cd src/bin
MONO_IOMAP=all mono-service --no-daemon -l:valrovia.lock ValroVia.exe
