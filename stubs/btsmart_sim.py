#!/usr/bin/env python3
"""Simulated BTSmart controller: a stand-in for the device, so that PeldaVia can be tried and
tested without one. One controller state, served through three faces:
  --usb PATH     a pseudo-terminal linked at PATH (e.g. /dev/ttyUSB9) that speaks the USB frame
                 protocol of BTSmartDevComSerial
  --dongle PATH  a pseudo-terminal linked at PATH (e.g. /dev/ttyACM9) that behaves as a Bluegiga
                 BLE dongle (BGAPI) with the controller in range
  --ble PORT     a localhost TCP port for the Bluetooth LE stand-in (stubs/WindowsRuntime)
The state is set at start (--inputs, --battery, --firmware, --name) and by commands on standard
input:
  i N VALUE   set input N (1..4)          b MV    set the battery voltage in mV
  f TEXT      set the firmware            drop    stop answering and drop every link
  resume      answer again               (end of input, e.g. Ctrl-D, ends the simulator)
Every output value and input mode that the program writes is printed."""
import argparse
import os
import pty
import queue
import signal
import socket
import struct
import sys
import threading
import time
import tty

lock = threading.RLock()
state = {}
written = {}
ble_clients = []

# InputMode in the order of its members, as DTOInputConfig and DTOInputConfigEx send it.
MODES = ['NONE', 'UNDEF', 'FEAT', 'THRESHOLD', 'DIGITAL', 'ANALOG_DIODE', 'ANALOG_RESISTANCE',
         'ANALOG_VOLTAGE', 'ANALOG_RESISTANCE_SMALLER', 'ANALOG_RESISTANCE_GREATER',
         'ANALOG_VOLTAGE_SMALLER', 'ANALOG_VOLTAGE_GREATER']
GET_INFORMATION, GET_INPUT_DATA = 54614593, 4102690354
CONFIG_INPUTS_EX, CONFIG_INPUTS, CONFIG_OUTPUTS = 2012374297, 339017619, 1758341636

BASE = '-0000-1000-8000-00805f9b34fb'


def std(short):
    return '0000' + short + BASE


def own(short):
    return '8ae8' + short + '-ad7d-11e6-80f5-76304dec7eb7'


# (service, [(characteristic, key, notifies)])
GATT = [
    (std('180a'), [(std('2a26'), 'firmware', False), (std('2a27'), 'hardware', False),
                   (std('2a29'), 'manufacturer', False), (std('2a24'), 'model', False)]),
    (std('180f'), [(std('2a19'), 'battery', True)]),
    (own('952a'), [(own('9a2a'), 'in1', True), (own('9bec'), 'in2', True),
                   (own('9dc2'), 'in3', True), (own('9f66'), 'in4', True)]),
    (own('8d6e'), [(own('8efe'), 'cfg1', False), (own('9084'), 'cfg2', False),
                   (own('9200'), 'cfg3', False), (own('9386'), 'cfg4', False)]),
    (own('83b4'), [(own('860c'), 'out1', False), (own('8b84'), 'out2', False)]),
    (own('806c'), [(own('8224'), 'alert', False)]),
    (own('7702'), [(own('7e32'), 'channel', False)]),
]
CHARACTERISTICS = {c: key for _, chars in GATT for c, key, _ in chars}


def log(*text):
    with lock:
        print(*text, flush=True)


def battery_percent():
    return max(0, min(100, (state['battery'] - 6000) * 100 // 2700))


def value(key):
    """A characteristic's value as the Bluetooth LE faces serve it."""
    if key == 'firmware':
        return state['firmware'].encode()
    if key == 'model':
        return state['name'].encode()
    if key == 'battery':
        return bytes([battery_percent()])
    if key.startswith('in'):
        return struct.pack('<H', state['inputs'][int(key[2]) - 1])
    return written.get(key, b'')


def write(key, data):
    written[key] = data
    if key.startswith('cfg'):
        log('input %s mode: 0x%02x (%s)' % (key[3], data[0], {0x0a: 'voltage', 0x0b: 'resistance'}.get(data[0], '?')))
    elif key.startswith('out'):
        log('output %s: %d' % (key[3], struct.unpack('b', data[:1])[0]))
    else:
        log('%s: %s' % (key, data.hex()))


def notifications(enabled, key, on):
    if on != (key in enabled):
        (enabled.add if on else enabled.discard)(key)
        log('notify %s: %s' % (key, 'on' if on else 'off'))


def link(path, fd):
    if os.path.lexists(path):
        os.remove(path)
    os.symlink(os.ttyname(fd), path)


def open_pty(path):
    master, slave = pty.openpty()
    tty.setraw(slave)
    link(path, slave)
    # The slave stays open here too, so reads do not fail while the program has the port closed.
    return master


# ---- USB face: frames 0x5A 0xA5, command u32, length u16, payload (big-endian) ----

def usb_answer(cmd, payload):
    if cmd == GET_INFORMATION:
        return state['firmware'].encode()
    if cmd == GET_INPUT_DATA:
        return struct.pack('>5H', *state['inputs'], state['battery'])
    if cmd in (CONFIG_INPUTS, CONFIG_INPUTS_EX):
        text = 'input %d mode: %s' % (payload[0] + 1, MODES[payload[1]])
        if cmd == CONFIG_INPUTS_EX:
            text += ' threshold %d' % struct.unpack('>H', payload[2:4])
        log(text)
        return b'\x00'
    if cmd == CONFIG_OUTPUTS:
        log('output %d: %d' % (payload[0] + 1, struct.unpack('>h', payload[1:3])[0]))
        return b'\x00'
    return b'\x01'  # UNKNOWN_CMD


def usb_face(master):
    buf = b''
    while True:
        buf += os.read(master, 4096)
        while True:
            start = buf.find(b'\x5a\xa5')
            if start < 0:
                buf = buf[-1:]
                break
            buf = buf[start:]
            if len(buf) < 8:
                break
            cmd, length = struct.unpack('>IH', buf[2:8])
            if len(buf) < 8 + length:
                break
            payload, buf = buf[8:8 + length], buf[8 + length:]
            if not state['dropped']:
                reply = usb_answer(cmd, payload)
                os.write(master, b'\x5a\xa5' + struct.pack('>IH', cmd, len(reply)) + reply)


# ---- Dongle face: BGAPI, 4-byte header then payload (little-endian) ----

def uuid_bytes(uuid):
    """As on air: least significant byte first, 2 bytes for a 16-bit UUID."""
    if len(uuid) == 4:
        return bytes.fromhex(uuid)[::-1]
    if uuid.startswith('0000') and uuid.endswith(BASE):
        return bytes.fromhex(uuid[4:8])[::-1]
    return bytes.fromhex(uuid.replace('-', ''))[::-1]


def u16(v):
    return struct.pack('<H', v)


def array(data):
    return bytes([len(data)]) + data


class Dongle:
    ADDRESS = bytes([0x01, 0x02, 0x03, 0x04, 0x05, 0x06])
    CONNECTION = 1

    def __init__(self, master):
        self.master = master
        self.scanning = False
        self.connected = False
        self.enabled = set()
        self.events = queue.Queue()
        # The attribute table: (handle, type uuid, key); each service spans its declarations.
        self.table, self.services, handle = [], [], 1
        for service, chars in GATT:
            start = handle
            self.table.append((handle, '2800', None))
            handle += 1
            for uuid, key, notifies in chars:
                self.table += [(handle, '2803', None), (handle + 1, uuid, key)]
                handle += 2
                if notifies:
                    self.table.append((handle, '2902', key))
                    handle += 1
            self.services.append((start, handle - 1, service))
        threading.Thread(target=self.send_events, daemon=True).start()

    def send(self, event, cls, msg, payload):
        with lock:
            os.write(self.master, bytes([(0x80 if event else 0) | (len(payload) >> 8), len(payload) & 0xff, cls, msg]) + payload)

    def later(self, *packets):
        """Events come at a device's pace, after the response, in order."""
        self.events.put(packets)

    def send_events(self):
        while True:
            packets = self.events.get()
            time.sleep(0.02)
            for packet in packets:
                self.send(True, *packet)

    def completed(self, handle, result=0):
        return (4, 1, bytes([self.CONNECTION]) + u16(result) + u16(handle))

    def notify(self, key):
        if self.connected and key in self.enabled:
            handle = next(h for h, uuid, k in self.table if k == key and uuid != '2902')
            self.send(True, 4, 5, bytes([self.CONNECTION]) + u16(handle) + b'\x01' + array(value(key)))

    def drop(self):
        if self.connected:
            self.connected = False
            self.send(True, 3, 4, bytes([self.CONNECTION]) + u16(0x0208))

    def scan(self):
        while self.scanning:
            time.sleep(0.3)
            name = state['name'].encode()
            if self.scanning and not state['dropped']:
                data = bytes([2, 1, 6, len(name) + 1, 9]) + name
                header = bytes([0xc4, 0])  # rssi -60, connectable advertisement
                self.send(True, 6, 0, header + self.ADDRESS + bytes([0, 0xff]) + array(data))
                # The answer to the active scan's request: an empty scan response.
                self.send(True, 6, 0, bytes([0xc4, 4]) + self.ADDRESS + bytes([0, 0xff]) + array(b''))

    def command(self, cls, msg, p):
        if (cls, msg) == (0, 1):  # system hello
            self.send(False, 0, 1, b'')
        elif (cls, msg) == (3, 0):  # connection disconnect
            self.send(False, 3, 0, p[:1] + u16(0))
            if self.connected:
                self.connected = False
                self.later((3, 4, p[:1] + u16(0x0216)))
        elif (cls, msg) == (4, 1):  # attclient read_by_group_type
            start, end = struct.unpack('<HH', p[1:5])
            self.send(False, 4, 1, p[:1] + u16(0))
            found = [(4, 2, p[:1] + u16(s) + u16(e) + array(uuid_bytes(uuid)))
                     for s, e, uuid in self.services if start <= s <= end and p[5:] == b'\x02\x00\x28']
            self.later(*found, self.completed(start))
        elif (cls, msg) == (4, 3):  # attclient find_information
            start, end = struct.unpack('<HH', p[1:5])
            self.send(False, 4, 3, p[:1] + u16(0))
            found = [(4, 4, p[:1] + u16(h) + array(uuid_bytes(uuid))) for h, uuid, _ in self.table if start <= h <= end]
            self.later(*found, self.completed(start))
        elif (cls, msg) == (4, 4):  # attclient read_by_handle
            handle = struct.unpack('<H', p[1:3])[0]
            self.send(False, 4, 4, p[:1] + u16(0))
            keys = [k for h, uuid, k in self.table if h == handle and k]
            if keys:
                self.later((4, 5, p[:1] + u16(handle) + b'\x00' + array(value(keys[0]))))
            else:
                self.later(self.completed(handle, 0x0401))
        elif (cls, msg) == (4, 5):  # attclient attribute_write
            handle, data = struct.unpack('<H', p[1:3])[0], p[4:4 + p[3]]
            self.send(False, 4, 5, p[:1] + u16(0))
            for h, uuid, key in self.table:
                if h == handle and uuid == '2902':
                    notifications(self.enabled, key, data[0] & 1)
                elif h == handle and key:
                    write(key, data)
            self.later(self.completed(handle))
        elif (cls, msg) == (6, 2):  # gap discover
            self.send(False, 6, 2, u16(0))
            if not self.scanning:
                self.scanning = True
                threading.Thread(target=self.scan, daemon=True).start()
        elif (cls, msg) == (6, 4):  # gap end_procedure
            self.scanning = False
            self.send(False, 6, 4, u16(0))
        elif (cls, msg) == (6, 3):  # gap connect_direct
            self.send(False, 6, 3, u16(0) + bytes([self.CONNECTION]))
            if not state['dropped']:
                self.connected, self.enabled = True, set()
                self.later((3, 0, bytes([self.CONNECTION, 0x05]) + p[:7] + u16(0x20) + u16(0x100) + u16(0) + b'\xff'))
        else:
            self.send(False, cls, msg, u16(0))


def dongle_face(dongle):
    buf = b''
    while True:
        buf += os.read(dongle.master, 4096)
        while len(buf) >= 4:
            length = ((buf[0] & 0x07) << 8) | buf[1]
            if len(buf) < 4 + length:
                break
            dongle.command(buf[2], buf[3], buf[4:4 + length])
            buf = buf[4 + length:]


# ---- Bluetooth LE face: the line protocol of stubs/WindowsRuntime/BluetoothLE.cs ----

def ble_send(client, line):
    with lock:
        try:
            client['sock'].sendall((line + '\n').encode())
        except OSError:
            pass


def ble_answer(client, words):
    if words[0] == 'NAME':
        return 'R ' + state['name']
    if words[0] == 'CHARS':
        return 'R ' + ' '.join(c for s, chars in GATT if s == words[1] for c, _, _ in chars)
    key = CHARACTERISTICS.get(words[1]) if len(words) > 1 else None
    if key is None:
        return 'E unknown characteristic'
    if words[0] == 'READ':
        return 'R ' + value(key).hex()
    if words[0] == 'WRITE':
        write(key, bytes.fromhex(words[2]))
        return 'R'
    if words[0] == 'NOTIFY':
        notifications(client['on'], key, True)
        return 'R'
    return 'E unknown request'


def ble_client(sock):
    client = {'sock': sock, 'on': set()}
    with lock:
        if state['dropped']:
            sock.close()
            return
        ble_clients.append(client)
    try:
        for line in sock.makefile('r'):
            if line.split():
                ble_send(client, ble_answer(client, line.split()))
    except (OSError, ValueError):
        pass
    with lock:
        if client in ble_clients:
            ble_clients.remove(client)


def ble_face(server):
    while True:
        sock, _ = server.accept()
        threading.Thread(target=ble_client, args=(sock,), daemon=True).start()


def changed(key, dongle):
    with lock:
        for client in ble_clients:
            if key in client['on']:
                ble_send(client, 'N %s %s' % (next(c for c, k in CHARACTERISTICS.items() if k == key), value(key).hex()))
    if dongle:
        dongle.notify(key)


def main():
    parser = argparse.ArgumentParser(description=__doc__, formatter_class=argparse.RawDescriptionHelpFormatter)
    parser.add_argument('--usb')
    parser.add_argument('--dongle')
    parser.add_argument('--ble', type=int)
    parser.add_argument('--inputs', type=int, nargs=4, default=[0, 0, 0, 0])
    parser.add_argument('--battery', type=int, default=0, help='battery voltage in mV')
    parser.add_argument('--firmware', default='')
    parser.add_argument('--name', default='BT Smart')
    args = parser.parse_args()
    state.update(inputs=args.inputs, battery=args.battery, firmware=args.firmware, name=args.name, dropped=False)

    dongle = None
    if args.usb:
        threading.Thread(target=usb_face, args=(open_pty(args.usb),), daemon=True).start()
    if args.dongle:
        dongle = Dongle(open_pty(args.dongle))
        threading.Thread(target=dongle_face, args=(dongle,), daemon=True).start()
    if args.ble:
        server = socket.create_server(('localhost', args.ble))
        threading.Thread(target=ble_face, args=(server,), daemon=True).start()
    signal.signal(signal.SIGTERM, lambda *_: sys.exit(0))
    log('ready')

    try:
        for line in sys.stdin:
            words = line.split()
            if words[:1] == ['i'] and len(words) == 3:
                state['inputs'][int(words[1]) - 1] = int(words[2])
                changed('in' + words[1], dongle)
            elif words[:1] == ['b'] and len(words) == 2:
                state['battery'] = int(words[1])
                changed('battery', dongle)
            elif words[:1] == ['f'] and len(words) >= 2:
                state['firmware'] = line.strip()[2:]
            elif words == ['drop']:
                with lock:
                    state['dropped'] = True
                    for client in ble_clients:
                        client['sock'].shutdown(socket.SHUT_RDWR)
                if dongle:
                    dongle.drop()
                log('dropped')
            elif words == ['resume']:
                state['dropped'] = False
                log('resumed')
            elif words:
                log('unknown command: ' + line.strip())
    except KeyboardInterrupt:
        pass
    finally:
        for path in (args.usb, args.dongle):
            if path and os.path.lexists(path):
                os.remove(path)


if __name__ == '__main__':
    main()
