#!/usr/bin/env bash
# Two network namespaces joined by a veth pair, so SSDP multicast between the DLNA server and the stand-in TV
# (tv.py) never leaves this machine: pririfen-srv (10.77.0.1/30) for the server and the tests,
# pririfen-tv (10.77.0.2/30) for the TV. Needs root and iproute2.
#   netns.sh up     create them anew (multicast routed over the veth pair)
#   netns.sh down   remove them
set -eu
case "${1:-}" in
  up)
    "$0" down
    ip netns add pririfen-srv
    ip netns add pririfen-tv
    ip link add pririfen-srv0 type veth peer name pririfen-tv0
    ip link set pririfen-srv0 netns pririfen-srv
    ip link set pririfen-tv0 netns pririfen-tv
    for side in srv:10.77.0.1 tv:10.77.0.2; do
      ns=pririfen-${side%%:*}
      ip -n "$ns" link set lo up
      ip -n "$ns" addr add "${side#*:}/30" dev "${ns}0"
      ip -n "$ns" link set "${ns}0" up multicast on
      ip -n "$ns" route add 224.0.0.0/4 dev "${ns}0"
    done
    ;;
  down)
    ip netns del pririfen-srv 2>/dev/null || true
    ip netns del pririfen-tv 2>/dev/null || true
    ;;
  *)
    echo "usage: $0 up|down" >&2
    exit 2
    ;;
esac
