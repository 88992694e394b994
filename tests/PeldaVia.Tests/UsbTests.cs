/*
 * Runs a serial-port device against a simulator started with command-line options for the port,
 * inputs and battery. It checks firmware and input reads, motor output, and when change events
 * fire. UI.WithDevice takes one lambda that builds and starts the device and another that checks
 * it against the simulator.
 */
using System.Linq;
using Xunit;

namespace PeldaVia.Tests
{
    public class UsbTests
    {
        const string Port = "/dev/ttyUSB71";

        static BTSmartDev Connect(GUI gui)
        {
            // The simulator is started on Port, so the device config must name the same port.
            return DeviceFactory.getDevice(gui, new DeviceConfig { type = DeviceType.USB, portName = Port });
        }

        [Fact]
        public void UsbDeviceReadsFirmwareAndInputsAndDrivesAMotor()
        {
            UI.WithDevice("--usb " + Port + " " + Simulator.Values, (gui, sim) =>
            {
                BTSmartDev dev = Connect(gui);
                dev.start();
                return dev;
            }, (sim, dev) =>
            {
                // Reads arrive asynchronously, so the check polls until the firmware and all five
                // inputs match.
                Assert.True(UI.Until(() => dev.Firmware == "1.2.3" && dev.getInputValues().SequenceEqual(new[] { 1500, 0, 3000, 9000, 66 })));
                dev.setOutputValue(0, 127);
                // Waits for the simulator to report the value it received for output 1.
                sim.WaitFor("output 1: 127");
            });
        }

        [Fact]
        public void UsbReportsChangesPastItsThresholdsAndScalesTheBattery()
        {
            int changes = 0, reads = 0;
            UI.WithDevice("--usb " + Port + " --inputs 100 0 3000 9000 --battery 7350", (gui, sim) =>
            {
                // A second listener of the transport beside the device's own.
                BTSmartDevComSerial com = new BTSmartDevComSerial(Port);
                // The transport is built by hand instead of through DeviceFactory so its
                // onInputsRead event can be hooked.
                BTSmartDev dev = new BTSmartDev(com);
                com.onInputsRead += (s, values) => reads++;
                dev.onInputsChanged += (s, values) => changes++;
                dev.start();
                return dev;
            }, (sim, dev) =>
            {
                // 7350 mV is the middle of 6000..8700.
                Assert.True(UI.Until(() => dev.getInputValues().SequenceEqual(new[] { 100, 0, 3000, 9000, 50 }) && changes == 1 && reads > 0));

                // A jump of 32 is not a change; 33 from the last reported value is.
                sim.Send("i 1 132");
                Assert.True(UI.Until(() => dev.getInputValues()[0] == 132));
                // Waits out the timeout with a condition that is never true, giving a late change
                // event time to arrive before changes is checked.
                UI.Until(() => false, 300);
                Assert.Equal(1, changes);
                sim.Send("i 1 133");
                Assert.True(UI.Until(() => changes == 2));

                // A flip between 0 and 1 is a change, as is any battery percent.
                sim.Send("i 2 1");
                Assert.True(UI.Until(() => changes == 3));
                sim.Send("b 5000");
                // 5000 mV lies below 6000 and 9000 mV above 8700, so the percent is clamped to 0
                // and 100.
                Assert.True(UI.Until(() => changes == 4 && dev.getInputValues()[4] == 0));
                sim.Send("b 9000");
                Assert.True(UI.Until(() => changes == 5 && dev.getInputValues()[4] == 100));
            });
        }
    }
}
