# Sourced by the nios2-download, nios2-terminal and nios2-gdb-server stand-ins: the "board" is a
# folder (NIOS2_BOARD_DIR, default ~/.nios2_board) that holds the downloaded program, its JTAG
# UART input (a fifo) and output (a file), and the pid of the running program.
BOARD="${NIOS2_BOARD_DIR:-$HOME/.nios2_board}"
mkdir -p "$BOARD"
[ -p "$BOARD/jtag_in" ] || mkfifo "$BOARD/jtag_in"
touch "$BOARD/jtag_out"
CABLE="USB-Blaster [1-1]"

board_stop() {
    if [ -f "$BOARD/pid" ]; then
        kill "$(cat "$BOARD/pid")" 2>/dev/null
        rm -f "$BOARD/pid"
    fi
}
