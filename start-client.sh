#!/usr/bin/env bash
# Starts the ixsaLia Pro Client under Mono, with the machine-wide settings of src/registry and the
# stand-ins that its build puts beside it (see README). Builds it first when it is not built yet.
set -e
here=$(cd "$(dirname "$0")" && pwd)
exe="$here/src/bin/Debug/net48/PDFSigningClientApp.exe"
[ -f "$exe" ] || dotnet build "$here/src" -v q
export MONO_IOMAP=all
export MONO_REGISTRY_PATH="${MONO_REGISTRY_PATH:-$here/src/registry}"
# The data folder (CommonApplicationData under Mono) and the desktop key that Windows would have.
data="/usr/share/ixsaLia Pro Client"
mkdir -p "$data/Images" "$data/Video" "$HOME/.mono/registry/CurrentUser/control panel/desktop/windowmetrics"
exec mono "$exe" "$@"
