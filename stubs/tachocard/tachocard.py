#!/usr/bin/env python3
"""Stand-in for a tachograph card (driver or company, first or second generation) in Debian's
vsmartcard-vpcd virtual reader ("Virtual PCD 00 00"). It is no real card: its files are built
from the description given on the command line, and its signatures, certificates and secure
messaging checksums are keyed SHA-256 digests of the card's own key, not RSA/ECDSA/TDES/AES
(the service never verifies them).

It connects to vpcd on 127.0.0.1:35963 (2-byte big-endian length, then a 1-byte control:
0 power off, 1 power on, 2 reset, 4 send ATR, or an APDU; the ATR and each APDU are answered
the same way) and reconnects when pcscd restarts. Ending the program removes the card.

Files: MF with EF ICC 0002 and EF IC 0005; DF Tachograph (FF 54 41 43 48 4F) with the first
generation files; second generation cards also DF Tachograph_G2 (FF 53 4D 52 44 54). Sizes follow
EF 0501's record counts as the tachograph card specification sets them.

Commands: SELECT (00 A4) MF (P1 00, 3F00), EF by id (P1 00/02), DF by name (P1 04); READ BINARY
(00 B0, offset in P1P2); UPDATE BINARY (00 D6); PERFORM HASH of the current EF (80 2A 90 00);
COMPUTE DIGITAL SIGNATURE over that hash (00 2A 9E 9A); the authentication a company card's jobs
relay: MSE:SET (00 22), PSO:VERIFY CERTIFICATE (00 2A 00 AE), INTERNAL AUTHENTICATE (00 88, 16
bytes in, 128 out), GET CHALLENGE (00 84, 8 bytes), EXTERNAL AUTHENTICATE (00 82), GENERAL
AUTHENTICATE (00 86, 7C{80 key} in, 7C{81 nonce 82 token} out), and after an authentication
READ BINARY with secure messaging (0C B0, 97 Le and 8E MAC objects in; 81 data and 8E MAC out,
MAC 4 bytes after EXTERNAL and 8 after GENERAL AUTHENTICATE). A command giving data but sent
without Le (T=0 style) answers 61xx and its data comes with GET RESPONSE (00 C0). Anything else
gets an error status word. With --t0 it answers as a T=0 card does: a command carrying both data
and Le gets 6700.

Example: tachocard.py --type driver --gen 2 --number DF00000123456001 --holder Muster
  --first-names Anna --nation 0D --authority KBA --issued 2024-01-01 --valid-from 2024-01-01
  --expiry 2029-01-01 --counts 12,24,13776,84,112,252,56,84
"""
import argparse, calendar, hashlib, hmac, os, socket, struct, sys, time

TACHO, SMRDT = bytes.fromhex("FF544143484F"), bytes.fromhex("FF534D524454")
KINDS = {"driver": 1, "company": 4, "other": 0}


def date(s):
    return calendar.timegm(time.strptime(s, "%Y-%m-%d"))


def name(text, n=36):
    """Name field: code page byte (ISO-8859-1) then the text padded with spaces."""
    return b"\x01" + text.encode("latin-1")[:n - 1].ljust(n - 1, b" ")


def tlv(tag, value):
    n = len(value)
    return tag + (bytes([n]) if n < 0x80 else bytes([0x81, n]) if n < 0x100 else bytes([0x82]) + n.to_bytes(2, "big")) + value


def parse_tlv(data):
    """Simple-TLV / BER list as {tag: value}; None when malformed."""
    out, i = {}, 0
    try:
        while i < len(data):
            tag = data[i:i + 1]
            i += 1
            if tag[0] & 0x1F == 0x1F:
                while True:
                    tag += data[i:i + 1]
                    i += 1
                    if not tag[-1] & 0x80:
                        break
            n = data[i]
            i += 1
            if n & 0x80:
                k = n & 0x7F
                n = int.from_bytes(data[i:i + k], "big")
                i += k
            if i + n > len(data):
                return None
            out[tag] = data[i:i + n]
            i += n
    except IndexError:
        return None
    return out


class Card:
    def __init__(self, a):
        self.a, self.gen = a, a.gen
        number = a.number.encode("latin-1")
        self.key = hashlib.sha256(b"tachocard" + number).digest()
        issued = time.gmtime(a.issued)
        # cardExtendedSerialNumber: serial (4), month/year BCD (2), type (1), manufacturer (1).
        self.serial = self.derive(b"serial", 4) + bytes.fromhex("%02d%02d" % (issued.tm_mon, issued.tm_year % 100)) + bytes([KINDS[a.type], 0x40])
        icc = bytes([0]) + self.serial + self.derive(b"approval", 8) + b"\x01" + self.derive(b"embedder", 5) + b"\x00\x01"
        self.mf = {0x0002: bytearray(icc), 0x0005: bytearray(self.derive(b"ic", 8))}
        self.dfs = {}
        if a.type != "other":
            self.dfs[TACHO] = self.files(1)
            if self.gen == 2:
                self.dfs[SMRDT] = self.files(2)
        hist = b"TACHO-G%d-%s" % (self.gen, a.type[0].upper().encode()) if self.dfs else b"ISO7816-CARD"
        # T=1 only: TD1 81 (T=1, TD2 follows), TD2 31 (TA3 IFSC FE, TB3 BWI/CWI 45, T=1).
        atr = bytes([0x3B, 0x80 | len(hist), 0x81, 0x31, 0xFE, 0x45]) + hist
        tck = 0
        for b in atr[1:]:
            tck ^= b
        self.atr = atr + bytes([tck])
        self.reset()

    def derive(self, label, n):
        out, i = b"", 0
        while len(out) < n:
            out += hmac.new(self.key, label + bytes([i]), hashlib.sha256).digest()
            i += 1
        return out[:n]

    def reset(self):
        self.df, self.ef, self.hash = None, None, None
        self.challenge, self.rnd, self.ext, self.session, self.mac_len, self.pending = None, None, None, None, 0, None

    def certificate(self, gen, label):
        car = bytes([self.a.nation]) + b"EC" + self.derive(label + b"car", 5)
        if gen == 1:  # Signature (128) || Cn' (58) || CAR (8)
            return self.derive(label, 186) + car
        chr_ = self.serial
        body = (tlv(b"\x5F\x29", b"\x00") + tlv(b"\x42", car) + tlv(b"\x5F\x4C", b"\xFF\x53\x4D\x52\x44\x54" + bytes([KINDS[self.a.type]]))
                + tlv(b"\x7F\x49", tlv(b"\x06", bytes.fromhex("2B2403030208010107")) + tlv(b"\x86", b"\x04" + self.derive(label + b"pk", 64)))
                + tlv(b"\x5F\x20", chr_) + tlv(b"\x5F\x25", struct.pack(">I", self.a.valid_from)) + tlv(b"\x5F\x24", struct.pack(">I", self.a.expiry)))
        return tlv(b"\x7F\x21", tlv(b"\x7F\x4E", body) + tlv(b"\x5F\x37", self.derive(label + b"sig", 64)))

    def files(self, gen):
        a, c = self.a, self.a.counts
        ident = (bytes([a.nation]) + a.number.encode("latin-1") + name(a.authority)
                 + struct.pack(">III", a.issued, a.valid_from, a.expiry))
        f = {0xC100: self.certificate(gen, b"card"), 0xC108: self.certificate(gen, b"ca")}
        if gen == 2:
            f[0xC101] = self.certificate(2, b"sign")
            f[0xC109] = bytes(204)  # no link certificate
        if a.type == "company":
            f[0x0501] = bytes([4]) + (b"\x00\x02" if gen == 1 else b"\x01\x00") + struct.pack(">H", c[0])
            f[0x0520] = ident + name(a.holder) + name(a.address) + b"en"
            f[0x0502] = bytes(2 + 46 * c[0])
        else:
            events, faults, activity, vehicles, places = c[:5]
            f[0x0520] = ident + name(a.holder) + name(a.first_names) + bytes.fromhex("19800101") + b"en"
            f[0x050E] = bytes(4)
            f[0x0521] = name(a.authority) + bytes([a.nation]) + self.derive(b"licence", 8).hex().upper().encode()
            f[0x0503] = bytes(48 * faults)
            f[0x0504] = bytes(4 + activity)
            f[0x0507] = bytes(19)
            f[0x0508] = bytes(46)
            if gen == 1:
                f[0x0501] = struct.pack(">BHBBHHB", 1, 2, events, faults, activity, vehicles, min(places, 255))
                f[0x0502] = bytes(144 * events)
                f[0x0505] = bytes(2 + 31 * vehicles)
                f[0x0506] = bytes(1 + 10 * min(places, 255))
                f[0x0522] = bytes(56 * 5)
            else:
                gnss, conditions, units = c[5:8]
                f[0x0501] = struct.pack(">BHBBHHHHHH", 1, 0x0100, events, faults, activity, vehicles, places, gnss, conditions, units)
                f[0x0502] = bytes(264 * events)
                f[0x0505] = bytes(2 + 48 * vehicles)
                f[0x0506] = bytes(2 + 21 * places)
                f[0x0522] = bytes(2 + 5 * conditions)
                f[0x0523] = bytes(2 + 10 * units)
                f[0x0524] = bytes(2 + 18 * gnss)
        return {k: bytearray(v) for k, v in f.items()}

    def current(self):
        return self.mf if self.df is None else self.dfs[self.df]

    def handle(self, apdu):
        if len(apdu) < 4:
            return b"\x67\x00"
        cla, ins, p1, p2 = apdu[:4]
        body, le = apdu[4:], None
        if len(body) == 1:
            le, data = body[0] or 256, b""
        elif len(body) > 1:
            lc = body[0]
            if lc == 0 or len(body) not in (1 + lc, 2 + lc):
                return b"\x67\x00"
            data = bytes(body[1:1 + lc])
            if len(body) == 2 + lc:
                if self.a.t0:  # a T=0 card takes no Le after command data
                    return b"\x67\x00"
                le = body[-1] or 256
        else:
            data = b""
        if (cla, ins) == (0, 0xC0):
            pending, self.pending = self.pending, None
            if pending is None:
                return b"\x69\x85"
            (resp, sw), n = pending, le or 256
            if n > len(resp):
                self.pending = pending
                return b"\x6C" + bytes([len(resp) & 0xFF])
            if n < len(resp):
                self.pending = (resp[n:], sw)
                return resp[:n] + b"\x61" + bytes([(len(resp) - n) & 0xFF])
            return resp + sw
        self.pending = None
        if cla not in (0x00, 0x0C, 0x80):
            return b"\x6E\x00"
        handler = {(0, 0xA4): self.select, (0, 0xB0): self.read, (0, 0xD6): self.update, (0x80, 0x2A): self.pso,
                   (0, 0x2A): self.pso, (0, 0x22): self.mse, (0, 0x84): self.get_challenge, (0, 0x88): self.internal_auth,
                   (0, 0x82): self.external_auth, (0, 0x86): self.general_auth, (0x0C, 0xB0): self.sm_read}.get((cla, ins))
        if handler is None:
            return b"\x6D\x00"
        out = handler(p1, p2, data, le)
        if isinstance(out, tuple):  # (data, status)
            resp, sw = out
            if le is None and resp:  # no Le (T=0 style): keep the data for GET RESPONSE
                self.pending = (resp, sw)
                return b"\x61" + bytes([len(resp) & 0xFF])
            if le is not None and le < len(resp):
                return b"\x6C" + bytes([len(resp) & 0xFF])
            return resp + sw
        return out

    def select(self, p1, p2, data, le):
        if p2 not in (0x00, 0x0C):
            return b"\x6A\x86"
        if p1 == 0x04:
            if data not in self.dfs:
                return b"\x6A\x82"
            self.df, self.ef = data, None
            return b"\x90\x00"
        if p1 in (0x00, 0x02) and len(data) == 2:
            fid = int.from_bytes(data, "big")
            if p1 == 0 and fid == 0x3F00:
                self.df, self.ef = None, None
                return b"\x90\x00"
            if fid not in self.current():
                return b"\x6A\x82"
            self.ef = fid
            return b"\x90\x00"
        return b"\x6A\x86" if p1 not in (0x00, 0x02) else b"\x67\x00"

    def read(self, p1, p2, data, le):
        if p1 & 0x80:
            return b"\x6A\x86"
        if self.ef is None:
            return b"\x69\x86"
        f, off = self.current()[self.ef], (p1 << 8) | p2
        if off > len(f):
            return b"\x6B\x00"
        if le is None:
            return b"\x90\x00"
        chunk = bytes(f[off:off + le])
        return chunk + (b"\x90\x00" if len(chunk) == le else b"\x62\x82")

    def update(self, p1, p2, data, le):
        if self.ef is None:
            return b"\x69\x86"
        f, off = self.current()[self.ef], ((p1 & 0x7F) << 8) | p2
        if p1 & 0x80 or off + len(data) > len(f):
            return b"\x6B\x00"
        f[off:off + len(data)] = data
        return b"\x90\x00"

    def g2(self):
        return self.df == SMRDT

    def pso(self, p1, p2, data, le):
        if (p1, p2) == (0x90, 0x00):  # PERFORM HASH of the current EF
            if self.ef is None:
                return b"\x69\x85"
            self.hash = (hashlib.sha256 if self.g2() else hashlib.sha1)(self.current()[self.ef]).digest()
            return b"\x90\x00"
        if (p1, p2) == (0x9E, 0x9A):  # COMPUTE DIGITAL SIGNATURE over that hash
            if self.hash is None:
                return b"\x69\x85"
            return self.derive(b"signature" + self.hash, 64 if self.g2() else 128), b"\x90\x00"
        if (p1, p2) == (0x00, 0xAE):  # VERIFY CERTIFICATE
            if len(data) == 194 or data[:2] in (b"\x7F\x21", b"\x7F\x4E"):
                return b"\x90\x00"
            return b"\x6A\x80"
        return b"\x6A\x86"

    def mse(self, p1, p2, data, le):
        return b"\x90\x00" if data and parse_tlv(data) else b"\x6A\x80"

    def get_challenge(self, p1, p2, data, le):
        if le != 8:
            return b"\x67\x00"
        self.challenge = os.urandom(8)
        return self.challenge, b"\x90\x00"

    def mutual_session(self):
        """First generation: the session starts once both INTERNAL and EXTERNAL AUTHENTICATE passed."""
        if self.rnd is not None and self.ext is not None:
            self.session, self.mac_len = hmac.new(self.key, self.rnd + self.ext, hashlib.sha256).digest(), 4

    def internal_auth(self, p1, p2, data, le):
        if len(data) != 16:
            return b"\x67\x00"
        self.rnd = data[:8]
        self.mutual_session()
        return self.derive(b"internal" + data, 128), b"\x90\x00"

    def external_auth(self, p1, p2, data, le):
        if self.challenge is None:
            return b"\x69\x85"
        if not data:
            return b"\x67\x00"
        self.ext, self.challenge = self.challenge + data, None
        self.mutual_session()
        return b"\x90\x00"

    def general_auth(self, p1, p2, data, le):
        outer = parse_tlv(data) or {}
        inner = parse_tlv(outer.get(b"\x7C", b"")) or {}
        if b"\x80" not in inner:
            return b"\x6A\x80"
        nonce = os.urandom(8)
        self.session = hmac.new(self.key, inner[b"\x80"] + nonce, hashlib.sha256).digest()
        self.mac_len = 8
        token = hmac.new(self.session, b"token" + inner[b"\x80"], hashlib.sha256).digest()[:8]
        return tlv(b"\x7C", tlv(b"\x81", nonce) + tlv(b"\x82", token)), b"\x90\x00"

    def sm_read(self, p1, p2, data, le):
        if self.session is None:
            return b"\x69\x82"
        objs = parse_tlv(data)
        if not objs or len(objs.get(b"\x97", b"")) != 1 or b"\x8E" not in objs:
            return b"\x69\x87"
        out = self.read(p1, p2, b"", objs[b"\x97"][0] or 256)
        if out[-2:] != b"\x90\x00":
            return out
        body = tlv(b"\x81", out[:-2])
        return body + tlv(b"\x8E", hmac.new(self.session, body, hashlib.sha256).digest()[:self.mac_len]), b"\x90\x00"


def receive(sock, n):
    data = b""
    while len(data) < n:
        # vpcd writes the length and the message apart: acknowledge at once, or each message
        # waits for the delayed ACK.
        sock.setsockopt(socket.IPPROTO_TCP, socket.TCP_QUICKACK, 1)
        chunk = sock.recv(n - len(data))
        if not chunk:
            break
        data += chunk
    return data


def serve(card, host, port):
    while True:
        try:
            sock = socket.create_connection((host, port))
        except OSError:
            time.sleep(1)
            continue
        print("[tachocard] connected to vpcd %s:%d" % (host, port), flush=True)
        try:
            sock.setsockopt(socket.IPPROTO_TCP, socket.TCP_NODELAY, 1)
            while True:
                head = receive(sock, 2)
                if len(head) < 2:
                    break
                msg = receive(sock, struct.unpack(">H", head)[0])
                if len(msg) == 1 and msg[0] in (0, 1, 2):  # power off, power on, reset
                    card.reset()
                    continue
                out = card.atr if len(msg) == 1 and msg[0] == 4 else card.handle(msg)
                if card.a.verbose:
                    print("[tachocard] %s -> %s" % (msg.hex(), out.hex()), flush=True)
                sock.sendall(struct.pack(">H", len(out)) + out)
        except OSError:
            pass
        finally:
            sock.close()
        print("[tachocard] vpcd closed the connection, reconnecting", flush=True)
        time.sleep(1)


def main():
    p = argparse.ArgumentParser(description="Stand-in tachograph card for vsmartcard-vpcd")
    p.add_argument("--type", choices=KINDS, default="driver", help="driver, company, or other (no tachograph application)")
    p.add_argument("--gen", type=int, choices=(1, 2), default=1)
    p.add_argument("--number", default="DF00000123456001", help="card number, 16 characters")
    p.add_argument("--holder", default="Muster", help="driver surname or company name")
    p.add_argument("--first-names", default="Anna")
    p.add_argument("--address", default="Hauptstrasse 1, Berlin")
    p.add_argument("--nation", type=lambda s: int(s, 16), default=0x0D, help="issuing nation code in hex (0D = D)")
    p.add_argument("--authority", default="KBA")
    p.add_argument("--issued", type=date, default=date("2024-01-01"), help="YYYY-MM-DD")
    p.add_argument("--valid-from", type=date, default=date("2024-01-01"))
    p.add_argument("--expiry", type=date, default=date("2029-01-01"))
    p.add_argument("--counts", type=lambda s: [int(x) for x in s.split(",")],
                   help="EF 0501 counts: driver events,faults,activityLength,vehicles,places[,gnss,conditions,vehicleUnits] (G2); company activityRecords")
    p.add_argument("--t0", action="store_true", help="answer as a T=0 card: no Le after command data (6700)")
    p.add_argument("--host", default="127.0.0.1")
    p.add_argument("--port", type=int, default=35963)
    p.add_argument("-v", "--verbose", action="store_true", help="log each APDU")
    a = p.parse_args()
    if len(a.number) != 16:
        p.error("--number must have 16 characters")
    if a.counts is None:
        a.counts = [100] if a.type == "company" else [12, 24, 13776, 84, 112, 252, 56, 84]
    if len(a.counts) < (1 if a.type == "company" else 5 if a.gen == 1 else 8):
        p.error("--counts: too few values for this card")
    card = Card(a)
    print("[tachocard] %s card G%d %s, ICC %s, ATR %s" % (a.type, a.gen, a.number, card.serial.hex(), card.atr.hex().upper()), flush=True)
    serve(card, a.host, a.port)


if __name__ == "__main__":
    main()
