/*
 * Drives the connection dialog and the device protocol types through their public calls. Two tests
 * run a Controller on a thread of its own and answer its dialogs from a handler. The rest check
 * request frames, response payloads and UUID byte order against fixed bytes. Results are captured
 * in locals inside the UI thread and asserted only after that thread returns.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace PeldaVia.Tests
{
    public class StartTests
    {
        [Fact]
        public void StartShowsTheDialogServesPingAndCancelEndsIt()
        {
            string pong = null;
            string[] rows = null;
            // The handler given to UI.Answer runs while the dialog is open, so the PING round trip
            // shows the dialog serves requests before it is closed.
            UI.OwnThread(() =>
            {
                using (UI.Answer(dialog =>
                {
                    rows = dialog.Controls.OfType<RadioButton>().Select(r => r.Text).ToArray();
                    using (Client client = new Client())
                    {
                        client.Send("PING");
                        pong = client.Next("PONG");
                    }
                    dialog.Close();
                }))
                using (Controller ctrl = new Controller())
                {
                    // Closing the dialog without choosing a mode leaves the controller with no
                    // device.
                    Assert.Null(ctrl.getDevice());
                }
            });
            Assert.Equal(new[] { "USB", "Bluegiga USB-Dongle", "BluetoothLE" }, rows);
            Assert.Equal("PONG[null]", pong);
        }

        [Fact]
        public void TheDialogRemembersTheLastModeAtTheNextStart()
        {
            List<string> chosen = new List<string>();
            Action<Form> answer = form =>
            {
                if (form.Text == "BlueGiga Connection")
                {
                    // No dongle here: Abort brings the connection dialog back.
                    form.Controls.OfType<Button>().Single().PerformClick();
                    return;
                }
                // Trace: the first start records the default checked mode and connects to the
                // dongle. The failed connection brings the dialog back, which is recorded second
                // and closed. The second start records a third entry and closes. Skip(1) drops the
                // default, so both later entries must be the dongle.
                chosen.Add(form.Controls.OfType<RadioButton>().Single(r => r.Checked).Text);
                if (chosen.Count == 1)
                    UI.Connect(form, "Bluegiga USB-Dongle");
                else
                    form.Close();
            };
            // Each pass builds and disposes a fresh Controller; the empty using body means
            // construction alone shows the dialog.
            for (int start = 0; start < 2; start++)
            {
                UI.OwnThread(() =>
                {
                    using (UI.Answer(answer))
                    using (new Controller())
                    {
                    }
                });
            }
            Assert.Equal(new[] { "Bluegiga USB-Dongle", "Bluegiga USB-Dongle" }, chosen.Skip(1));
        }

        [Fact]
        public void RequestFrameCarriesCommandLengthAndPayload()
        {
            Request req = new Request(1758341636u);
            req.append(new DTOOutput(1, -63));
            Assert.Equal(new byte[] { 0x5A, 0xA5, 0x68, 0xCE, 0x2A, 0x04, 0x00, 0x03, 0x01, 0xFF, 0xC1 }, req.getData());
            // The expected frame holds 11 bytes, so the reported length must match its size.
            Assert.Equal(11, req.getLength());
        }

        [Fact]
        public void ResponsePayloadsReadBack()
        {
            Assert.Equal("1.2.3", DTO.fromBytes<DTOInformation>(new byte[] { 0x31, 0x2E, 0x32, 0x2E, 0x33 }).getFirmware());
            DTOInputs inputs = DTO.fromBytes<DTOInputs>(new byte[] { 0x05, 0xDC, 0, 0, 0x0B, 0xB8, 0x23, 0x28, 0x1E, 0x78 });
            Assert.Equal(new[] { 1500, 0, 3000, 9000, 7800 },
                new[] { inputs.i1.getValue(), inputs.i2.getValue(), inputs.i3.getValue(), inputs.i4.getValue(), inputs.i5.getValue() });
        }

        [Fact]
        public void BGUUIDMatchesTheDongleByteOrder()
        {
            Assert.True(BGUUID.FirmwareVersion_UUID.equals(BGUUID.fromBytes(new byte[] { 0x26, 0x2A })));
            // The reversed pair must not match, so comparison follows byte order.
            Assert.False(BGUUID.FirmwareVersion_UUID.equals(BGUUID.fromBytes(new byte[] { 0x2A, 0x26 })));
            byte[] input1 = { 0xb7, 0x7e, 0xec, 0x4d, 0x30, 0x76, 0xf5, 0x80, 0xe6, 0x11, 0x7d, 0xad, 0x2a, 0x9a, 0xe8, 0x8a };
            Assert.True(BGUUID.InputValue1_UUID.equals(BGUUID.fromBytes(input1)));
            // The string lists the input bytes from last to first.
            Assert.Equal("8ae89a2aad7d11e680f576304dec7eb7", BGUUID.asString(input1));
        }
    }
}
