/*
 * Drives a Bluetooth LE device over GATT on Windows: it looks up services and characteristics,
 * sends input modes and output levels as single-byte writes, and reports four 16-bit inputs plus a
 * battery level through events. start() probes the communication-channel characteristic and then
 * runs setup(). setup() writes the channel byte, reads the firmware string, caches
 * characteristics, calls reset(), reads initial values and subscribes to notifications; a
 * background thread then keeps re-enabling notifications on input 1. Disconnects, whether reported
 * by the device status event or caught as failures in start() or reset(), go through
 * lossDetected(), which stops everything and raises onConnectionLost only if the connection was
 * active. The inputs, outputs and inputConfigs arrays are handed to callers and event handlers by
 * reference and updated in place.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Text;
using System.Threading.Tasks;
using Windows.Storage.Streams;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using System.Threading;

namespace PeldaVia
{
    public class BTSmartDevComBluetooth : BTSmartDevCom
    {
        /// <summary>
        /// Filled by setup(); cleanup() nulls only the service fields, so the characteristic fields
        /// keep their last references after a stop.
        /// </summary>
        private GattDeviceService gattServiceInputConfigs;
        private GattCharacteristic gattCharaInputConfig1;
        private GattCharacteristic gattCharaInputConfig2;
        private GattCharacteristic gattCharaInputConfig3;
        private GattCharacteristic gattCharaInputConfig4;

        private GattDeviceService gattServiceInputs;
        private GattCharacteristic gattCharaInput1;
        private GattCharacteristic gattCharaInput2;
        private GattCharacteristic gattCharaInput3;
        private GattCharacteristic gattCharaInput4;

        private GattDeviceService gattServiceBattery;
        private GattCharacteristic gattCharaBattery;

        private GattDeviceService gattServiceOutputs;
        private GattCharacteristic gattCharaOutput1;
        private GattCharacteristic gattCharaOutput2;

        /// <summary>
        /// The device handle given to the constructor; every service lookup and the status-change
        /// subscription go through it.
        /// </summary>
        private BluetoothLEDevice ble;

        /// <summary>
        /// Set by the constructor and start(), cleared by stop(); lossDetected() reads it under a
        /// lock to decide whether onConnectionLost is raised.
        /// </summary>
        private bool active = false;
        
        /// <summary>
        /// Last value written to each output, indices 0 and 1.
        /// </summary>
        private int[] outputs = new int[2];

        /// <summary>
        /// Slots 0-3 hold input values, raw or thresholded by modInput(); slot 4 holds the battery
        /// level byte.
        /// </summary>
        private int[] inputs = new int[5];
        /// <summary>
        /// Only slots 0-3 are ever set, by setInputConfig(); slot 4 stays null.
        /// </summary>
        private InputConfig[] inputConfigs = new InputConfig[5];

        /// <summary>
        /// Also the re-subscribe loop's run flag: the loop keeps going while this field is
        /// non-null.
        /// </summary>
        private Thread resubscribeThread;


        public override event DInputData onInputsRead;
        public override event DInputConfig onInputsConfigChanged;
        public override event DInputData onInputsChanged;

        public override event DFirmwareData onFirmwareRead;

        public override event DOutputData onOutputsChanged;

        public override event DConnectionLost onConnectionLost;
        public override event DError onError;


        /// <summary>
        /// Accepts a BLEComboWrapper, which is unwrapped through its Device property, or a
        /// BluetoothLEDevice; null or any other type throws. The status subscription at the end
        /// makes a later disconnect call lossDetected().
        /// </summary>
        public BTSmartDevComBluetooth(Object ble)
        {
            active = true;
            if (ble == null)
            {
                throw new Exception("No BluetoothLE device selected");
            }
            else if (ble is BLEComboWrapper)
            {
                this.ble = ((BLEComboWrapper)ble).Device;
            }
            else if (ble is BluetoothLEDevice)
            {
                this.ble = (BluetoothLEDevice)ble;
            } else
            {
                throw new Exception("unsupported ble type given");
            }

            Console.WriteLine(this.ble.ConnectionStatus);
            Console.WriteLine(this.ble.Appearance);

            this.ble.ConnectionStatusChanged += onConnectionStatusChanged;
        }
        
        /// <summary>
        /// Runs the shutdown on a new task, so the caller, either the WinRT status callback or a
        /// catch block, returns without waiting for stop() or the onConnectionLost handlers.
        /// </summary>
        private void lossDetected()
        {
            new Task(() =>
            {
                bool wasActive;
                // Read before stop(), because stop() clears active; the lock lets only the first of
                // two close detections see it set.
                lock (this)
                {
                    wasActive = active;
                    stop();
                }

                // The handler is raised outside the lock, so a handler that calls back into this
                // object cannot deadlock on it.
                if (wasActive)
                {
                    if (onConnectionLost != null)
                    {
                        onConnectionLost(this);
                    }
                }
            }).Start();
        }

        /// <summary>
        /// Only the Disconnected status triggers loss handling; other status changes are just
        /// logged.
        /// </summary>
        private void onConnectionStatusChanged(BluetoothLEDevice sender, object args)
        {
            Console.WriteLine("onConnectionStatusChanged: " + sender.ConnectionStatus);
            if (sender.ConnectionStatus == BluetoothConnectionStatus.Disconnected)
            {
                lossDetected();
            }
        }

        /// <summary>
        /// Standard 16-bit Bluetooth SIG UUIDs in base-UUID form: Device Information service 0x180A
        /// with its firmware, hardware, manufacturer and model characteristics, and Battery service
        /// 0x180F with Battery Level 0x2A19.
        /// </summary>
        static Guid DeviceInformationService_UUID = new Guid("0000180A-0000-1000-8000-00805f9b34fb");
        static Guid FirmwareVersion_UUID = new Guid("00002A26-0000-1000-8000-00805f9b34fb");
        static Guid HardwareRevision_UUID = new Guid("00002A27-0000-1000-8000-00805f9b34fb");
        static Guid Manufacturer_UUID = new Guid("00002A29-0000-1000-8000-00805f9b34fb");
        static Guid ModelNumber_UUID = new Guid("00002A24-0000-1000-8000-00805f9b34fb");

        static Guid BatteryService_UUID = new Guid("0000180F-0000-1000-8000-00805f9b34fb");
        static Guid BatteryLevel_UUID = new Guid("00002a19-0000-1000-8000-00805f9b34fb");

        /// <summary>
        /// Vendor-specific 128-bit UUIDs for the device's input, input-config, output, alert and
        /// communication-channel services and their characteristics.
        /// </summary>
        static Guid InputValueService_UUID = new Guid("8ae8952a-ad7d-11e6-80f5-76304dec7eb7");
        static Guid InputValue1_UUID = new Guid("8ae89a2a-ad7d-11e6-80f5-76304dec7eb7");
        static Guid InputValue2_UUID = new Guid("8ae89bec-ad7d-11e6-80f5-76304dec7eb7");
        static Guid InputValue3_UUID = new Guid("8ae89dc2-ad7d-11e6-80f5-76304dec7eb7");
        static Guid InputValue4_UUID = new Guid("8ae89f66-ad7d-11e6-80f5-76304dec7eb7");

        static Guid InputConfigService_UUID = new Guid("8ae88d6e-ad7d-11e6-80f5-76304dec7eb7");
        static Guid InputConfig1_UUID = new Guid("8ae88efe-ad7d-11e6-80f5-76304dec7eb7");
        static Guid InputConfig2_UUID = new Guid("8ae89084-ad7d-11e6-80f5-76304dec7eb7");
        static Guid InputConfig3_UUID = new Guid("8ae89200-ad7d-11e6-80f5-76304dec7eb7");
        static Guid InputConfig4_UUID = new Guid("8ae89386-ad7d-11e6-80f5-76304dec7eb7");

        static Guid OutputValueService_UUID = new Guid("8ae883b4-ad7d-11e6-80f5-76304dec7eb7");
        static Guid OutputValue1_UUID = new Guid("8ae8860c-ad7d-11e6-80f5-76304dec7eb7");
        static Guid OutputValue2_UUID = new Guid("8ae88b84-ad7d-11e6-80f5-76304dec7eb7");

        static Guid OutputAlertService_UUID = new Guid("8ae8806c-ad7d-11e6-80f5-76304dec7eb7");
        static Guid OutputAlertValue_UUID = new Guid("8ae88224-ad7d-11e6-80f5-76304dec7eb7");

        static Guid CommunicationChannelService_UUID = new Guid("8ae87702-ad7d-11e6-80f5-76304dec7eb7");
        static Guid CommunicationChannelValue_UUID = new Guid("8ae87e32-ad7d-11e6-80f5-76304dec7eb7");

        /// <summary>
        /// async void, so callers cannot await completion or see exceptions; every failure before
        /// the thread starts is turned into a connection loss instead.
        /// </summary>
        public override async void start()
        {
            active = true;

            try
            {
                Console.WriteLine("TRYING...");
                // First() throws when no characteristic matches, so a device without this
                // characteristic is treated as lost before setup() runs.
                var aservice = ble.GetGattService(CommunicationChannelService_UUID);
                aservice.GetCharacteristics(CommunicationChannelValue_UUID).First();
                aservice.Dispose();
                Console.WriteLine("OK!");

                await setup();
            }
            catch
            {
                lossDetected();
                return;
            }

            // Once a second this re-subscribes input 1 to notifications, so notifications resume
            // if the device stops sending them. The loop runs until stop() sets resubscribeThread
            // to null, and write failures, like stop()'s interrupt of the sleep, are swallowed so
            // the loop checks again.
            resubscribeThread = new Thread(async () =>
            {
                // cleanup() nulls gattServiceInputs, so once stopped a pass that wakes before
                // seeing the null field skips the write.
                while (resubscribeThread != null)
                {
                    try
                    {
                        Thread.Sleep(1000);

                        if (gattServiceInputs != null)
                        {
                            await gattCharaInput1.WriteClientCharacteristicConfigurationDescriptorAsync(GattClientCharacteristicConfigurationDescriptorValue.Notify);
                        }
                    }
                    catch (Exception)
                    {

                    }
                }
            });
            resubscribeThread.Start();
        }

        /// <summary>
        /// Clearing resubscribeThread ends the re-subscribe loop after its current sleep.
        /// Interrupt wakes the loop early if it is sleeping.
        /// </summary>
        public override void stop()
        {
            // Cleared before cleanup() so the object already reads as inactive while handlers are
            // being detached.
            active = false;
            cleanup();

            if (resubscribeThread != null)
            {
                try
                {
                    // Interrupt makes a sleeping Thread.Sleep throw ThreadInterruptedException,
                    // which the loop's empty catch swallows before it rechecks the field.
                    resubscribeThread.Interrupt();
                    resubscribeThread = null;
                }
                catch { }
            }
        }

        /// <summary>
        /// Detaches the notification handlers and drops the GATT services that setup() took.
        /// </summary>
        private void cleanup()
        {
            // Null checks cover a stop() that runs before setup() assigned the characteristics,
            // for example when the probe in start() fails.
            foreach (GattCharacteristic chara in new[] { gattCharaInput1, gattCharaInput2, gattCharaInput3, gattCharaInput4, gattCharaBattery })
            {
                if (chara != null)
                {
                    chara.ValueChanged -= InputValueChanged;
                }
            }
            foreach (GattDeviceService service in new[] { gattServiceInputConfigs, gattServiceInputs, gattServiceOutputs, gattServiceBattery })
            {
                if (service != null)
                {
                    service.Dispose();
                }
            }
            // The null services are the signal the re-subscribe loop checks before writing.
            gattServiceInputConfigs = gattServiceInputs = gattServiceOutputs = gattServiceBattery = null;
        }

        /// <summary>
        /// Puts inputs 0-3 into ANALOG_RESISTANCE and both outputs to 0, one acknowledged write
        /// each. onInputsConfigChanged is raised four times and onOutputsChanged twice. Any write
        /// failure is treated as a lost connection.
        /// </summary>
        public override void reset()
        {
            try
            {
                setInputConfig(0, new InputConfig(InputMode.ANALOG_RESISTANCE));
                setInputConfig(1, new InputConfig(InputMode.ANALOG_RESISTANCE));
                setInputConfig(2, new InputConfig(InputMode.ANALOG_RESISTANCE));
                setInputConfig(3, new InputConfig(InputMode.ANALOG_RESISTANCE));

                setOutputValue(0, 0);
                setOutputValue(1, 0);
            }
            catch
            {
                lossDetected();
            }
        }

        /// <summary>
        /// Returns the live array, not a copy, so later notifications change what the caller holds.
        /// </summary>
        public override int[] getInputValues()
        {
            return inputs;
        }

        public override int[] getOutputValues()
        {
            return outputs;
        }

        public override InputConfig[] getInputConfigs()
        {
            return inputConfigs;
        }

        /// <summary>
        /// val is cast to a byte, so 300 is sent as 44 while outputs keeps 300. An idx outside 0..1
        /// throws at outputs[idx] before anything is written.
        /// </summary>
        public override void setOutputValue(int idx, int val)
        {
            DataWriter writer = new DataWriter();
            writer.WriteByte((byte)val);

            outputs[idx] = val;
            switch (idx)
            {
                case 0:
                    // Wait() blocks until the device acknowledges; a failed write surfaces as an
                    // AggregateException, which reset()'s catch turns into a connection loss.
                    gattCharaOutput1.WriteValueAsync(writer.DetachBuffer(), GattWriteOption.WriteWithResponse).AsTask().Wait();
                    break;
                case 1:
                    gattCharaOutput2.WriteValueAsync(writer.DetachBuffer(), GattWriteOption.WriteWithResponse).AsTask().Wait();
                    break;
            }

            if (onOutputsChanged != null)
            {
                onOutputsChanged(this, outputs);
            }
        }

        /// <summary>
        /// Only indices 0-3 are accepted; others throw before inputConfigs is touched. The device
        /// only learns the base mode: 0x0B for the three resistance variants and 0x0A for the three
        /// voltage variants. Thresholding is done locally by modInput().
        /// </summary>
        public override void setInputConfig(int idx, InputConfig cfg)
        {
            Console.WriteLine("setting input config " + idx + " " + cfg.mode);

            GattCharacteristic chara = null;
            switch (idx)
            {
                case 0:
                    chara = gattCharaInputConfig1;
                    break;
                case 1:
                    chara = gattCharaInputConfig2;
                    break;
                case 2:
                    chara = gattCharaInputConfig3;
                    break;
                case 3:
                    chara = gattCharaInputConfig4;
                    break;
                default:
                    throw new Exception("invalid input-index given");
            }

            // Stored before the write, so modInput() already uses the new config even if the write
            // then fails.
            inputConfigs[idx] = cfg;
            DataWriter writer = new DataWriter(); 
            switch (cfg.mode)
            {
                case InputMode.ANALOG_RESISTANCE:
                case InputMode.ANALOG_RESISTANCE_SMALLER:
                case InputMode.ANALOG_RESISTANCE_GREATER:
                    writer.WriteByte(0x0B);
                    break;
                case InputMode.ANALOG_VOLTAGE:
                case InputMode.ANALOG_VOLTAGE_SMALLER:
                case InputMode.ANALOG_VOLTAGE_GREATER:
                    writer.WriteByte(0x0A);
                    break;
            }
            chara.WriteValueAsync(writer.DetachBuffer(), GattWriteOption.WriteWithResponse).AsTask().Wait();

            if (onInputsConfigChanged != null)
            {
                onInputsConfigChanged(this, inputConfigs);
            }
        }

        /// <summary>
        /// Writes one byte to the communication-channel characteristic, waits for the
        /// acknowledgement, and disposes the service it looked up. setup() passes 0.
        /// </summary>
        private async Task setChannelLED(int channel)
        {
            var communicationChannelService = ble.GetGattService(CommunicationChannelService_UUID);
            var communicationChannel = communicationChannelService.GetCharacteristics(CommunicationChannelValue_UUID).First();

            DataWriter writer = new DataWriter();
            writer.WriteByte((byte)channel);
            await communicationChannel.WriteValueAsync(writer.DetachBuffer(), GattWriteOption.WriteWithResponse);

            communicationChannelService.Dispose();
        }

        /// <summary>
        /// Characteristics must be cached before reset(), because setInputConfig() and
        /// setOutputValue() write through them, and reset() also fills inputConfigs, which
        /// modInput() needs once notifications arrive.
        /// </summary>
        private async Task setup()
        {
            // Awaited, so that an exception they throw reaches start()'s catch.
            await setChannelLED(0);

            await readFirmwareVersion();

            gattServiceInputConfigs = ble.GetGattService(InputConfigService_UUID);
            gattCharaInputConfig1 = gattServiceInputConfigs.GetCharacteristics(InputConfig1_UUID).First();
            gattCharaInputConfig2 = gattServiceInputConfigs.GetCharacteristics(InputConfig2_UUID).First();
            gattCharaInputConfig3 = gattServiceInputConfigs.GetCharacteristics(InputConfig3_UUID).First();
            gattCharaInputConfig4 = gattServiceInputConfigs.GetCharacteristics(InputConfig4_UUID).First();

            gattServiceInputs = ble.GetGattService(InputValueService_UUID);
            gattCharaInput1 = gattServiceInputs.GetCharacteristics(InputValue1_UUID).First();
            gattCharaInput2 = gattServiceInputs.GetCharacteristics(InputValue2_UUID).First();
            gattCharaInput3 = gattServiceInputs.GetCharacteristics(InputValue3_UUID).First();
            gattCharaInput4 = gattServiceInputs.GetCharacteristics(InputValue4_UUID).First();

            gattServiceOutputs = ble.GetGattService(OutputValueService_UUID);
            gattCharaOutput1 = gattServiceOutputs.GetCharacteristics(OutputValue1_UUID).First();
            gattCharaOutput2 = gattServiceOutputs.GetCharacteristics(OutputValue2_UUID).First();
            
            gattServiceBattery = ble.GetGattService(BatteryService_UUID);
            gattCharaBattery = gattServiceBattery.GetCharacteristics(BatteryLevel_UUID).First();

           
            // The reads below store raw values without modInput(); they match modInput()'s result
            // because reset() has just set ANALOG_RESISTANCE, which passes values through
            // unchanged.
            reset();

            inputs[0] = await readInt16(gattCharaInput1);
            inputs[1] = await readInt16(gattCharaInput2);
            inputs[2] = await readInt16(gattCharaInput3);
            inputs[3] = await readInt16(gattCharaInput4);
            inputs[4] = await readInt8(gattCharaBattery);
            // Unlike InputValueChanged(), here onInputsChanged is raised before onInputsRead.
            if (onInputsChanged != null)
            {
                onInputsChanged(this, inputs);
            }

            if (onInputsRead != null)
            {
                onInputsRead(this, inputs);
            }

            // Handlers are attached before notifications are enabled, so the first notifications
            // are not dropped.
            gattCharaInput1.ValueChanged += InputValueChanged;
            gattCharaInput2.ValueChanged += InputValueChanged;
            gattCharaInput3.ValueChanged += InputValueChanged;
            gattCharaInput4.ValueChanged += InputValueChanged;
            gattCharaBattery.ValueChanged += InputValueChanged;

            await gattCharaInput1.WriteClientCharacteristicConfigurationDescriptorAsync(GattClientCharacteristicConfigurationDescriptorValue.Notify);
            await gattCharaInput2.WriteClientCharacteristicConfigurationDescriptorAsync(GattClientCharacteristicConfigurationDescriptorValue.Notify);
            await gattCharaInput3.WriteClientCharacteristicConfigurationDescriptorAsync(GattClientCharacteristicConfigurationDescriptorValue.Notify);
            await gattCharaInput4.WriteClientCharacteristicConfigurationDescriptorAsync(GattClientCharacteristicConfigurationDescriptorValue.Notify);
            await gattCharaBattery.WriteClientCharacteristicConfigurationDescriptorAsync(GattClientCharacteristicConfigurationDescriptorValue.Notify);
        }

        /// <summary>
        /// Unsigned little-endian 16-bit value: bytes 0x34, 0x12 give 0x1234, which is 4660, and
        /// results range from 0 to 65535. A value shorter than two bytes throws
        /// IndexOutOfRangeException.
        /// </summary>
        private async Task<int> readInt16(GattCharacteristic chara)
        {
            var result = await chara.ReadValueAsync();
            byte[] d = result.Value.ToArray();

            return ((d[1] << 8) + d[0]);
        }

        /// <summary>
        /// Returns the first byte only, so the range is 0 to 255; an empty value throws.
        /// </summary>
        private async Task<int> readInt8(GattCharacteristic chara)
        {
            var result = await chara.ReadValueAsync();
            byte[] d = result.Value.ToArray();

            return d[0];
        }

        /// <summary>
        /// Reads the Firmware Revision String characteristic, turns it into text with toString(),
        /// and raises onFirmwareRead before disposing the service.
        /// </summary>
        private async Task readFirmwareVersion()
        {
            var deviceInformationService = ble.GetGattService(DeviceInformationService_UUID);
            var result = await deviceInformationService.GetCharacteristics(FirmwareVersion_UUID).First().ReadValueAsync();
            byte[] version = result.Value.ToArray();
            String versionString = toString(version);
            log("firmware version is: " + versionString);

            if (onFirmwareRead != null)
            {
                onFirmwareRead(this, versionString);
            }

            deviceInformationService.Dispose();
        }

        /// <summary>
        /// Picks the slot by comparing the sender with the cached characteristic references. Input
        /// values use the same little-endian decoding as readInt16() and then go through
        /// modInput(); the battery byte is stored raw. Events fire only when the stored value
        /// changes: in a SMALLER mode with threshold 500, raw 300 and then 310 both map to 1, so
        /// the second notification raises nothing.
        /// </summary>
        private void InputValueChanged(GattCharacteristic sender, GattValueChangedEventArgs args)
        {
            byte[] d = args.CharacteristicValue.ToArray();
            bool changed = false;

            if (sender == gattCharaInput1)
            {
                int nval = modInput(0, d[0] | (d[1] << 8));
                if (nval != inputs[0])
                {
                    changed = true;
                }
                inputs[0] = nval;
            }
            if (sender == gattCharaInput2)
            {
                int nval = modInput(1, d[0] | (d[1] << 8));
                if (nval != inputs[1])
                {
                    changed = true;
                }
                inputs[1] = nval;
            }
            if (sender == gattCharaInput3)
            {
                int nval = modInput(2, d[0] | (d[1] << 8));
                if (nval != inputs[2])
                {
                    changed = true;
                }
                inputs[2] = nval;
            }
            if (sender == gattCharaInput4)
            {
                int nval = modInput(3, (d[0] | (d[1] << 8)));
                if (nval != inputs[3])
                {
                    changed = true;
                }
                inputs[3] = nval;
            }
            if (sender == gattCharaBattery)
            {
                 int nval = d[0];
                if (nval != inputs[4])
                {
                    changed = true;
                }
                inputs[4] = nval;
            }

            // onInputsRead fires before onInputsChanged here, and both receive the shared inputs
            // array.
            if (changed)
            {
                Console.WriteLine("changed");
                if (onInputsRead != null)
                {
                    onInputsRead(this, inputs);
                }

                if (onInputsChanged != null)
                {
                    onInputsChanged(this, inputs);
                }
            }
        }

        /// <summary>
        /// Plain modes pass the raw value through; threshold modes give 0 or 1. With threshold 500,
        /// GREATER maps 500 to 0 and 501 to 1, and SMALLER maps 499 to 1 and 500 to 0, so a value
        /// equal to the threshold is 0 in both. Any other mode throws.
        /// </summary>
        private int modInput(int idx, int value)
        {
            int threshold = inputConfigs[idx].threshold;
            switch(inputConfigs[idx].mode)
            {
                case InputMode.ANALOG_VOLTAGE:
                case InputMode.ANALOG_RESISTANCE:
                    return value;
                case InputMode.ANALOG_VOLTAGE_SMALLER:
                case InputMode.ANALOG_RESISTANCE_SMALLER:
                    return (value < threshold) ? 1 : 0;
                case InputMode.ANALOG_VOLTAGE_GREATER:
                case InputMode.ANALOG_RESISTANCE_GREATER:
                    return (value > threshold) ? 1 : 0;
                default:
                    throw new Exception("error");
            }
        }

        /// <summary>
        /// Drops every zero byte, not only trailing padding, then decodes with the platform's
        /// default encoding and trims surrounding whitespace.
        /// </summary>
        private String toString(byte[] bytes)
        {
            bytes = bytes.Where(x => x != 0).ToArray();
            return Encoding.Default.GetString(bytes).Trim();
        }

        /// <summary>
        /// Writes the message to the console.
        /// </summary>
        private void log(String s)
        {
            Console.WriteLine(s);
        }
    }
}
