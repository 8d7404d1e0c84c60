#!/usr/bin/env bash
# Starts the wizard with its stand-ins: QuantSystem in run/QuantSystem, Mono's registry in
# run/registry, and the relay center on 127.0.0.1 holding the codes in RELAY_CODES.
set -e
cd "$(dirname "$0")"
dotnet build -nologo -v q
port=${RELAY_PORT:-8765}
export MONO_IOMAP=all MONO_REGISTRY_PATH="$PWD/run/registry" RELAY_URL="http://127.0.0.1:$port"
bash stubs/quantsystem.sh run/QuantSystem
python3 stubs/relay.py "$port" $RELAY_CODES &
relay=$!
trap 'kill $relay' EXIT
mono bin/Debug/net48/NodeSetup.exe "$@"
