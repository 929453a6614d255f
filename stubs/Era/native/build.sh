#!/bin/sh
# Builds the stand-ins of ESET's native client libraries (see ServerApi.c, eraapi.c) with the machine's gcc
# (x86-64 or arm64): lib/libServerApi.so (ERA 6/7 ServerApi) and, when eraapi.c is present, lib/liberaapi.so (ERA 5).
set -e
cd "$(dirname "$0")"
CC=${CC:-gcc}
mkdir -p lib
$CC -shared -fPIC -O2 -Wall -o lib/libServerApi.so ServerApi.c -lpthread
if [ -f eraapi.c ]; then
    $CC -shared -fPIC -O2 -Wall -o lib/liberaapi.so eraapi.c -lpthread
fi
