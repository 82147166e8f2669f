#!/usr/bin/env python3
# Stand-in for the DSP voice-processor board on its CP210x USB-UART, and for the Silabser
# driver that registers the port when the board is plugged in: a pty registered in Mono's
# file registry. It answers UartSp's status requests with the parameter block it is given.
# Usage: dspdevice.py B0 .. B31 [SECONDS]   (devPrms order; SECONDS: unplugged after them)
import os, pty, select, signal, sys, time, tty

CRC_TABLE = [0x0000, 0x1081, 0x2102, 0x3183, 0x4204, 0x5285, 0x6306, 0x7387,
             0x8408, 0x9489, 0xa50a, 0xb58b, 0xc60c, 0xd68d, 0xe70e, 0xf78f]


def crc16(data):
    crc = 0xFFFF
    for d in data:
        crc = (crc >> 4) ^ CRC_TABLE[(crc ^ d) & 0xF]
        crc = (crc >> 4) ^ CRC_TABLE[(crc ^ (d >> 4)) & 0xF]
    return crc


def frame(code, data):
    size = len(data)
    body = bytes([code, ~(code + (size >> 8) + (size & 0xFF)) & 0xFF, size >> 8, size & 0xFF]) + data
    body += crc16(body).to_bytes(2, "big")
    return b"\xC0" + body.replace(b"\xDB", b"\xDB\xDD").replace(b"\xC0", b"\xDB\xDC") + b"\xC0"


def unframe(raw):
    body = raw.replace(b"\xDB\xDC", b"\xC0").replace(b"\xDB\xDD", b"\xDB")
    if len(body) < 6 or body[1] != ~(body[0] + body[2] + body[3]) & 0xFF:
        return None
    if int.from_bytes(body[2:4], "big") != len(body) - 6 or crc16(body[:-2]) != int.from_bytes(body[-2:], "big"):
        return None
    return body[0], body[4:-2]


def main():
    block = bytes(int(v, 0) for v in sys.argv[1:33])
    end = time.monotonic() + float(sys.argv[33]) if len(sys.argv) > 33 else None
    master, slave = pty.openpty()
    tty.setraw(slave)
    os.set_blocking(master, False)
    key = os.path.join(os.environ["MONO_REGISTRY_PATH"], "LocalMachine", "hardware", "devicemap", "serialcomm")
    os.makedirs(key, exist_ok=True)
    values = os.path.join(key, "values.xml")
    with open(values, "w") as f:
        f.write('<values>\n<value name="\\Device\\Silabser0" type="string">%s</value>\n</values>\n' % os.ttyname(slave))
    signal.signal(signal.SIGTERM, lambda *_: sys.exit(0))
    try:
        rest = b""
        while end is None or time.monotonic() < end:
            if not select.select([master], [], [], 0.1)[0]:
                continue
            *raws, rest = (rest + os.read(master, 4096)).split(b"\xC0")
            for msg in filter(None, map(unframe, raws)):
                print("code %d length %d payload %s" % (msg[0], len(msg[1]), msg[1].hex()), flush=True)
                if msg[0] == 0:
                    try:
                        os.write(master, frame(0, block))
                    except BlockingIOError:
                        pass  # the program does not read: the UART drops what its buffer can't hold
    except KeyboardInterrupt:
        pass
    finally:
        os.remove(values)


main()
