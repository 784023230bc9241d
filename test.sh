#!/usr/bin/env bash
# Builds every part in Torsavan.sln and runs every test: the net10.0 tests with dotnet test, the
# net48 task pane tests (015) with xunit's console runner under Mono, in an X session (xvfb-run) and
# with a scratch HOME so Mono's registry is the test's own.
set -euo pipefail
cd "$(dirname "$0")"
dotnet build Torsavan.sln -c Release --nologo -v q
dotnet test Torsavan.sln -c Release --nologo --no-build
runner="${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe"
HOME="$(mktemp -d)" MONO_IOMAP=all xvfb-run -a mono "$runner" tests/Torsavan.AiTaskPane.Tests/bin/Release/net48/Torsavan.AiTaskPane.Tests.dll
