#!/usr/bin/env python3
"""Stand-in for the serial devices the serial monitor talks to (no hardware here).

Runs on one end of a pty pair made by socat; the IDE opens the other end:
    socat pty,raw,echo=0,link=/tmp/d/ttyV0 pty,raw,echo=0,link=/tmp/d/ttyV1 &
    python3 device.py /tmp/d/ttyV1 [--log commands.log]

What it answers, from the bytes it reads:
- text: every line (ended by \\r\\n, \\n or \\r) comes back as it was sent, terminator included;
  the line "plot" starts sending plot lines every 100 ms ("sin: <v> V" and
  "cos: <v> V / <t> ms"), "stop" ends them.
- logic analyzer (the OLS/SUMP commands of OlsInterface): 0x00 reset, 0x01 run, 5-byte commands
  0x80 divider-1 (LE24), 0x82 flags (bits 2-5: group 0-3 off), 0x83 samples to read (LE32),
  0x84 samples after the trigger (LE32), 0x02 is only logged, 0xC0 trigger mask, 0xC1 trigger values,
  0xC3 edge trigger (channel 1-based + 32 * rising). Its inputs are a 32-bit counter that counts
  the ticks of a 150 MHz clock; a capture samples it every `divider` ticks, waits for the trigger
  and sends the samples newest first, one byte per enabled group, group 0 first.
- camera: [101, hL, hH, wL, wH] (twice) then 114 gives one frame: 102, then per row 10 and
  w x (R, G, B) of a colour gradient that shifts with each frame.
Each command is written to the log file (one line each) when --log is given.
"""
import math
import os
import select
import sys
import termios
import time
import tty

MAX_TICKS_SEARCH = 1 << 22


class Device:
    def __init__(self, fd, log):
        self.fd = fd
        self.log = log
        self.pending = bytearray()
        self.last_byte = time.monotonic()
        self.plotting = False
        self.plot_start = 0.0
        self.next_plot = 0.0
        self.frame = 0
        self.divider = 1
        self.flags = 0
        self.read_count = 100
        self.delay_count = 100
        self.mask = 0
        self.values = 0
        self.edge_channel = 0
        self.edge_rising = 0

    def note(self, text):
        if self.log:
            with open(self.log, "a") as f:
                f.write(text + "\n")

    def send(self, data):
        view = memoryview(bytes(data))
        while view:
            _, writable, _ = select.select([], [self.fd], [], 1)
            if writable:
                view = view[os.write(self.fd, view):]

    # ---- byte stream ------------------------------------------------------------------------
    def feed(self, data):
        self.pending += data
        self.last_byte = time.monotonic()
        self.process(False)

    def process(self, idle):
        while self.pending:
            b = self.pending[0]
            if b in (0x00, 0x01, 0x02):
                self.sump_short(b)
                del self.pending[0]
            elif b >= 0x80:
                if len(self.pending) < 5:
                    return
                self.sump_long(bytes(self.pending[:5]))
                del self.pending[:5]
            elif b == 101 and self.camera_prefix():
                if len(self.pending) < 11:
                    if idle:  # not a camera request after all: treat it as text
                        self.text(len(self.pending))
                    return
                self.camera(bytes(self.pending[:11]))
                del self.pending[:11]
            else:
                end = self.line_end()
                if end < 0:
                    if idle and len(self.pending) > 4096:
                        self.text(len(self.pending))
                    return
                self.text(end)

    def camera_prefix(self):
        # The request so far could still be [101, h, h, w, w] twice and then 114.
        p = self.pending[:11]
        if any(p[i] != p[i - 5] for i in range(5, min(len(p), 10))):
            return False
        return len(p) < 11 or p[10] == 114

    def line_end(self):
        for i, c in enumerate(self.pending):
            if c == 10:
                return i + 1
            if c == 13:
                if i + 1 == len(self.pending):
                    return -1 if time.monotonic() - self.last_byte < 0.05 else i + 1
                return i + 2 if self.pending[i + 1] == 10 else i + 1
        return -1

    # ---- text -------------------------------------------------------------------------------
    def text(self, end):
        raw = bytes(self.pending[:end])
        del self.pending[:end]
        self.note("text " + raw.hex())
        self.send(raw)
        command = raw.strip(b"\r\n").decode("utf-8", "replace").strip()
        if command == "plot":
            self.plotting = True
            self.plot_start = time.monotonic()
            self.next_plot = self.plot_start
        elif command == "stop":
            self.plotting = False

    def plot(self):
        now = time.monotonic()
        if not self.plotting or now < self.next_plot:
            return
        self.next_plot += 0.1
        t = now - self.plot_start
        ms = int(t * 1000)
        self.send(("sin: %.3f V\ncos: %.3f V / %d ms\n" % (math.sin(t * 2), math.cos(t * 2), ms)).encode())

    # ---- logic analyzer ---------------------------------------------------------------------
    def sump_short(self, b):
        self.note("sump %02x" % b)
        if b == 0x01:
            self.capture()

    def sump_long(self, cmd):
        self.note("sump " + cmd.hex())
        value = int.from_bytes(cmd[1:5], "little")
        op = cmd[0]
        if op == 0x80:
            self.divider = (value & 0xFFFFFF) + 1
        elif op == 0x82:
            self.flags = value
        elif op == 0x83:
            self.read_count = value
        elif op == 0x84:
            self.delay_count = value
        elif op == 0xC0:
            self.mask = value
        elif op == 0xC1:
            self.values = value
        elif op == 0xC3:
            self.edge_channel = cmd[1] & 0x1F
            self.edge_rising = (cmd[1] >> 5) & 1

    def sample(self, j):
        return (j * self.divider) & 0xFFFFFFFF

    def triggered(self, j):
        if self.mask and (self.sample(j) & self.mask) != (self.values & self.mask):
            return False
        if self.edge_channel:
            bit = self.edge_channel - 1
            before = (self.sample(j - 1) >> bit) & 1
            now = (self.sample(j) >> bit) & 1
            if (before, now) != ((0, 1) if self.edge_rising else (1, 0)):
                return False
        return True

    def capture(self):
        pre = max(self.read_count - self.delay_count, 0)
        start = max(pre, 1)
        trigger = next((j for j in range(start, start + MAX_TICKS_SEARCH) if self.triggered(j)), None)
        if trigger is None:
            self.note("trigger not found")
            trigger = start
        self.note("trigger at sample %d" % trigger)
        groups = [g for g in range(4) if not (self.flags >> (2 + g)) & 1]
        out = bytearray()
        first = trigger - pre
        for j in range(first + self.read_count - 1, first - 1, -1):
            value = self.sample(j)
            for g in groups:
                out.append((value >> (8 * g)) & 0xFF)
        self.send(out)

    # ---- camera -----------------------------------------------------------------------------
    def camera(self, cmd):
        self.note("camera " + cmd.hex())
        h = cmd[1] | cmd[2] << 8
        w = cmd[3] | cmd[4] << 8
        shift = self.frame * 16
        self.frame += 1
        out = bytearray([102])
        for y in range(h):
            out.append(10)
            row = bytearray(3 * w)
            g = (y * 255 // max(h - 1, 1)) & 0xFF
            for x in range(w):
                row[3 * x] = (x * 255 // max(w - 1, 1) + shift) & 0xFF
                row[3 * x + 1] = g
                row[3 * x + 2] = 128
            out += row
        self.send(out)


def main():
    if len(sys.argv) < 2:
        print(__doc__)
        sys.exit(2)
    path = sys.argv[1]
    log = sys.argv[sys.argv.index("--log") + 1] if "--log" in sys.argv else None
    fd = os.open(path, os.O_RDWR | os.O_NOCTTY)
    tty.setraw(fd)
    attrs = termios.tcgetattr(fd)
    attrs[3] &= ~termios.ECHO
    termios.tcsetattr(fd, termios.TCSANOW, attrs)
    device = Device(fd, log)
    while True:
        readable, _, _ = select.select([fd], [], [], 0.02)
        if readable:
            try:
                data = os.read(fd, 65536)
            except OSError:
                data = b""
            if data:
                device.feed(data)
        elif device.pending and time.monotonic() - device.last_byte > 0.2:
            device.process(True)
        device.plot()


if __name__ == "__main__":
    main()
