/*
 * Drives the whole program through Controller. Each test runs on its own UI thread and starts the
 * simulator on a USB port. It installs an answerer for every dialog the program shows and then
 * builds the Controller, which asks for a connection and serves WebSocket clients. As a client,
 * the tests send SETO, CFGI, PING and RSET and check the simulator's prints, the device's input
 * configs, the window text and the order of dialogs. The usings dispose in reverse, so the
 * Controller goes before the answerer and the simulator.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace PeldaVia.Tests
{
    /// <summary>
    /// The program as Main joins it: a Controller whose connection dialog the test answers.
    /// </summary>
    public class ControllerTests
    {
        /// <summary>
        /// Must be a port the simulator creates with --usb, since ConnectUsb selects it in the
        /// dialog's port list.
        /// </summary>
        const string Port = "/dev/ttyUSB72";
        /// <summary>
        /// The SENS message expected for the simulator's starting values, in input order.
        /// </summary>
        const string Current = "SENS{\"inputs\":[1500,0,3000,9000,66]}";

        static void ConnectUsb(Form dialog)
        {
            UI.Connect(dialog, "USB", ports => ports.SelectedItem = Port);
        }

        static void WithController(Func<Simulator, Action<Form>> answer, Action<Controller, Simulator> test)
        {
            UI.OwnThread(() =>
            {
                using (Simulator sim = new Simulator("--usb " + Port + " " + Simulator.Values))
                using (UI.Answer(answer(sim)))
                using (Controller ctrl = new Controller())
                {
                    test(ctrl, sim);
                }
            });
        }

        [Fact]
        public void WebSocketClientsFollowTheConnectedController()
        {
            Client early = null;
            bool shown = false;
            WithController(sim => dialog =>
            {
                // A client of the service before any device is shown on the WS label.
                early = new Client();
                shown = UI.Until(() => UI.Window(Application.OpenForms.OfType<GUI>().Last()).Contains("WS:"));
                ConnectUsb(dialog);
            }, (ctrl, sim) =>
            {
                using (early)
                {
                    // The early client may first see the values before the first reading.
                    Assert.NotNull(early.Next(Current));
                }
                using (Client client = new Client())
                {
                    Assert.Equal(Current, client.Next("SENS"));
                    client.Send("PING");
                    Assert.Equal("PONG[\"BTSmart\"]", client.Next("PONG"));
                    // Two clients have connected by now, and the label is expected to list them as
                    // 1 and 2.
                    Assert.True(UI.Until(() => UI.Window(ctrl.getGUI()).Contains("WS:\n1\n2")));

                    // Value 8 with dir 1 is expected as full speed on the first motor, printed as
                    // 127.
                    client.Send("SETO{\"idx\":0,\"value\":8,\"dir\":1}");
                    sim.WaitFor("output 1: 127");
                    sim.Send("i 2 600");
                    Assert.Equal("SENS{\"inputs\":[1500,600,3000,9000,66]}", client.Next("SENS"));
                }
            });
            Assert.True(shown);
        }

        [Fact]
        public void WebSocketCommandsScaleOutputsMapInputModesAndCheckIndexes()
        {
            WithController(sim => ConnectUsb, (ctrl, sim) =>
            {
                using (Client client = new Client())
                {
                    // Index 1 is the second motor; value 4 of 8 with dir -1 is expected as -63,
                    // half of 127 taken toward zero with the sign of dir.
                    client.Send("SETO{\"idx\":1,\"value\":4,\"dir\":-1}");
                    sim.WaitFor("output 2: -63");
                    client.Send("SETO{\"idx\":2,\"value\":8,\"dir\":1}");
                    // Index 4 and mode 4 lie outside the accepted ranges, and the asserts after
                    // the loop check that neither had any effect.
                    client.Send("CFGI{\"idx\":4,\"mode\":3}");
                    client.Send("CFGI{\"idx\":0,\"mode\":4}");

                    var modes = new Dictionary<int, InputConfig>
                    {
                        { 0, new InputConfig(InputMode.ANALOG_VOLTAGE_GREATER, 2000) },
                        { 1, new InputConfig(InputMode.ANALOG_RESISTANCE_SMALLER, 2000) },
                        { 2, new InputConfig(InputMode.ANALOG_VOLTAGE) },
                        { 3, new InputConfig(InputMode.ANALOG_RESISTANCE) },
                    };
                    foreach (var mode in modes)
                    {
                        // The check relies on PONG arriving only after the CFGI sent before it, so
                        // the config is read once it has been applied.
                        client.Send("CFGI{\"idx\":1,\"mode\":" + mode.Key + "}");
                        client.Send("PING");
                        Assert.NotNull(client.Next("PONG"));
                        Assert.Equal(mode.Value, ctrl.getDevice().getInputConfigs()[1]);
                    }
                    // Out of range: neither the third motor nor input 5 nor mode 4 changed anything.
                    Assert.False(sim.Printed("output 3"));
                    Assert.Equal(InputMode.ANALOG_RESISTANCE, ctrl.getDevice().getInputConfigs()[0].mode);

                    // Over USB only the resistance mode reaches the controller; RSET sets them all again.
                    Assert.Equal(2, sim.Count("input 2 mode: ANALOG_RESISTANCE"));
                    client.Send("RSET");
                    // Input 4 is set to resistance once at connect and once more by RSET, so its
                    // count reaches 2.
                    Assert.True(UI.Until(() => sim.Count("input 4 mode: ANALOG_RESISTANCE") == 2));
                }
            });
        }

        [Fact]
        public void LostConnectionClearsTheWindowAndAsksAgain()
        {
            List<string> shown = new List<string>();
            int dialogs = 0;
            // Answers each form by its title. Error forms are recorded with what the window showed
            // and then closed. Before the second connection dialog, the dropped simulator is
            // resumed so that connecting succeeds.
            WithController(sim => form =>
            {
                shown.Add(form.Text);
                if (form.Text == "error")
                {
                    // The window as the message shows.
                    shown.Add(UI.Window(Application.OpenForms.OfType<GUI>().Last()).Contains("I1:") ? "inputs shown" : "cleared");
                    form.Close();
                    return;
                }
                if (++dialogs == 2)
                    sim.Send("resume");
                ConnectUsb(form);
            }, (ctrl, sim) =>
            {
                BTSmartDev first = ctrl.getDevice();
                Assert.True(UI.Until(() => UI.Window(ctrl.getGUI()).Contains("I1: 1500 Ohm")));
                sim.Send("drop");
                // Reconnecting goes through the error message and a second dialog, so this wait is
                // allowed 10000.
                Assert.True(UI.Until(() => ctrl.getDevice() != first && UI.Window(ctrl.getGUI()).Contains("I1: 1500 Ohm"), 10000));
                using (Client client = new Client())
                {
                    client.Send("PING");
                    Assert.Equal("PONG[\"BTSmart\"]", client.Next("PONG"));
                }
            });
            // The expected order is the first dialog, then the error after the drop with the
            // inputs already gone from the window, then the dialog that reconnects.
            Assert.Equal(new[] { "Connection Settings", "error", "cleared", "Connection Settings" }, shown);
        }

        [Fact]
        public void ConnectErrorsShowTheErrorAndAskAgain()
        {
            List<string> errors = new List<string>();
            int dialogs = 0;
            // The first dialog offers only a port that does not exist and the second clears the
            // BluetoothLE list. The third is closed, which stops the asking and leaves no device.
            WithController(sim => form =>
            {
                if (form.Text == "Error")
                {
                    errors.Add(UI.Window(Application.OpenForms.OfType<GUI>().Last()).Split('\n').Single(t => t.StartsWith("Error: ")));
                    form.Close();
                }
                else if (++dialogs == 1)
                    UI.Connect(form, "USB", ports => ports.DataSource = new[] { "/dev/ttyUSB79" });
                else if (dialogs == 2)
                    UI.Connect(form, "BluetoothLE", devices => devices.DataSource = null);
                else
                    form.Close();
            }, (ctrl, sim) => Assert.Null(ctrl.getDevice()));
            Assert.Equal(2, errors.Count);
            Assert.Equal("Error: No such file or directory", errors[0]);
            Assert.Equal("Error: No BluetoothLE device selected", errors[1]);
        }
    }
}
