#!/usr/bin/env bash
# Builds every part in Torsavan.sln and runs every test: the net10.0 tests with dotnet test, the
# net48 task pane tests (015) with xunit's console runner under Mono, in an X session (xvfb-run) and
# with a scratch HOME so Mono's registry is the test's own. Ends with one line counting both.
set -euo pipefail
cd "$(dirname "$0")"
log="$(mktemp -d)"
dotnet build Torsavan.sln -c Release --nologo -v q
dotnet test Torsavan.sln -c Release --nologo --no-build 2>&1 | tee "$log/net10"
runner="${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe"
HOME="$log" MONO_IOMAP=all xvfb-run -a mono "$runner" tests/Torsavan.AiTaskPane.Tests/bin/Release/net48/Torsavan.AiTaskPane.Tests.dll 2>&1 | tee "$log/net48"
passed=$(grep -oE "Passed: +[0-9]+" "$log/net10" | grep -oE "[0-9]+" | awk '{ s += $1 } END { print s + 0 }')
failed=$(grep -oE "Failed: +[0-9]+" "$log/net10" | grep -oE "[0-9]+" | awk '{ s += $1 } END { print s + 0 }')
read -r total48 failed48 < <(grep -oE "Total: [0-9]+, Errors: [0-9]+, Failed: [0-9]+" "$log/net48" | tail -1 | awk -F'[ ,]+' '{print $2, $4 + $6}')
echo "tests: $((passed + total48 - failed48)) passed, $((failed + failed48)) failed"
