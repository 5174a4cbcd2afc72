#!/usr/bin/env bash
# xarxa.sh crear|esborrar: dos espais de xarxa, el del PC (autmote_pc) i el dels mandos (autmote_mandos),
# units per un parell veth, amb el grup multicast 224.0.0.0/4 encaminat per ell: res no surt de la màquina.
PC=autmote_pc
MANDOS=autmote_mandos
if [ "${1:-}" = esborrar ]; then
  ip netns del $PC 2>/dev/null
  ip netns del $MANDOS 2>/dev/null
  exit 0
fi
set -e
ip netns add $PC
ip netns add $MANDOS
ip link add veth_pc netns $PC type veth peer name veth_mandos netns $MANDOS
ip -n $PC addr add 10.201.0.1/24 dev veth_pc
ip -n $MANDOS addr add 10.201.0.2/24 dev veth_mandos
for parell in $PC:veth_pc $MANDOS:veth_mandos; do
  ip -n ${parell%:*} link set lo up
  ip -n ${parell%:*} link set ${parell#*:} up
  ip -n ${parell%:*} route add 224.0.0.0/4 dev ${parell#*:}
done
