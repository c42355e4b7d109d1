#!/usr/bin/env bash
# Builds the solution, starts the local test servers and runs every test project in it.
# Ends with the line "N passed, N failed".
set -uo pipefail
cd "$(dirname "$0")/.."
bash tests/servers/start.sh || exit 1
dotnet build Contacts.Mail.sln -nologo -v q || exit 1
log=$(mktemp)
dotnet test Contacts.Mail.sln --no-build -nologo -m:1 2>&1 | tee "$log"
rc=${PIPESTATUS[0]}
passed=$(grep -oE 'Passed: +[0-9]+' "$log" | awk '{s+=$2} END {print s+0}')
failed=$(grep -oE 'Failed: +[0-9]+' "$log" | awk '{s+=$2} END {print s+0}')
echo "$passed passed, $failed failed"
[ "$rc" -eq 0 ] && [ "$failed" -eq 0 ]
