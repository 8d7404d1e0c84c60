#!/usr/bin/env bash
# Starts the wizard with its stand-ins: QuantSystem in run/QuantSystem, Mono's registry in run/registry.
set -e
cd "$(dirname "$0")"
dotnet build -nologo -v q
export MONO_IOMAP=all MONO_REGISTRY_PATH="$PWD/run/registry"
bash stubs/quantsystem.sh run/QuantSystem
mono bin/Debug/net48/NodeSetup.exe "$@"
