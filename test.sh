#!/usr/bin/env bash
# Builds everything (src, stubs, web, tests) and runs the tests under Mono.
set -e
cd "$(dirname "$0")"
dotnet build tests/Tests.csproj -nologo -v q
RUNNER=${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe
set +e
mono "$RUNNER" tests/bin/Debug/net48/Backend.Tests.dll -noshadow | tee /tmp/backend-tests.out
code=${PIPESTATUS[0]}
awk '/Total:/ { gsub(",", ""); for (i = 1; i <= NF; i++) { if ($i == "Total:") t = $(i+1); if ($i == "Failed:") f = $(i+1); if ($i == "Errors:") e = $(i+1) } print (t - f - e) " passed, " (f + e) " failed" }' /tmp/backend-tests.out
exit $code
