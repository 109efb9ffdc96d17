#!/bin/sh
# Builds the SADP stand-in runtime into $1 (called by tests/Program.Tests/Program.Tests.csproj):
#   $1/kernel32.dll.so                         next to the worker's CaltaRio.dll
#   $1/sadp/runtime/x64/{Sadp.dll,libcrypto-3-x64.dll,libssl-3-x64.dll}   the runtime folder
#   $1/sadp/sadp-runtime-manifest.json         two levels above it, with the files' SHA-256
set -e
here=$(dirname "$0")
out=$1
runtime=$out/sadp/runtime/x64
mkdir -p "$runtime"
gcc -shared -fPIC -O2 -o "$out/kernel32.dll.so" "$here/kernel32.c"
gcc -shared -fPIC -O2 -o "$runtime/Sadp.dll" "$here/sadp.c"
gcc -shared -fPIC -O2 -o "$runtime/libcrypto-3-x64.dll" "$here/companion.c"
gcc -shared -fPIC -O2 -o "$runtime/libssl-3-x64.dll" "$here/companion.c"
entries=
for name in Sadp.dll libcrypto-3-x64.dll libssl-3-x64.dll; do
  hash=$(sha256sum "$runtime/$name" | cut -c1-64)
  entries="$entries${entries:+,}{\"path\":\"$name\",\"sha256\":\"$hash\"}"
done
printf '{"files":[%s]}\n' "$entries" > "$out/sadp/sadp-runtime-manifest.json"
