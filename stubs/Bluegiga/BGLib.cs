// Stand-in for Bluegiga's BGLib, the library that speaks the BGAPI serial protocol of the
// Bluegiga BLE USB dongle. Written from the members that BTSmartDevComBlueGiga calls: the command
// builders, SendCommand, Parse raising the events it subscribes (with the fields it reads) and
// IsBusy. Packets: a 4-byte header (type and length high bits, length, class, message id), then
// the payload; integers little-endian, a byte array as a length byte and the bytes.
using System;
using System.IO.Ports;
using System.Linq;

namespace Bluegiga.BLE.Events.System
{
    public class ProtocolErrorEventArgs { public ushort reason; }
    public delegate void ProtocolErrorEventHandler(object sender, ProtocolErrorEventArgs e);
}

namespace Bluegiga.BLE.Responses.System
{
    public class HelloEventArgs { }
    public delegate void HelloEventHandler(object sender, HelloEventArgs e);
}

namespace Bluegiga.BLE.Events.Connection
{
    public class StatusEventArgs { public byte connection, flags; }
    public delegate void StatusEventHandler(object sender, StatusEventArgs e);
    /// <summary>
    /// The disconnected event carries no fields in this stub, unlike BGLib, whose event gives the
    /// connection and the reason.
    /// </summary>
    public class DisconnectedEventArgs { }
    public delegate void DisconnectedEventHandler(object sender, DisconnectedEventArgs e);
}

namespace Bluegiga.BLE.Events.ATTClient
{
    /// <summary>
    /// Procedure completed carries no fields in this stub, unlike BGLib, which gives the
    /// connection, the result and the characteristic handle.
    /// </summary>
    public class ProcedureCompletedEventArgs { }
    public delegate void ProcedureCompletedEventHandler(object sender, ProcedureCompletedEventArgs e);
    public class GroupFoundEventArgs { public byte connection; public ushort start, end; public byte[] uuid; }
    public delegate void GroupFoundEventHandler(object sender, GroupFoundEventArgs e);
    public class FindInformationFoundEventArgs { public byte connection; public ushort chrhandle; public byte[] uuid; }
    public delegate void FindInformationFoundEventHandler(object sender, FindInformationFoundEventArgs e);
    public class AttributeValueEventArgs { public byte connection, type; public ushort atthandle; public byte[] value; }
    public delegate void AttributeValueEventHandler(object sender, AttributeValueEventArgs e);
}

namespace Bluegiga.BLE.Events.GAP
{
    /// <summary>
    /// Dispatch fills only these four fields and skips payload bytes 1 and 9, which BGLib exposes
    /// as packet_type and bond.
    /// </summary>
    public class ScanResponseEventArgs { public sbyte rssi; public byte[] sender; public byte address_type; public byte[] data; }
    public delegate void ScanResponseEventHandler(object sender, ScanResponseEventArgs e);
}

namespace Bluegiga
{
    using Bluegiga.BLE.Events.ATTClient;
    using Bluegiga.BLE.Events.Connection;
    using Bluegiga.BLE.Events.GAP;

    public class BGLib
    {
        public event BLE.Events.System.ProtocolErrorEventHandler BLEEventSystemProtocolError;
        public event BLE.Responses.System.HelloEventHandler BLEResponseSystemHello;
        public event StatusEventHandler BLEEventConnectionStatus;
        public event DisconnectedEventHandler BLEEventConnectionDisconnected;
        public event ProcedureCompletedEventHandler BLEEventATTClientProcedureCompleted;
        public event GroupFoundEventHandler BLEEventATTClientGroupFound;
        public event FindInformationFoundEventHandler BLEEventATTClientFindInformationFound;
        public event AttributeValueEventHandler BLEEventATTClientAttributeValue;
        public event ScanResponseEventHandler BLEEventGAPScanResponse;

        // A command counts as busy until its response arrives or this much time has passed.
        private const int BusyTimeoutMs = 1000;
        private volatile bool busy;
        private DateTime busySince;

        private byte[] rx = new byte[4 + 2047];
        private int rxLength;

        public byte[] BLECommandSystemHello() { return Command(0, 1); }
        public byte[] BLECommandConnectionDisconnect(byte connection) { return Command(3, 0, connection); }
        public byte[] BLECommandATTClientReadByGroupType(byte connection, ushort start, ushort end, byte[] uuid)
        {
            return Command(4, 1, new byte[] { connection, Lo(start), Hi(start), Lo(end), Hi(end), (byte)uuid.Length }.Concat(uuid).ToArray());
        }
        public byte[] BLECommandATTClientFindInformation(byte connection, ushort start, ushort end)
        {
            return Command(4, 3, connection, Lo(start), Hi(start), Lo(end), Hi(end));
        }
        public byte[] BLECommandATTClientReadByHandle(byte connection, ushort handle)
        {
            return Command(4, 4, connection, Lo(handle), Hi(handle));
        }
        public byte[] BLECommandATTClientAttributeWrite(byte connection, ushort handle, byte[] data)
        {
            return Command(4, 5, new byte[] { connection, Lo(handle), Hi(handle), (byte)data.Length }.Concat(data).ToArray());
        }
        public byte[] BLECommandGAPDiscover(byte mode) { return Command(6, 2, mode); }
        public byte[] BLECommandGAPConnectDirect(byte[] address, byte addressType, ushort intervalMin, ushort intervalMax, ushort timeout, ushort latency)
        {
            return Command(6, 3, address.Concat(new byte[] { addressType, Lo(intervalMin), Hi(intervalMin),
                Lo(intervalMax), Hi(intervalMax), Lo(timeout), Hi(timeout), Lo(latency), Hi(latency) }).ToArray());
        }
        public byte[] BLECommandGAPEndProcedure() { return Command(6, 4); }

        public void SendCommand(SerialPort port, byte[] command)
        {
            busySince = DateTime.Now;
            busy = true;
            port.Write(command, 0, command.Length);
        }

        public bool IsBusy()
        {
            if (busy && (DateTime.Now - busySince).TotalMilliseconds > BusyTimeoutMs)
            {
                busy = false;
            }
            return busy;
        }

        /// <summary>
        /// Takes one received byte; a whole packet raises its event or response.
        /// </summary>
        public void Parse(byte b)
        {
            // A packet starts with a header byte whose technology bits (6..3) are zero.
            if (rxLength == 0 && (b & 0x78) != 0)
            {
                return;
            }
            rx[rxLength++] = b;
            if (rxLength < 4 || rxLength < 4 + (((rx[0] & 0x07) << 8) | rx[1]))
            {
                return;
            }
            byte[] p = rx.Skip(4).Take(rxLength - 4).ToArray();
            rxLength = 0;
            Dispatch((rx[0] & 0x80) != 0, rx[2], rx[3], p);
        }

        private void Dispatch(bool isEvent, byte cls, byte id, byte[] p)
        {
            // Every response clears the busy flag, but only the hello response raises an event
            // here, while BGLib raises a response event for each command.
            if (!isEvent)
            {
                busy = false;
                if (cls == 0 && id == 1 && BLEResponseSystemHello != null)
                {
                    BLEResponseSystemHello(this, new BLE.Responses.System.HelloEventArgs());
                }
                return;
            }
            switch (cls << 8 | id)
            {
                case 0x0006:
                    if (BLEEventSystemProtocolError != null)
                        BLEEventSystemProtocolError(this, new BLE.Events.System.ProtocolErrorEventArgs { reason = U16(p, 0) });
                    break;
                case 0x0300:
                    if (BLEEventConnectionStatus != null)
                        BLEEventConnectionStatus(this, new StatusEventArgs { connection = p[0], flags = p[1] });
                    break;
                case 0x0304:
                    if (BLEEventConnectionDisconnected != null)
                        BLEEventConnectionDisconnected(this, new DisconnectedEventArgs());
                    break;
                case 0x0401:
                    if (BLEEventATTClientProcedureCompleted != null)
                        BLEEventATTClientProcedureCompleted(this, new ProcedureCompletedEventArgs());
                    break;
                case 0x0402:
                    if (BLEEventATTClientGroupFound != null)
                        BLEEventATTClientGroupFound(this, new GroupFoundEventArgs { connection = p[0], start = U16(p, 1), end = U16(p, 3), uuid = Bytes(p, 5) });
                    break;
                case 0x0404:
                    if (BLEEventATTClientFindInformationFound != null)
                        BLEEventATTClientFindInformationFound(this, new FindInformationFoundEventArgs { connection = p[0], chrhandle = U16(p, 1), uuid = Bytes(p, 3) });
                    break;
                case 0x0405:
                    if (BLEEventATTClientAttributeValue != null)
                        BLEEventATTClientAttributeValue(this, new AttributeValueEventArgs { connection = p[0], atthandle = U16(p, 1), type = p[3], value = Bytes(p, 4) });
                    break;
                case 0x0600:
                    if (BLEEventGAPScanResponse != null)
                        BLEEventGAPScanResponse(this, new ScanResponseEventArgs { rssi = (sbyte)p[0], sender = p.Skip(2).Take(6).ToArray(), address_type = p[8], data = Bytes(p, 10) });
                    break;
            }
        }

        private static byte[] Command(byte cls, byte id, params byte[] payload)
        {
            return new byte[] { (byte)((payload.Length >> 8) & 0x07), (byte)payload.Length, cls, id }.Concat(payload).ToArray();
        }

        private static byte Lo(ushort v) { return (byte)v; }
        private static byte Hi(ushort v) { return (byte)(v >> 8); }
        private static ushort U16(byte[] p, int offset) { return (ushort)(p[offset] | (p[offset + 1] << 8)); }
        private static byte[] Bytes(byte[] p, int offset) { return p.Skip(offset + 1).Take(p[offset]).ToArray(); }
    }
}
