// Stand-in for the Windows Runtime Bluetooth LE API (Windows.Devices.Enumeration,
// Windows.Devices.Bluetooth, Windows.Devices.Bluetooth.GenericAttributeProfile,
// Windows.Storage.Streams and the WindowsRuntime ToArray/AsTask extensions), with only the members
// that PeldaVia calls. The one device it can reach is the Bluetooth LE face of the simulated
// controller (stubs/btsmart_sim.py): a TCP socket at host:port from the environment variable
// BTSMART_BLE, by default localhost:8002. With nothing there, discovery finds no device and never
// throws. Operations run on the thread pool, so they complete while the UI thread waits on them.
//
// Line protocol, one request in flight per link: "NAME", "CHARS <service>", "READ <uuid>",
// "WRITE <uuid> <hex>" and "NOTIFY <uuid>" are answered by "R [text]" or "E <error>"; the
// simulator pushes "N <uuid> <hex>" for a characteristic whose notifications are on.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading.Tasks;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Windows.Storage.Streams;

namespace Windows.Foundation
{
    public delegate void TypedEventHandler<TSender, TResult>(TSender sender, TResult args);
}

namespace Windows.Storage.Streams
{
    public interface IBuffer { }

    internal class ByteBuffer : IBuffer
    {
        public readonly byte[] Bytes;
        public ByteBuffer(byte[] bytes) { Bytes = bytes; }
    }

    public class DataWriter
    {
        private List<byte> bytes = new List<byte>();
        public void WriteByte(byte value) { bytes.Add(value); }
        public IBuffer DetachBuffer()
        {
            IBuffer buffer = new ByteBuffer(bytes.ToArray());
            bytes.Clear();
            return buffer;
        }
    }
}

namespace System.Runtime.InteropServices.WindowsRuntime
{
    public static class WindowsRuntimeStandInExtensions
    {
        public static byte[] ToArray(this IBuffer buffer) { return (byte[])((ByteBuffer)buffer).Bytes.Clone(); }
        // The stand-in's operations are tasks already.
        public static Task<T> AsTask<T>(this Task<T> operation) { return operation; }
    }
}

namespace Windows.Devices.Enumeration
{
    public class DeviceInformation
    {
        public string Id { get; private set; }

        /// <summary>
        /// The selector is ignored. Windows enumerates every device that matches it, but this stub
        /// returns at most one device, with the simulator's host:port as its Id, and only if a TCP
        /// connection to it opens.
        /// </summary>
        public static Task<DeviceInformationCollection> FindAllAsync(string selector)
        {
            return Task.Run(() =>
            {
                DeviceInformationCollection found = new DeviceInformationCollection();
                string endpoint = SimulatorLink.Endpoint();
                try
                {
                    using (TcpClient probe = SimulatorLink.Connect(endpoint))
                    {
                        found.Add(new DeviceInformation { Id = endpoint });
                    }
                }
                catch (Exception) { }
                return found;
            });
        }
    }

    public class DeviceInformationCollection : List<DeviceInformation> { }
}

namespace Windows.Devices.Bluetooth
{
    public enum BluetoothConnectionStatus { Disconnected, Connected }

    public class BluetoothLEDevice
    {
        internal SimulatorLink link;

        public string Name { get; private set; }
        public ushort Appearance { get; private set; }
        public BluetoothConnectionStatus ConnectionStatus { get { return link.Connected ? BluetoothConnectionStatus.Connected : BluetoothConnectionStatus.Disconnected; } }
        public event Windows.Foundation.TypedEventHandler<BluetoothLEDevice, object> ConnectionStatusChanged;

        public static string GetDeviceSelector() { return "BluetoothLE"; }

        /// <summary>
        /// Null when the device cannot be reached.
        /// </summary>
        public static Task<BluetoothLEDevice> FromIdAsync(string id)
        {
            return Task.Run(() =>
            {
                try
                {
                    BluetoothLEDevice device = new BluetoothLEDevice();
                    device.link = new SimulatorLink(id, () =>
                    {
                        if (device.ConnectionStatusChanged != null) device.ConnectionStatusChanged(device, null);
                    });
                    device.Name = device.link.Request("NAME");
                    return device;
                }
                catch (Exception)
                {
                    return null;
                }
            });
        }

        public GattDeviceService GetGattService(Guid service)
        {
            string[] characteristics = link.Request("CHARS " + service).Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            return new GattDeviceService(link, characteristics.Select(c => new Guid(c)).ToList());
        }
    }

    /// <summary>
    /// One TCP connection to the simulated controller, with a reader thread that hands answers to
    /// the waiting request and notifications to the subscribed characteristic.
    /// </summary>
    internal class SimulatorLink
    {
        private TcpClient client;
        private StreamWriter writer;
        private BlockingCollection<string> answers = new BlockingCollection<string>();
        private ConcurrentDictionary<Guid, GattCharacteristic> subscribed = new ConcurrentDictionary<Guid, GattCharacteristic>();

        public bool Connected { get; private set; }

        public static string Endpoint()
        {
            return Environment.GetEnvironmentVariable("BTSMART_BLE") ?? "localhost:8002";
        }

        public static TcpClient Connect(string endpoint)
        {
            string[] hostPort = endpoint.Split(':');
            return new TcpClient(hostPort[0], int.Parse(hostPort[1]));
        }

        public SimulatorLink(string endpoint, Action onDisconnected)
        {
            client = Connect(endpoint);
            writer = new StreamWriter(client.GetStream()) { AutoFlush = true, NewLine = "\n" };
            StreamReader reader = new StreamReader(client.GetStream());
            Connected = true;
            Task.Factory.StartNew(() =>
            {
                try
                {
                    string line;
                    while ((line = reader.ReadLine()) != null)
                    {
                        if (line.StartsWith("N "))
                        {
                            string[] parts = line.Split(' ');
                            GattCharacteristic characteristic;
                            if (subscribed.TryGetValue(new Guid(parts[1]), out characteristic))
                                characteristic.Notify(FromHex(parts[2]));
                        }
                        else
                        {
                            answers.Add(line);
                        }
                    }
                }
                catch (Exception) { }
                Connected = false;
                answers.CompleteAdding();
                client.Close();
                onDisconnected();
            }, TaskCreationOptions.LongRunning);
        }

        /// <summary>
        /// Sends one request and returns the text of its answer; throws when the link is gone.
        /// </summary>
        public string Request(string request)
        {
            lock (this)
            {
                writer.WriteLine(request);
                string answer;
                if (!answers.TryTake(out answer, 2000))
                    throw new IOException("the device does not answer");
                if (!answer.StartsWith("R"))
                    throw new IOException(answer);
                return answer.Length > 2 ? answer.Substring(2) : "";
            }
        }

        public void Subscribe(GattCharacteristic characteristic)
        {
            subscribed[characteristic.Uuid] = characteristic;
            Request("NOTIFY " + characteristic.Uuid);
        }

        public static string ToHex(byte[] bytes) { return string.Concat(bytes.Select(b => b.ToString("x2"))); }

        private static byte[] FromHex(string hex)
        {
            return Enumerable.Range(0, hex.Length / 2).Select(i => Convert.ToByte(hex.Substring(2 * i, 2), 16)).ToArray();
        }

        public static IBuffer Buffer(string hex) { return new ByteBuffer(FromHex(hex)); }
    }
}

namespace Windows.Devices.Bluetooth.GenericAttributeProfile
{
    public enum GattWriteOption { WriteWithResponse, WriteWithoutResponse }
    public enum GattCommunicationStatus { Success, Unreachable }
    public enum GattClientCharacteristicConfigurationDescriptorValue { None, Notify, Indicate }

    public class GattReadResult
    {
        public IBuffer Value { get; internal set; }
    }

    public class GattValueChangedEventArgs
    {
        public IBuffer CharacteristicValue { get; internal set; }
    }

    public class GattDeviceService : IDisposable
    {
        private SimulatorLink link;
        private List<Guid> characteristics;

        internal GattDeviceService(SimulatorLink link, List<Guid> characteristics)
        {
            this.link = link;
            this.characteristics = characteristics;
        }

        public IReadOnlyList<GattCharacteristic> GetCharacteristics(Guid uuid)
        {
            return characteristics.Where(c => c == uuid).Select(c => new GattCharacteristic(link, c)).ToList();
        }

        /// <summary>
        /// Dispose does nothing in this stub, whereas on Windows it releases the service.
        /// </summary>
        public void Dispose() { }
    }

    public class GattCharacteristic
    {
        private SimulatorLink link;

        public Guid Uuid { get; private set; }
        public event Windows.Foundation.TypedEventHandler<GattCharacteristic, GattValueChangedEventArgs> ValueChanged;

        internal GattCharacteristic(SimulatorLink link, Guid uuid)
        {
            this.link = link;
            Uuid = uuid;
        }

        public Task<GattReadResult> ReadValueAsync()
        {
            return Task.Run(() => new GattReadResult { Value = SimulatorLink.Buffer(link.Request("READ " + Uuid)) });
        }

        /// <summary>
        /// The write option is ignored, so every write waits for the simulator's answer. This
        /// includes WriteWithoutResponse, which on Windows does not wait for an acknowledgement.
        /// </summary>
        public Task<GattCommunicationStatus> WriteValueAsync(IBuffer value, GattWriteOption option)
        {
            return Task.Run(() =>
            {
                link.Request("WRITE " + Uuid + " " + SimulatorLink.ToHex(value.ToArray()));
                return GattCommunicationStatus.Success;
            });
        }

        /// <summary>
        /// The value is ignored, so even None subscribes to notifications here, while on Windows
        /// None turns them off.
        /// </summary>
        public Task<GattCommunicationStatus> WriteClientCharacteristicConfigurationDescriptorAsync(GattClientCharacteristicConfigurationDescriptorValue value)
        {
            return Task.Run(() =>
            {
                link.Subscribe(this);
                return GattCommunicationStatus.Success;
            });
        }

        internal void Notify(byte[] value)
        {
            if (ValueChanged != null)
                ValueChanged(this, new GattValueChangedEventArgs { CharacteristicValue = new ByteBuffer(value) });
        }
    }
}
