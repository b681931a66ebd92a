#!/usr/bin/env bash
# Builds the plug-in, the Rage stand-in and the tests, then runs every test one at a time under Mono.
set -euo pipefail
cd "$(dirname "$0")/.."
dotnet build tests/RenvoLix.Tests/RenvoLix.Tests.csproj -nologo -v q
runner="${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe"
status=0
mono "$runner" tests/RenvoLix.Tests/bin/Debug/net48/RenvoLix.Tests.dll -parallel none -noappdomain | tee /tmp/renvolix-tests.log || status=$?
# The plain closing line: "N passed, N failed".
awk '/Total: [0-9]+/ { gsub(/,/, ""); for (i = 1; i <= NF; i++) { if ($i == "Total:") t = $(i+1); if ($i == "Failed:") f = $(i+1); if ($i == "Errors:") e = $(i+1) } }
     END { if (t != "") print (t - f) " passed, " (f + e) " failed" }' /tmp/renvolix-tests.log
exit $status
