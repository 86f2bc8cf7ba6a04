#!/usr/bin/env bash
# The one test command: prepares the machine (tests/setup.sh), builds the solution and runs every
# test suite: the shared library and the agent with dotnet test, the configurator (net48) with
# xunit's console runner under Mono and Xvfb, with the sc.exe stand-in on PATH.
set -euo pipefail
cd "$(dirname "$0")/.."
bash tests/setup.sh
dotnet build ElriTec.Gateway.sln -c Release
dotnet test tests/ElriTec.Shared.Tests/ElriTec.Shared.Tests.csproj -c Release --no-build
dotnet test tests/ElriTec.Gateway.Agent.Tests/ElriTec.Gateway.Agent.Tests.csproj -c Release --no-build
packages="$(dotnet nuget locals global-packages --list | sed 's/^global-packages: //')"
PATH="$PWD/stubs:$PATH" xvfb-run -a mono "$packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe" \
  tests/ElriTec.Gateway.Configurator.Tests/bin/Release/net48/ElriTec.Gateway.Configurator.Tests.dll -parallel none -noappdomain
