#!/bin/sh
# Stands for Windows' registry key HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Control\Keyboard Layouts,
# whose subkeys (one per installed keyboard layout, named by its KLID) the keyboard-layout tool's
# `generate` reads. Under Mono the registry is a file store: the machine keys live under
# $MONO_REGISTRY_PATH (default /etc/mono/registry), one lower-cased directory per key; a layout key
# is named as the layout site writes KLIDs (hex letters upper-cased, e.g. 0000040c -> 0000040C):
# `generate` reads the downloaded files by the key's name, and this file system tells case apart.
# Usage: add-keyboard-layouts.sh KLID...   e.g. add-keyboard-layouts.sh 00000409 00000407
set -eu
[ $# -gt 0 ] || { echo "Usage: $0 KLID..." >&2; exit 1; }
key="${MONO_REGISTRY_PATH:-/etc/mono/registry}/LocalMachine/system/currentcontrolset/control/keyboard layouts"
for klid in "$@"; do
    mkdir -p "$key/$(printf %s "$klid" | tr a-f A-F)"
done
