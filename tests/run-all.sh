#!/usr/bin/env bash
# The one test command: prepares the machine (tests/setup.sh), builds the solution and runs every
# test suite.
set -euo pipefail
cd "$(dirname "$0")/.."
bash tests/setup.sh
dotnet build ElriTec.Gateway.sln -c Release
dotnet test tests/ElriTec.Shared.Tests/ElriTec.Shared.Tests.csproj -c Release --no-build
dotnet test tests/ElriTec.Gateway.Agent.Tests/ElriTec.Gateway.Agent.Tests.csproj -c Release --no-build
