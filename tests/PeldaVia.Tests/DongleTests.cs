/*
 * Runs the Bluegiga dongle device against the simulator acting as a dongle on a serial port.
 * Connect asks DeviceFactory for a BLUEGIGA device without naming a port and waits for the
 * firmware and the five starting readings. The tests check readings, motor output, threshold modes
 * and a dropped link. They also check the search dialog, which must give no device when closed or
 * aborted and must then stop searching.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace PeldaVia.Tests
{
    public class DongleTests
    {
        /// <summary>
        /// The simulator's dongle port; the device is expected to find it by itself, since the
        /// DeviceConfig names no port.
        /// </summary>
        const string Port = "/dev/ttyACM71";

        static BTSmartDev Connect(GUI gui)
        {
            BTSmartDev dev = DeviceFactory.getDevice(gui, new DeviceConfig { type = DeviceType.BLUEGIGA });
            Assert.NotNull(dev);
            dev.start();
            Assert.True(UI.Until(() => dev.Firmware == "1.2.3" && dev.getInputValues().SequenceEqual(new[] { 1500, 0, 3000, 9000, 66 })));
            return dev;
        }

        [Fact]
        public void DongleFindsTheControllerReadsValuesAndDrivesAMotor()
        {
            UI.WithDevice("--dongle " + Port + " " + Simulator.Values, (gui, sim) => Connect(gui), (sim, dev) =>
            {
                // Notified through the configuration handle found after the value handle.
                sim.Send("i 2 700");
                Assert.True(UI.Until(() => dev.getInputValues()[1] == 700));
                dev.setOutputValue(0, 100);
                sim.WaitFor("output 1: 100");

                // A dropped link is reported, and stopping the link throws nowhere (which would end
                // the program).
                bool lost = false;
                object unhandled = null;
                UnhandledExceptionEventHandler watch = (s, e) => unhandled = e.ExceptionObject;
                AppDomain.CurrentDomain.UnhandledException += watch;
                dev.onConnectionLost += s => lost = true;
                sim.Send("drop");
                Assert.True(UI.Until(() => lost));
                // Waits 300 ms more, so that an exception thrown late on another thread while the
                // link stops would still reach the watch.
                UI.Until(() => false, 300);
                AppDomain.CurrentDomain.UnhandledException -= watch;
                Assert.Null(unhandled);
            });
        }

        [Fact]
        public void DongleThresholdModesGiveOneAboveOrBelowTheThreshold()
        {
            UI.WithDevice("--dongle " + Port + " " + Simulator.Values, (gui, sim) => Connect(gui), (sim, dev) =>
            {
                dev.setInputConfig(0, new InputConfig(InputMode.ANALOG_VOLTAGE_GREATER, 1000));
                sim.WaitFor("input 1 mode: 0x0a (voltage)");
                sim.Send("i 1 1001");
                // 1001 is above the threshold 1000 and reads 1, while 1000 itself reads 0.
                Assert.True(UI.Until(() => dev.getInputValues()[0] == 1));
                sim.Send("i 1 1000");
                Assert.True(UI.Until(() => dev.getInputValues()[0] == 0));

                dev.setInputConfig(1, new InputConfig(InputMode.ANALOG_RESISTANCE_SMALLER, 1000));
                sim.Send("i 2 999");
                // 999 is below 1000 and reads 1, while 1000 is not below and reads 0.
                Assert.True(UI.Until(() => dev.getInputValues()[1] == 1));
                sim.Send("i 2 1000");
                Assert.True(UI.Until(() => dev.getInputValues()[1] == 0));

                // Plain voltage, and NONE, are the controller's voltage mode and pass the value.
                dev.setInputConfig(2, new InputConfig(InputMode.ANALOG_VOLTAGE));
                sim.WaitFor("input 3 mode: 0x0a (voltage)");
                dev.setInputConfig(3, new InputConfig(InputMode.NONE));
                sim.WaitFor("input 4 mode: 0x0a (voltage)");
                sim.Send("i 4 444");
                Assert.True(UI.Until(() => dev.getInputValues()[3] == 444));
            });
        }

        [Fact]
        public void ClosingTheDongleDialogStopsTheSearch()
        {
            UI.OwnThread(() =>
            {
                using (Simulator sim = new Simulator("--dongle " + Port + " " + Simulator.Values))
                using (GUI gui = new GUI())
                {
                    // Silent until the dialog is closed by its window button, not by Abort.
                    sim.Send("drop");
                    // Waiting for the "dropped" print ensures the simulator is silent before the
                    // search starts, so the dialog appears.
                    sim.WaitFor("dropped");
                    using (UI.Answer(dialog => dialog.Close()))
                    {
                        // Closing the dialog is expected to give null, just as Abort does.
                        Assert.Null(DeviceFactory.getDevice(gui, new DeviceConfig { type = DeviceType.BLUEGIGA }));
                    }
                    sim.Send("resume");
                    // A search still running would find the controller and configure its inputs.
                    Assert.False(UI.Until(() => sim.Printed("mode:"), 3000));
                }
            });
        }

        [Fact]
        public void WithoutADongleTheDialogSaysSoAndAbortGivesNoDevice()
        {
            // A dongle port that cannot be opened is passed over.
            Process.Start("ln", "-sf /nonexistent /dev/ttyACM70").WaitForExit();
            string message = null;
            try
            {
                UI.OwnThread(() =>
                {
                    using (GUI gui = new GUI())
                    using (UI.Answer(dialog =>
                    {
                        message = dialog.Controls.OfType<Label>().Single().Text;
                        dialog.Controls.OfType<Button>().Single(b => b.Text == "Abort").PerformClick();
                    }))
                    {
                        Assert.Null(DeviceFactory.getDevice(gui, new DeviceConfig { type = DeviceType.BLUEGIGA }));
                    }
                });
            }
            finally
            {
                // Removes the link even when the test fails, so later runs do not meet it.
                File.Delete("/dev/ttyACM70");
            }
            Assert.Equal("no Bluegiga Dongle found", message);
        }
    }
}
