#!/usr/bin/env bash
# Stand-in for the Nios II EDS command shell: puts the stand-in EDS tools (bin/) and the
# nios2-elf toolchain stand-in (bin/gnu/.../bin, host gcc/gdb) on the PATH, then runs the given
# command, or an interactive bash without one.
ROOT="$(cd "$(dirname "${BASH_SOURCE[0]}")" && pwd)"
export SOPC_KIT_NIOS2="$ROOT"
export QUARTUS_ROOTDIR="$(dirname "$ROOT")/quartus"
export PATH="$ROOT/bin:$ROOT/bin/gnu/H-x86_64-pc-linux-gnu/bin:$QUARTUS_ROOTDIR/bin:$PATH"
if [ $# -gt 0 ]; then
    exec "$@"
fi
echo "------------------------------------------------"
echo "Nios II EDS 18.1 command shell (stand-in)"
echo "------------------------------------------------"
exec bash
