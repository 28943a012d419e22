#!/usr/bin/env python3
"""STAND-IN for a device: plays a TP-UART (TP-UART2 host protocol) with a KNX TP1 bus of simulated
devices behind it. It is not a real TP-UART, bus or KNX device; it answers only what knxd's tpuarts
driver and the management tools in knxd_mgmt.py need. It talks on stdin/stdout, to be run on a pty:

  socat PTY,link=/dev/obrevioKNX,raw,echo=0 EXEC:"python3 stubs/bus/tpuart_bus.py stubs/bus/devices.json"

Devices come from the JSON file given as argument. -v traces to stderr.
"""
import json
import os
import sys
import termios

VERBOSE = "-v" in sys.argv[1:]
PDT_SIZE = {0x00: 1, 0x01: 1, 0x02: 1, 0x04: 2, 0x3E: 1}
PDT_SIZE.update({0x11 + i: i + 1 for i in range(10)})  # PDT_GENERIC_01..10


def unsettle_pty(path="/dev/obrevioKNX"):
    """A pty drops PARENB, so a knxd restarted on the same pty finds every setting it asks for already
    there, and glibc's tcsetattr then fails with EINVAL ("tcsetattr ... failed"). After knxd has set
    the pty up (its U_Reset.req), put the baud rate back to 38400 (meaningless on a pty) so that the
    next knxd changes something."""
    try:
        fd = os.open(path, os.O_RDWR | os.O_NOCTTY | os.O_NONBLOCK)
        a = termios.tcgetattr(fd)
        a[4] = a[5] = termios.B38400
        termios.tcsetattr(fd, termios.TCSANOW, a)
        os.close(fd)
    except OSError:
        pass


def log(*a):
    if VERBOSE:
        print("tpuart_bus:", *a, file=sys.stderr, flush=True)


def ia(s):
    a, b, c = (int(x) for x in s.split("."))
    return (a << 12) | (b << 8) | c


def ga(s):
    a, b, c = (int(x) for x in s.split("/"))
    return (a << 11) | (b << 8) | c


def checksum(frame):
    c = 0
    for b in frame:
        c ^= b
    return c ^ 0xFF


def make_frame(src, dst, group, tpdu):
    """TP1 frame with checksum; extended frame when the TPDU is longer than 16 bytes."""
    if len(tpdu) <= 16:
        f = bytes([0xBC, src >> 8, src & 0xFF, dst >> 8, dst & 0xFF,
                   (0x80 if group else 0) | 0x60 | (len(tpdu) - 1)]) + tpdu
    else:
        f = bytes([0x3C, (0x80 if group else 0) | 0x60, src >> 8, src & 0xFF, dst >> 8, dst & 0xFF,
                   len(tpdu) - 1]) + tpdu
    return f + bytes([checksum(f)])


def apdu(apci, data=b""):
    """2-byte APCI (TPCI bits left 0) followed by data."""
    return bytes([(apci >> 8) & 0x03, apci & 0xFF]) + bytes(data)


class Prop:
    def __init__(self, obj, idx, d):
        self.obj, self.idx, self.pid, self.pdt = obj, idx, d["pid"], d["pdt"]
        self.value = bytearray.fromhex(d.get("value", ""))
        self.control = {int(k, 16): int(v, 16) for k, v in d.get("control", {}).items()} if "control" in d else None
        self.function = d.get("function")
        self.writable = d.get("writable", False) or self.control is not None
        self.size = PDT_SIZE.get(self.pdt, 1)
        self.max = max(1, len(self.value) // self.size)


class Device:
    def __init__(self, d):
        self.addr = ia(d["address"])
        self.serial = bytes.fromhex(d["serial"])
        self.mask = int(d["mask_version"], 16)
        self.groups = {ga(g["ga"]): [bytearray.fromhex(g["value"]), g.get("short", False)]
                       for g in d.get("group_objects", [])}
        self.mem = bytearray(0x10000)
        for k, v in d.get("memory", {}).items():
            a = int(k, 0)
            self.mem[a:a + len(bytes.fromhex(v))] = bytes.fromhex(v)
        self.mem[0x60] = 0x81 if d.get("prog_mode") else 0x00   # bit 0 = programming mode
        self.props = [Prop(o["index"], i, p) for o in d["objects"] for i, p in enumerate(o["properties"])]
        self.conn = None   # partner of the transport connection
        self.rx = self.tx = 0

    @property
    def prog(self):
        return bool(self.mem[0x60] & 1)

    def prop(self, obj, pid, idx=None):
        for p in self.props:
            if p.obj == obj and (p.pid == pid if pid else p.idx == idx):
                return p
        return None

    def send(self, out, dst, tpdu, group=False):
        out.append(make_frame(self.addr, dst, group, tpdu))

    # ---- frames from the bus ----
    def receive(self, src, dst, group, tpdu, out):
        tpci = tpdu[0]
        if group:
            if tpci & 0xFC == 0 and len(tpdu) >= 2:
                self.group_service(src, dst, tpdu, out)
            return
        if dst != self.addr:
            return
        if tpci == 0x80:                                   # T_Connect
            self.conn, self.rx, self.tx = src, 0, 0
            log("%04X connected from %04X" % (self.addr, src))
        elif tpci == 0x81:                                 # T_Disconnect
            if src == self.conn:
                self.conn = None
        elif tpci & 0xC3 == 0xC2:                          # T_ACK
            if src == self.conn and (tpci >> 2) & 0x0F == self.tx:
                self.tx = (self.tx + 1) & 0x0F
        elif tpci & 0xC0 == 0x40:                          # T_Data_Connected
            seq = (tpci >> 2) & 0x0F
            if src != self.conn:
                self.send(out, src, b"\x81")
                return
            if seq == self.rx:
                self.send(out, src, bytes([0xC2 | (seq << 2)]))
                self.rx = (self.rx + 1) & 0x0F
                resp = self.management(tpdu)
                if resp is not None:
                    resp = bytes([0x40 | (self.tx << 2) | resp[0]]) + resp[1:]
                    self.send(out, src, resp)
            elif seq == (self.rx - 1) & 0x0F:              # repeated frame: acknowledge again
                self.send(out, src, bytes([0xC2 | (seq << 2)]))
        elif tpci & 0xFC == 0x00:                          # T_Data_Individual (connectionless)
            resp = self.management(tpdu)
            if resp is not None:
                self.send(out, src, resp)

    def group_service(self, src, dst, tpdu, out):
        apci = ((tpdu[0] & 3) << 8) | tpdu[1]
        if dst == 0:                                       # broadcast
            if apci == 0x100 and self.prog:                # A_IndividualAddress_Read
                self.send(out, 0, apdu(0x140), True)
            elif apci == 0x0C0 and self.prog and len(tpdu) >= 4:   # A_IndividualAddress_Write
                self.addr = (tpdu[2] << 8) | tpdu[3]
                log("new individual address %04X" % self.addr)
            elif apci == 0x3DC and tpdu[2:8] == self.serial:        # A_IndividualAddressSerialNumber_Read
                self.send(out, 0, apdu(0x3DD, self.serial + b"\x00\x00"), True)
            return
        go = self.groups.get(dst)
        if go is None:
            return
        if apci == 0x000:                                  # A_GroupValue_Read
            val, short = go
            if short:
                self.send(out, dst, apdu(0x040 | (val[0] & 0x3F) if val else 0x040), True)
            else:
                self.send(out, dst, apdu(0x040, val), True)
        elif apci & 0x3C0 == 0x080:                        # A_GroupValue_Write
            go[0], go[1] = (bytearray(tpdu[2:]), False) if len(tpdu) > 2 else (bytearray([apci & 0x3F]), True)
            log("group %04X = %s" % (dst, go[0].hex()))

    # ---- application layer services on an individual address; returns the response APDU ----
    def management(self, tpdu):
        apci = ((tpdu[0] & 3) << 8) | tpdu[1]
        d = tpdu[2:]
        if apci & 0x3C0 == 0x300:                          # A_DeviceDescriptor_Read
            if apci & 0x3F == 0:
                return apdu(0x340, [self.mask >> 8, self.mask & 0xFF])
            return apdu(0x37F)
        if apci & 0x3C0 == 0x200 and len(d) >= 2:          # A_Memory_Read
            n, a = apci & 0x3F, (d[0] << 8) | d[1]
            return apdu(0x240 | n, d[0:2] + self.mem[a:a + n])
        if apci & 0x3C0 == 0x280 and len(d) >= 2:          # A_Memory_Write
            a = (d[0] << 8) | d[1]
            data = d[2:2 + (apci & 0x3F)]
            self.mem[a:a + len(data)] = data
            return None
        if apci & 0x3C0 == 0x380:                          # A_Restart (basic): leaves programming mode
            self.mem[0x60] = 0x00
            self.conn = None
            log("%04X restarted" % self.addr)
            return None
        if apci in (0x3D5, 0x3D7) and len(d) >= 4:         # A_PropertyValue_Read / _Write
            obj, pid, n, start = d[0], d[1], d[2] >> 4, ((d[2] & 0x0F) << 8) | d[3]
            p = self.prop(obj, pid)
            err = apdu(0x3D6, [obj, pid, start >> 8, start & 0xFF])
            if p is None or p.function:
                return err
            if apci == 0x3D7:
                if not p.writable:
                    return err
                if p.control is not None:                  # PDT_CONTROL: write an event, answer the state
                    ev = d[4] if len(d) > 4 else 0
                    p.value[0] = p.control.get(ev, 3)
                    return apdu(0x3D6, [obj, pid, 0x10, 0x01, p.value[0]])
                if start == 0 or start + n - 1 > p.max:
                    return err
                p.value[(start - 1) * p.size:(start - 1 + n) * p.size] = d[4:4 + n * p.size]
            if start == 0:                                 # current number of elements
                return apdu(0x3D6, [obj, pid, 0x10, 0x00, p.max >> 8, p.max & 0xFF])
            if n == 0 or start + n - 1 > p.max:
                return err
            return apdu(0x3D6, d[0:4] + p.value[(start - 1) * p.size:(start - 1 + n) * p.size])
        if apci == 0x3D8 and len(d) >= 3:                  # A_PropertyDescription_Read
            obj, pid, idx = d[0], d[1], d[2]
            p = self.prop(obj, pid, idx)
            if p is None:
                return apdu(0x3D9, [obj, pid, idx, 0, 0, 0, 0])
            return apdu(0x3D9, [obj, p.pid, p.idx, (0x80 if p.writable else 0) | p.pdt,
                                p.max >> 8, p.max & 0xFF, 0x33])
        if apci == 0x2C7 and len(d) >= 2:                  # A_FunctionPropertyCommand
            p = self.prop(d[0], d[1])
            if p is None or not p.function:
                return apdu(0x2C9, [d[0], d[1], 128])      # no function property
            return apdu(0x2C9, [d[0], d[1], 0] + list(d[2:]))   # "echo": return code 0, input as data
        return None


class Bus:
    def __init__(self, devices):
        self.devices = devices

    def transmit(self, f):
        """A frame from knxd: (acknowledged by some device, the frames the devices answer)."""
        ext = not (f[0] & 0x80)
        group = bool(f[1 if ext else 5] & 0x80)
        src, dst = (f[1 + ext] << 8) | f[2 + ext], (f[3 + ext] << 8) | f[4 + ext]
        tpdu = bytes(f[7:-1] if ext else f[6:-1])
        if group:
            acked = dst == 0 or any(dst in d.groups for d in self.devices)
        else:
            acked = any(d.addr == dst for d in self.devices)
        out = []
        for d in self.devices:
            d.receive(src, dst, group, tpdu, out)
        return acked, out


def main():
    cfg = json.load(open([a for a in sys.argv[1:] if a != "-v"][0]))
    bus = Bus([Device(d) for d in cfg["devices"]])
    frame = bytearray()     # frame being taken from knxd (U_L_DataStart/Cont/End + data byte)
    data_at = None          # (index, is_end) when the next byte is a frame byte
    skip = 0                # address bytes still expected after U_SetAddress
    while True:
        data = os.read(0, 1024)
        if not data:
            break
        out = bytearray()
        for c in data:
            if skip:
                skip -= 1
            elif data_at is not None:
                idx, end = data_at
                data_at = None
                del frame[idx:]
                frame.append(c)
                if end:
                    out += take_frame(bus, bytes(frame))
                    frame.clear()
            elif c == 0x01:                                # U_Reset.req -> U_Reset.ind
                frame.clear()
                out.append(0x03)
                unsettle_pty()
            elif c == 0x02:                                # U_State.req -> U_State.ind, no error
                out.append(0x07)
            elif c == 0x28:                                # U_SetAddress, 2 address bytes follow
                skip = 2
            elif c & 0xF8 == 0x10:                         # U_AckInformation: acks are the devices' job here
                pass
            elif c & 0xC0 == 0x80:                         # U_L_DataStart / U_L_DataCont
                data_at = (c & 0x3F, False)
            elif c & 0xC0 == 0x40 and c >= 0x47:           # U_L_DataEnd (index of the checksum)
                data_at = (c & 0x3F, True)
            else:
                log("ignored host byte %02X" % c)
        if out:
            os.write(1, bytes(out))


def take_frame(bus, f):
    """A frame knxd sends: L_Data.con (positive when a device acknowledges it), then the answers."""
    if len(f) < 8 or checksum(f[:-1]) != f[-1]:
        log("bad frame", f.hex())
        return b"\x0B"
    log("knxd ->", f.hex())
    acked, answers = bus.transmit(f)
    out = bytearray(b"\x8B" if acked else b"\x0B")
    for r in answers:
        log("bus  ->", r.hex())
        out += r
    return out


if __name__ == "__main__":
    main()
