# Stand-in for ModelSim (Intel FPGA edition), which can't be had here: shared part of the vlib,
# vmap, vcom, vlog and vsim scripts beside it. They hand the work to GHDL (VHDL) and Icarus
# Verilog and print ModelSim's message forms on stdout: "** Error: <file>(<line>): <message>",
# "** Warning: ..." and a closing "Errors: N, Warnings: M".

# Reads "-work <lib>", "-sv" and file names from the arguments; other options are ignored.
parse_args() {
  LIB=work; SV=0; FILES=()
  while [ $# -gt 0 ]; do
    case "$1" in
      -work) LIB="$2"; shift ;;
      -sv) SV=1 ;;
      -*) ;;
      *) FILES+=("$1") ;;
    esac
    shift
  done
}

# Rewrites "file:line[:col]: [error:|warning:] message" lines of a tool into ModelSim's form and
# counts them into ERRORS and WARNINGS.
ERRORS=0; WARNINGS=0
report() {
  while IFS= read -r line; do
    if [[ "$line" =~ ^([^:]+):([0-9]+):([0-9]+:)?[[:space:]]*(warning:|error:)?[[:space:]]*(.*)$ ]]; then
      if [ "${BASH_REMATCH[4]}" = "warning:" ]; then
        WARNINGS=$((WARNINGS + 1)); echo "** Warning: ${BASH_REMATCH[1]}(${BASH_REMATCH[2]}): ${BASH_REMATCH[5]}"
      else
        ERRORS=$((ERRORS + 1)); echo "** Error: ${BASH_REMATCH[1]}(${BASH_REMATCH[2]}): ${BASH_REMATCH[5]}"
      fi
    elif [ -n "$line" ]; then
      echo "$line"
    fi
  done
}

summary() {
  echo "Errors: $ERRORS, Warnings: $WARNINGS"
  [ "$ERRORS" = 0 ]
}
