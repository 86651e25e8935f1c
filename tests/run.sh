#!/usr/bin/env bash
# Builds the service, the stand-ins and the tests, then runs every test under Mono (WinForms
# tests need a display: xvfb-run). Needs what stubs/setup.sh starts. The runner is copied beside
# the tests and runs them without an AppDomain of their own, with their .config as the runner's:
# Mono's web service client reads the entry program's .config, as in the service itself.
set -euo pipefail
cd "$(dirname "$0")"
dotnet build -v q -nologo Tests.csproj
cd bin/Debug/net48
cp ~/.nuget/packages/xunit.runner.console/2.9.3/tools/net48/{xunit.console.exe,xunit.runner.*.dll} .
cp Tests.dll.config xunit.console.exe.config
MONO_IOMAP=all xvfb-run -a mono xunit.console.exe Tests.dll -noappdomain -xml resultado.xml || status=$?
python3 -c "import xml.etree.ElementTree as t; a=t.parse('resultado.xml').getroot().find('assembly'); print(a.get('passed')+' passed, '+a.get('failed')+' failed')"
exit ${status:-0}
