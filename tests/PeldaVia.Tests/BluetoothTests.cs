using System;
using System.Linq;
using Xunit;

namespace PeldaVia.Tests
{
    public class BluetoothTests
    {
        /// <summary>
        /// Must match the port given to the simulator with --ble, because Connect writes it into
        /// BTSMART_BLE, which SimulatorLink.Endpoint reads.
        /// </summary>
        const int Port = 8071;

        static BTSmartDev Connect(GUI gui, Simulator sim)
        {
            Environment.SetEnvironmentVariable("BTSMART_BLE", "localhost:" + Port);
            var found = BLEFactory.getDevicesAsync();
            // Its continuations run on this (UI) thread.
            Assert.True(UI.Until(() => found.IsCompleted));
            BTSmartDev dev = DeviceFactory.getDevice(gui, new DeviceConfig { type = DeviceType.BLUETOOTH, ble = found.Result.Single() });
            dev.start();
            Assert.True(UI.Until(() => dev.Firmware == "1.2.3" && dev.getInputValues().SequenceEqual(new[] { 1500, 0, 3000, 9000, 66 })));
            // The battery is the last characteristic that setup subscribes to.
            sim.WaitFor("notify battery: on");
            return dev;
        }

        [Fact]
        public void BluetoothDeviceReadsValuesFollowsNotificationsAndDrivesAMotor()
        {
            UI.WithDevice("--ble " + Port + " " + Simulator.Values, Connect, (sim, dev) =>
            {
                // The simulator numbers inputs from 1, so "i 2" changes index 1 of getInputValues,
                // and output index 1 below is printed as output 2.
                sim.Send("i 2 777");
                Assert.True(UI.Until(() => dev.getInputValues()[1] == 777));
                dev.setOutputValue(1, -63);
                sim.WaitFor("output 2: -63");

                bool lost = false;
                dev.onConnectionLost += s => lost = true;
                sim.Send("drop");
                Assert.True(UI.Until(() => lost));
            });
        }

        [Fact]
        public void BluetoothReportsOnlyRealChangesAndAppliesThresholdModes()
        {
            UI.WithDevice("--ble " + Port + " " + Simulator.Values, Connect, (sim, dev) =>
            {
                int changes = 0;
                dev.onInputsChanged += (s, values) => changes++;
                // The same value notified again is no change.
                sim.Send("i 3 3000");
                sim.Send("i 3 3001");
                Assert.True(UI.Until(() => dev.getInputValues()[2] == 3001));
                Assert.Equal(1, changes);

                // With the threshold 1000, the value 1001 is greater and reads 1, while 1000
                // itself is not greater and reads 0.
                dev.setInputConfig(0, new InputConfig(InputMode.ANALOG_RESISTANCE_GREATER, 1000));
                sim.Send("i 1 1001");
                Assert.True(UI.Until(() => dev.getInputValues()[0] == 1));
                sim.Send("i 1 1000");
                Assert.True(UI.Until(() => dev.getInputValues()[0] == 0));
                dev.setInputConfig(0, new InputConfig(InputMode.ANALOG_VOLTAGE_SMALLER, 1000));
                sim.WaitFor("input 1 mode: 0x0a (voltage)");
                sim.Send("i 1 999");
                Assert.True(UI.Until(() => dev.getInputValues()[0] == 1));
            });
        }

        [Fact]
        public void BluetoothRefusesANullOrForeignDevice()
        {
            Assert.Equal("No BluetoothLE device selected", Assert.Throws<Exception>(() => new BTSmartDevComBluetooth(null)).Message);
            Assert.Equal("unsupported ble type given", Assert.Throws<Exception>(() => new BTSmartDevComBluetooth("/dev/ttyUSB0")).Message);
        }
    }
}
