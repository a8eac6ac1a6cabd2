#!/usr/bin/env bash
# Part of the CAD stand-in (stubs/): registers stand-in SolidWorks installations in Mono's
# registry, or removes them again. Each release gets a folder holding an empty placeholder
# SLDWORKS.exe, the HKLM key SOFTWARE\SOLIDWORKS\SOLIDWORKS <release>\Setup naming that folder,
# and the HKCR ProgId SldWorks.Application.<year - 1992> whose CLSID's LocalServer32 names the exe.
# Mono keeps its registry as folders (lower-cased key names) with a values.xml each, under
# $MONO_REGISTRY_PATH or /etc/mono/registry. The folders go under $SOLIDWORKS_STANDIN_DIR
# (default ~/.local/share/solidworks-standin); remove also drops the emptied parent folders.
# Usage: register-installation.sh add|remove <release>...   (e.g. add 2023 2024)
set -eu
store=${MONO_REGISTRY_PATH:-/etc/mono/registry}
base=${SOLIDWORKS_STANDIN_DIR:-$HOME/.local/share/solidworks-standin}
verb=${1:-}
[ $# -ge 2 ] && { [ "$verb" = add ] || [ "$verb" = remove ]; } || { echo "usage: $0 add|remove <release>..." >&2; exit 2; }
shift

# Writes the one string value $2 (named $3, default value when empty) as key folder $1.
write_value() {
  mkdir -p "$1"
  printf '<values>\n<value name="%s"\ntype="string">%s</value>\n</values>\n' "${3:-}" "$2" > "$1/values.xml"
}

for release in "$@"; do
  year=${release%%[!0-9]*}
  [ -n "$year" ] || { echo "release must start with its year: $release" >&2; exit 2; }
  progid="sldworks.application.$((year - 1992))"
  hash=$(printf %s "$release" | md5sum | tr a-f A-F)
  clsid="{${hash:0:8}-${hash:8:4}-${hash:12:4}-${hash:16:4}-${hash:20:12}}"
  folder="$base/SOLIDWORKS $release"
  setup="$store/LocalMachine/software/solidworks/solidworks ${release,,}"
  server="$store/ClassesRoot/clsid/${clsid,,}"
  if [ "$verb" = add ]; then
    mkdir -p "$folder" && : > "$folder/SLDWORKS.exe"
    write_value "$setup/setup" "$folder" "SolidWorks Folder"
    write_value "$store/ClassesRoot/$progid/clsid" "$clsid"
    write_value "$server/localserver32" "\"$folder/SLDWORKS.exe\""
  else
    rm -rf "$setup" "$server" "$store/ClassesRoot/$progid"
    rm -f "$folder/SLDWORKS.exe" && rmdir "$folder" 2>/dev/null || true
  fi
done
[ "$verb" = remove ] && rmdir "$store/LocalMachine/software/solidworks" "$store/ClassesRoot/clsid" "$base" 2>/dev/null || true
