#!/usr/bin/env python3
"""Stand-in for a controller on a serial port: a pseudo-terminal linked at the path given.

A line ending in "?" is answered with that line less the "?", followed by the value last
written under that name. Any other line stores its value and gets no answer: its name is
the text up to and including its first run of letters, its value the rest. Lines end in
CR LF. Runs until it is ended.
"""
import os
import re
import signal
import sys
import tty

TERMINATOR = b"\r\n"


def main(link):
    master, slave = os.openpty()
    # Raw mode: no echo and no line-ending translation. The slave stays open here, so a
    # client may close the port and open it again.
    tty.setraw(slave)
    if os.path.lexists(link):
        os.remove(link)
    os.symlink(os.ttyname(slave), link)
    values = {}
    buffer = b""
    signal.signal(signal.SIGTERM, lambda signum, frame: sys.exit(0))
    print("device ready at " + link, flush=True)
    try:
        while True:
            buffer += os.read(master, 4096)
            while TERMINATOR in buffer:
                line, buffer = buffer.split(TERMINATOR, 1)
                text = line.decode("ascii", "replace")
                if text.endswith("?"):
                    name = text[:-1]
                    os.write(master, (name + values.get(name, "")).encode("ascii") + TERMINATOR)
                else:
                    match = re.match(r"[^A-Za-z]*[A-Za-z]+", text)
                    if match:
                        values[match.group(0)] = text[match.end():]
    finally:
        os.remove(link)


if __name__ == "__main__":
    main(sys.argv[1])
