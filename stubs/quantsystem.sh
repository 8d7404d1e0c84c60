#!/usr/bin/env bash
# Stand-in for an installed QuantSystem, not the product: makes DIR with its own Python and the
# QuantTrading service's AppDirectory value in Mono's registry under $MONO_REGISTRY_PATH.
# Usage: MONO_REGISTRY_PATH=… stubs/quantsystem.sh DIR
set -e
mkdir -p "$1" && dir=$(cd "$1" && pwd)
python3 -m venv --without-pip "$dir/.venv"
mkdir -p "$dir/.venv/Scripts"
# Windows' Python opens the wizard's backslash paths; Linux' needs slashes.
printf '#!/usr/bin/env bash\nexec "%s/.venv/bin/python" "${@//\\\\//}"\n' "$dir" > "$dir/.venv/Scripts/python.exe"
chmod +x "$dir/.venv/Scripts/python.exe"
key="$MONO_REGISTRY_PATH/LocalMachine/system/currentcontrolset/services/quanttrading/parameters"
mkdir -p "$key"
echo "<values><value name=\"AppDirectory\" type=\"string\">$dir</value></values>" > "$key/values.xml"
