#!/usr/bin/env python3
"""Stands in for a Modbus RTU instrument on a serial line: a pseudo-terminal whose far end answers
read holding registers (0x03) for one unit.

    python3 stubs/modbus_device.py LINK UNIT [ADDRESS=VALUE ...]

LINK becomes a symlink to the terminal, whose path is printed. Addresses not given read 0. It runs
until it is ended."""
import os
import select
import sys
import termios
import tty


def crc16(data):
    """CRC-16/Modbus: initial 0xFFFF, reflected polynomial 0xA001; sent low byte first."""
    crc = 0xFFFF
    for byte in data:
        crc ^= byte
        for _ in range(8):
            crc = (crc >> 1) ^ 0xA001 if crc & 1 else crc >> 1
    return bytes([crc & 0xFF, crc >> 8])


def answer(frame, unit, registers):
    """The reply to one frame, or None where a device on a bus stays silent."""
    if len(frame) < 4 or crc16(frame[:-2]) != frame[-2:] or frame[0] != unit:
        return None
    function = frame[1]
    if function == 0x03 and len(frame) == 8:
        start, count = int.from_bytes(frame[2:4], "big"), int.from_bytes(frame[4:6], "big")
        words = b"".join(registers.get(start + i, 0).to_bytes(2, "big") for i in range(count))
        reply = bytes([unit, function, len(words)]) + words
    else:
        reply = bytes([unit, function | 0x80, 0x01])
    return reply + crc16(reply)


def main():
    link, unit = sys.argv[1], int(sys.argv[2], 0)
    registers = {int(a, 0): int(v, 0) for a, v in (pair.split("=") for pair in sys.argv[3:])}
    master, slave = os.openpty()
    tty.setraw(slave)
    settings = termios.tcgetattr(slave)
    if os.path.lexists(link):
        os.remove(link)
    os.symlink(os.ttyname(slave), link)
    print(os.ttyname(slave), flush=True)
    while True:
        # A frame ends with a pause on the line, as in RTU framing.
        frame = os.read(master, 256)
        while select.select([master], [], [], 0.02)[0]:
            frame += os.read(master, 256)
        reply = answer(frame, unit, registers)
        # The terminal keeps its last opener's settings, which the next open with other parity may
        # refuse; put back the first ones before the reply is queued.
        termios.tcsetattr(slave, termios.TCSANOW, settings)
        if reply:
            os.write(master, reply)


if __name__ == "__main__":
    main()
