#!/bin/sh
# Stands for Windows' registry key HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Control\Keyboard Layouts,
# whose subkeys (one per installed keyboard layout, named by its KLID) the keyboard-layout tool's
# `generate` reads. Under Mono the registry is a file store: the machine keys live under
# $MONO_REGISTRY_PATH (default /etc/mono/registry), one lower-cased directory per key; a layout key
# keeps its name as given (KLIDs as Windows and the layout site write them, e.g. 0000040C).
# Usage: add-keyboard-layouts.sh KLID...   e.g. add-keyboard-layouts.sh 00000409 00000407
set -eu
[ $# -gt 0 ] || { echo "Usage: $0 KLID..." >&2; exit 1; }
key="${MONO_REGISTRY_PATH:-/etc/mono/registry}/LocalMachine/system/currentcontrolset/control/keyboard layouts"
for klid in "$@"; do
    mkdir -p "$key/$klid"
done
