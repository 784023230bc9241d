#!/usr/bin/env bash
# Builds every part in Torsavan.sln and runs every test.
set -euo pipefail
cd "$(dirname "$0")"
dotnet test Torsavan.sln -c Release --nologo
