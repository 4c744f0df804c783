#!/usr/bin/env bash
# Builds everything and runs every test: the web back end's with dotnet test, the OPC library's
# (net48) with xunit's console runner under Mono.
set -euo pipefail
cd "$(dirname "$0")"
dotnet build OBTARIX.slnx
dotnet test tests/OBTARIX.Tests --no-build
mono "${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe" \
  tests/Opc.Client.Tests/bin/Debug/net48/Opc.Client.Tests.dll
