#!/usr/bin/env bash
# Builds everything and runs all tests: the service-side xunit tests on .NET, the UI's under Mono and Xvfb.
set -euo pipefail
cd "$(dirname "$0")/.."
bash scripts/start-services.sh
dotnet build RestoreMD.sln -nologo -v q -p:NoWarn='"CS4014;CS8604;CS8602;CS8600;CS8625;CS8618;CS1998;NU1603"'
dotnet test tests/RestoreMD.Tests/RestoreMD.Tests.csproj --no-build -nologo
if [ -f tests/RestoreMD.UI.Tests/RestoreMD.UI.Tests.csproj ]; then
  UI_OUT=tests/RestoreMD.UI.Tests/bin/Debug/net48
  (cd "$UI_OUT" && DISPLAY=:99 mono "$HOME/.nuget/packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe" RestoreMD.UI.Tests.dll -parallel none)
fi
