#!/usr/bin/env python3
"""STAND-IN for knxd's management tools (mpropread, mpropwrite, mread, mwrite, maskver, writeaddress,
mrestart) and groupresponse, installed under those names in /usr/local/bin; the name it is called by
picks the tool (or the first argument when called as knxd_mgmt.py).

Debian's knxd 0.14 does not serve the management requests its own m* tools send (its README: "knxd
currently does not support these commands"), so these stand-ins hand on to knxd through its client
socket instead: raw TPDUs (EIB_OPEN_T_TPDU), with the transport connection (T_Connect, numbered
T_Data, T_ACK) and the application-layer services built here, and EIB_OPEN_T_BROADCAST for the
individual address. Arguments are those FalconBusManager.CallKNXDTool
builds:
  mpropread  local:/tmp/eib <ia> <obj> <pid> <start> <count>          -> prints the bytes read
  mpropwrite local:/tmp/eib <ia> <obj> <pid> <start> <count> XX ..    -> prints the response bytes
  mread      local:/tmp/eib <ia> <address> <count>   (decimal, or 0x..) -> prints the bytes read
  mwrite     local:/tmp/eib <ia> <address>@HEX ...   -> writes; for one pair prints the bytes read back
  maskver    local:/tmp/eib <ia>                     -> prints the mask version (2 bytes)
  writeaddress local:/tmp/eib <ia>                   -> the one device in programming mode takes <ia>
  mrestart   local:/tmp/eib <ia>                     -> A_Restart
  groupresponse local:/tmp/eib <ga> XX ..            -> A_GroupValue_Response with these bytes
    (knxtool's groupresponse of Debian's knxd 0.14 fails with "Open failed" after connecting)
Output is hex bytes and spaces only; errors go to stderr with exit code 1.
"""
import os
import socket
import struct
import sys
import time

EIB_OPEN_T_GROUP, EIB_OPEN_T_BROADCAST, EIB_OPEN_T_TPDU, EIB_APDU_PACKET = 0x22, 0x23, 0x24, 0x25
TIMEOUT = 6.0


class Fail(Exception):
    pass


def ga(s):
    a, b, c = (int(x) for x in s.split("/"))
    return (a << 11) | (b << 8) | c


def ia(s):
    a, b, c = (int(x) for x in s.split("."))
    return (a << 12) | (b << 8) | c


def num(s):
    return int(s, 16) if s.lower().startswith("0x") else int(s)


def apdu(apci, data=b""):
    return bytes([(apci >> 8) & 0x03, apci & 0xFF]) + bytes(data)


def apci_of(a):
    return ((a[0] & 3) << 8) | a[1]


class Knxd:
    """One client connection to knxd: raw TPDUs, broadcast, or one group address (write only)."""

    def __init__(self, url, kind, dest=0, write_only=0):
        if not url.startswith("local:"):
            raise Fail("only local:<socket> urls are supported")
        self.s = socket.socket(socket.AF_UNIX, socket.SOCK_STREAM)
        self.s.connect(url[6:])
        self.buf = b""
        self.send(struct.pack(">HHB", kind, dest, write_only))
        r = self.recv(TIMEOUT)
        if r is None or struct.unpack(">H", r[:2])[0] != kind:
            raise Fail("knxd refused the connection")

    def send(self, msg):
        self.s.sendall(struct.pack(">H", len(msg)) + msg)

    def recv(self, timeout):
        end = time.time() + timeout
        while True:
            if len(self.buf) >= 2:
                n = struct.unpack(">H", self.buf[:2])[0]
                if len(self.buf) >= n + 2:
                    m, self.buf = self.buf[2:n + 2], self.buf[n + 2:]
                    return m
            left = end - time.time()
            if left <= 0:
                return None
            self.s.settimeout(left)
            try:
                d = self.s.recv(4096)
            except socket.timeout:
                return None
            if not d:
                return None
            self.buf += d

    def recv_packet(self, timeout):
        """(source address, TPDU or broadcast APDU), or None on timeout."""
        m = self.recv(timeout)
        if m is None or len(m) < 5 or struct.unpack(">H", m[:2])[0] != EIB_APDU_PACKET:
            return None
        return struct.unpack(">H", m[2:4])[0], m[4:]

    def close(self):
        self.s.close()


class Connection(Knxd):
    """Connection-oriented transport to one device, run here (T_Connect, numbered T_Data, T_ACK)."""

    def __init__(self, url, dest):
        super().__init__(url, EIB_OPEN_T_TPDU)
        self.dest, self.tx, self.rx = dest, 0, 0
        self.send_tpdu(b"\x80")                             # T_Connect

    def send_tpdu(self, tpdu):
        self.send(struct.pack(">HH", EIB_APDU_PACKET, self.dest) + tpdu)

    def send_apdu(self, a):
        """T_Data_Connected, waits for the device's T_ACK."""
        self.send_tpdu(bytes([0x40 | (self.tx << 2) | (a[0] & 3)]) + a[1:])
        end = time.time() + 3
        while time.time() < end:
            p = self.recv_packet(end - time.time())
            if p and p[0] == self.dest and p[1][0] == 0xC2 | (self.tx << 2):
                self.tx = (self.tx + 1) & 0x0F
                return
            if p and p[0] == self.dest:
                self.data(p[1])
        raise Fail("no T_ACK from the device")

    def data(self, t):
        """A TPDU from the device; returns the APDU of a new T_Data_Connected, after acknowledging it."""
        if t[0] & 0xC0 == 0x40:
            seq = (t[0] >> 2) & 0x0F
            self.send_tpdu(bytes([0xC2 | (seq << 2)]))
            if seq == self.rx:
                self.rx = (self.rx + 1) & 0x0F
                return bytes([t[0] & 3]) + t[1:]
        elif t[0] == 0x81:
            raise Fail("the device closed the connection")
        return None

    def request(self, a, resp_apci, match=lambda r: True, mask=0x3FF):
        """Send an APDU and wait for the response service (APCI & mask == resp_apci)."""
        self.send_apdu(a)
        end = time.time() + TIMEOUT
        while time.time() < end:
            p = self.recv_packet(end - time.time())
            r = self.data(p[1]) if p and p[0] == self.dest else None
            if r and len(r) >= 2 and apci_of(r) & mask == resp_apci and match(r):
                return r
        raise Fail("no response from the device")

    def close(self):
        self.send_tpdu(b"\x81")                             # T_Disconnect
        time.sleep(0.1)
        super().close()


def hexline(b):
    return "".join("%02X " % x for x in b)


def mem_read(c, addr, count):
    out = b""
    while len(out) < count:
        n = min(12, count - len(out))
        a = addr + len(out)
        r = c.request(apdu(0x200 | n, [a >> 8, a & 0xFF]), 0x240,
                      lambda r: r[2:4] == bytes([a >> 8, a & 0xFF]), 0x3C0)
        if (r[1] & 0x3F) != n:
            raise Fail("memory read refused at 0x%04X" % a)
        out += r[4:4 + n]
    return out


def mem_write(c, addr, data):
    for i in range(0, len(data), 12):
        a, part = addr + i, data[i:i + 12]
        c.send_apdu(apdu(0x280 | len(part), bytes([a >> 8, a & 0xFF]) + part))


def prop_header(obj, pid, start, count):
    return [obj, pid, ((count & 0x0F) << 4) | ((start >> 8) & 0x0F), start & 0xFF]


def prop_request(c, apci, obj, pid, start, count, data=b""):
    r = c.request(apdu(apci, prop_header(obj, pid, start, count) + list(data)), 0x3D6,
                  lambda r: r[2] == obj and r[3] == pid)
    if r[4] >> 4 == 0:
        raise Fail("property %d/%d refused by the device" % (obj, pid))
    return r[6:]


def device_descriptor(c):
    r = c.request(apdu(0x300), 0x340, mask=0x3C0)
    return r[2:4]


def main():
    tool = os.path.basename(sys.argv[0])
    args = sys.argv[1:]
    if tool.startswith("knxd_mgmt") and args:
        tool, args = args[0], args[1:]
    if len(args) < 2:
        raise Fail("usage: %s local:<socket> <individual address> ..." % tool)
    url, rest = args[0], args[2:]
    if tool == "groupresponse":                 # knxtool's own groupresponse fails ("Open failed")
        g = Knxd(url, EIB_OPEN_T_GROUP, ga(args[1]), 1)
        g.send(struct.pack(">H", EIB_APDU_PACKET) + apdu(0x040, bytes(int(x, 16) for x in rest)))
        g.close()
        return
    dest = ia(args[1])
    if tool == "writeaddress":
        write_address(url, dest)
        return
    c = Connection(url, dest)
    try:
        if tool == "mpropread":
            obj, pid, start, count = (int(x) for x in rest[:4])
            print(hexline(prop_request(c, 0x3D5, obj, pid, start, count)), end="")
        elif tool == "mpropwrite":
            obj, pid, start, count = (int(x) for x in rest[:4])
            data = bytes(int(x, 16) for x in rest[4:])
            print(hexline(prop_request(c, 0x3D7, obj, pid, start, count, data)), end="")
        elif tool == "mread":
            print(hexline(mem_read(c, num(rest[0]), int(rest[1]))), end="")
        elif tool == "mwrite":
            pairs = [(num(p.split("@")[0]), bytes.fromhex(p.split("@")[1])) for p in rest]
            for addr, data in pairs:
                mem_write(c, addr, data)
            if len(pairs) == 1:
                print(hexline(mem_read(c, pairs[0][0], len(pairs[0][1]))), end="")
        elif tool == "maskver":
            print(hexline(device_descriptor(c)), end="")
        elif tool == "mrestart":
            c.send_apdu(apdu(0x380))
        else:
            raise Fail("unknown tool " + tool)
    finally:
        c.close()


def write_address(url, new):
    """As knxd's old writeaddress: new address must be free, exactly one device in programming mode."""
    c = Connection(url, new)
    try:
        device_descriptor(c)
        taken = True
    except Fail:
        taken = False
    finally:
        c.close()
    if taken:
        raise Fail("address %d.%d.%d is already in use" % (new >> 12, (new >> 8) & 15, new & 255))
    b = Knxd(url, EIB_OPEN_T_BROADCAST)
    try:
        b.send(struct.pack(">H", EIB_APDU_PACKET) + apdu(0x100))
        found, end = set(), time.time() + 3
        while time.time() < end:
            p = b.recv_packet(end - time.time())
            if p and len(p[1]) >= 2 and apci_of(p[1]) == 0x140:
                found.add(p[0])
        if len(found) != 1:
            raise Fail("%d devices in programming mode, need exactly one" % len(found))
        b.send(struct.pack(">H", EIB_APDU_PACKET) + apdu(0x0C0, [new >> 8, new & 0xFF]))
        time.sleep(0.2)
    finally:
        b.close()
    c = Connection(url, new)
    try:
        device_descriptor(c)
        pm = mem_read(c, 0x60, 1)[0]
        if pm & 1:                              # programming mode off, as knxd's X_Progmode_Off
            mem_write(c, 0x60, bytes([pm ^ 0x81]))
            if mem_read(c, 0x60, 1)[0] & 1:
                raise Fail("programming mode still on")
    finally:
        c.close()


if __name__ == "__main__":
    try:
        main()
    except (Fail, OSError, ValueError, IndexError) as e:
        print("%s: %s" % (os.path.basename(sys.argv[0]), e), file=sys.stderr)
        sys.exit(1)
