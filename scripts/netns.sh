#!/usr/bin/env bash
# The network namespaces in which the network scan may run: aitech-app (10.77.0.1/24, where the
# program runs) and aitech-printer (10.77.0.9/24, the printer stand-in), joined by a veth pair.
# Never scan this machine's own network. Sourced by test.sh and start.sh.
ns_up() {
  ns_down
  ip netns add aitech-app
  ip netns add aitech-printer
  ip link add aitech-a type veth peer name aitech-p
  ip link set aitech-a netns aitech-app
  ip link set aitech-p netns aitech-printer
  ip -n aitech-app addr add 10.77.0.1/24 dev aitech-a
  ip -n aitech-printer addr add 10.77.0.9/24 dev aitech-p
  for n in aitech-app aitech-printer; do ip -n "$n" link set lo up; done
  ip -n aitech-app link set aitech-a up
  ip -n aitech-printer link set aitech-p up
}
ns_down() {
  ip netns del aitech-app 2>/dev/null || true
  ip netns del aitech-printer 2>/dev/null || true
}
