#!/usr/bin/env bash
# run.sh: restaura i compila, fa els espais de xarxa del PC i dels mandos (xarxa.sh), hi passa les proves
# des de l'espai del PC, i els esborra al final, també quan alguna prova falla.
set -eu
cd "$(dirname "$0")/.."
dotnet build tests/Driver_AutMote.Tests.csproj
bash tests/xarxa.sh esborrar
trap 'bash tests/xarxa.sh esborrar' EXIT
bash tests/xarxa.sh crear
ip netns exec autmote_pc env ESPAI_MANDOS=autmote_mandos dotnet test tests/Driver_AutMote.Tests.csproj --no-build
