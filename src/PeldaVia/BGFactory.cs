using System;
using System.Linq;
using System.Text;

namespace PeldaVia
{
    /// <summary>
    /// Finds the Bluegiga dongle: the first dongle port whose device answers a system hello.
    /// </summary>
    public class BGFactory
    {
        /// <summary>
        /// A port that cannot be opened is skipped; null when no port answers.
        /// </summary>
        public static BTSmartDevComBlueGiga get()
        {
            foreach (string port in BTSmartDevComSerial.getPortNamesDongle())
            {
                try
                {
                    BTSmartDevComBlueGiga bg = new BTSmartDevComBlueGiga(port);
                    if (bg.isDonglePresent())
                    {
                        return bg;
                    }
                }
                catch (Exception e)
                {
                    Console.WriteLine(e.Message);
                }
            }
            return null;
        }
    }

    public class BGScanResult
    {
        public string name;
        public byte[] mac;
        public int macType;
        public int rssi;

        public BGScanResult(string name, byte[] mac, int macType, int rssi)
        {
            this.name = name;
            this.mac = mac;
            this.macType = macType;
            this.rssi = rssi;
        }
    }

    public class BGService
    {
        public BGUUID uuid;
        public ushort start;
        public ushort end;

        public BGService(byte[] uuid, ushort start, ushort end)
        {
            this.uuid = BGUUID.fromBytes(uuid);
            this.start = start;
            this.end = end;
        }
    }

    /// <summary>
    /// A characteristic: its value handle and, for one that notifies, its configuration handle.
    /// </summary>
    public class BGAttr
    {
        public BGUUID uuid;
        public ushort chrhandle;
        public ushort chrhandle_cfg;

        public BGAttr(BGUUID uuid, ushort chrhandle)
        {
            this.uuid = uuid;
            this.chrhandle = chrhandle;
        }
    }

    /// <summary>
    /// A UUID in the byte order in which the dongle delivers it: least significant byte first,
    /// two bytes for a 16-bit UUID and sixteen for a 128-bit one.
    /// </summary>
    public class BGUUID
    {
        public static readonly BGUUID FirmwareVersion_UUID = new BGUUID("2A26");
        public static readonly BGUUID HardwareRevision_UUID = new BGUUID("2A27");
        public static readonly BGUUID Manufacturer_UUID = new BGUUID("2A29");
        public static readonly BGUUID ModelNumber_UUID = new BGUUID("2A24");
        public static readonly BGUUID BatteryLevel_UUID = new BGUUID("2A19");

        public static readonly BGUUID InputValue1_UUID = new BGUUID("8ae89a2a-ad7d-11e6-80f5-76304dec7eb7");
        public static readonly BGUUID InputValue2_UUID = new BGUUID("8ae89bec-ad7d-11e6-80f5-76304dec7eb7");
        public static readonly BGUUID InputValue3_UUID = new BGUUID("8ae89dc2-ad7d-11e6-80f5-76304dec7eb7");
        public static readonly BGUUID InputValue4_UUID = new BGUUID("8ae89f66-ad7d-11e6-80f5-76304dec7eb7");

        public static readonly BGUUID InputConfig1_UUID = new BGUUID("8ae88efe-ad7d-11e6-80f5-76304dec7eb7");
        public static readonly BGUUID InputConfig2_UUID = new BGUUID("8ae89084-ad7d-11e6-80f5-76304dec7eb7");
        public static readonly BGUUID InputConfig3_UUID = new BGUUID("8ae89200-ad7d-11e6-80f5-76304dec7eb7");
        public static readonly BGUUID InputConfig4_UUID = new BGUUID("8ae89386-ad7d-11e6-80f5-76304dec7eb7");

        public static readonly BGUUID OutputValue1_UUID = new BGUUID("8ae8860c-ad7d-11e6-80f5-76304dec7eb7");
        public static readonly BGUUID OutputValue2_UUID = new BGUUID("8ae88b84-ad7d-11e6-80f5-76304dec7eb7");

        public static readonly BGUUID CommunicationChannelValue_UUID = new BGUUID("8ae87e32-ad7d-11e6-80f5-76304dec7eb7");

        private byte[] bytes;

        private BGUUID(byte[] bytes)
        {
            this.bytes = bytes;
        }

        /// <summary>
        /// From the written form, most significant digit first, e.g. "2A26".
        /// </summary>
        private BGUUID(string written)
        {
            string hex = written.Replace("-", "");
            bytes = new byte[hex.Length / 2];
            for (int i = 0; i < bytes.Length; i++)
            {
                bytes[bytes.Length - 1 - i] = Convert.ToByte(hex.Substring(2 * i, 2), 16);
            }
        }

        public static BGUUID fromBytes(byte[] bytes)
        {
            return new BGUUID((byte[])bytes.Clone());
        }

        public bool equals(BGUUID other)
        {
            return other != null && bytes.SequenceEqual(other.bytes);
        }

        public string asString()
        {
            return asString(bytes);
        }

        /// <summary>
        /// The written form, most significant byte first.
        /// </summary>
        public static string asString(byte[] bytes)
        {
            StringBuilder sb = new StringBuilder();
            for (int i = bytes.Length - 1; i >= 0; i--)
            {
                sb.AppendFormat("{0:x2}", bytes[i]);
            }
            return sb.ToString();
        }
    }
}
