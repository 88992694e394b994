/*
 * Lists Bluetooth LE devices and keeps those whose name starts with "BT Smart", and checks whether
 * the Bluetooth LE API can be called at all. hasBLE runs a probe call and reports false if it
 * throws anything. getDevicesAsync opens each found device in turn.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Windows.Devices.Enumeration;
using Windows.Storage.Streams;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
namespace PeldaVia
{
    class BLEComboWrapper
    {
        public BluetoothLEDevice Device { get; private set; }
        public BLEComboWrapper(BluetoothLEDevice dev)
        {
            this.Device = dev;
        }

        /// <summary>
        /// Gives the wrapped device its name as its display text.
        /// </summary>
        public override string ToString()
        {
            return Device.Name;
        }
    }


    class BLEFactory
    {
        /// <summary>
        /// The selector string is discarded; the call exists only so that any exception it raises
        /// reaches hasBLE.
        /// </summary>
        private static void testBLE()
        {
            var dsel = BluetoothLEDevice.GetDeviceSelector();
        }

        public static bool hasBLE()
        {
            try
            {
                testBLE();
                return true;
            }
            catch (System.Exception)
            {
                return false;
            }
        }

        public static async Task<List<BluetoothLEDevice>> getDevicesAsync()
        {
            List<BluetoothLEDevice> devlist = new List<BluetoothLEDevice>();
            DeviceInformationCollection devices = await DeviceInformation.FindAllAsync(BluetoothLEDevice.GetDeviceSelector());
            foreach (var device in devices)
            {
                System.Console.WriteLine(device.Id);
                // Devices are opened one at a time; a null result is skipped.
                BluetoothLEDevice dev = await BluetoothLEDevice.FromIdAsync(device.Id);
                if (dev != null)
                {
                    System.Console.WriteLine(dev.Name);
                    if (dev.Name.StartsWith("BT Smart"))
                    {
                        devlist.Add(dev);
                    }
                }
            }
            return devlist;
        }

    }
}
