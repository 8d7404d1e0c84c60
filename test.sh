#!/usr/bin/env bash
# Builds the wizard, then runs the tests on a virtual display.
set -e
cd "$(dirname "$0")"
dotnet build -nologo -v q
xvfb-run -a python3 -m pytest -q tests "$@"
