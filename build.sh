#!/usr/bin/env bash
# Builds everything into bin/ (the native stand-in stubs/winapi with gcc, then the .NET projects)
# and runs all tests under an X display: bash build.sh
set -eo pipefail
cd "$(dirname "$0")"
gcc -shared -fPIC -O2 -o stubs/winapi/libwinapi.so stubs/winapi/winapi.c -ldl
dotnet build tests/Tests.csproj -nologo -v q
cd tests/bin
HOME=$(mktemp -d) MONO_IOMAP=all xvfb-run -a mono Tests.exe Tests.exe -noappdomain
