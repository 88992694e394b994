/*
 * Builds and shows the modal dialog in which the user picks how the BTSmart is connected: USB with
 * a serial port, a Bluegiga dongle, or BluetoothLE with a chosen device. The BluetoothLE option
 * appears only when BLEFactory.hasBLE reports support. The dialog is preselected from the mode and
 * port index saved in the application's appSettings, and unless it is cancelled the new choice is
 * saved back. IPDIalog returns the DialogResult together with a DeviceConfig for DeviceFactory.
 */
namespace PeldaVia
{
	using System;
	using System.Configuration;

	using System.Collections.Generic;
	using System.Drawing;
	using System.Windows.Forms;
	using Windows.Devices.Bluetooth;

	public class InputDialog
	{
		private struct Defaults
		{
			public string mode;
			public int portIdx;
		}

		public struct Result
		{
			public DialogResult res;
			public DeviceConfig cfg;
		}

		public static Result IPDIalog(GUI parent)
		{
			Defaults def = getDefaults ();

			// With rowH 24 and a 10-pixel border, row n sits at y = 10 + 24n; the OK button in row
			// 5 lands at (240, 130) in this 310x165 client area.
			Size size = new Size(300 + 10, 150 + 15);

			int borderH = 10; // Border Horizontal= 10
			int borderV = 10; // Border Vertical = 10

			int rowH = 24;

			Size sizeInner = new Size (size.Width - 2 * borderH, 23);

			// form
			Form form = new Form();
			form.FormBorderStyle = FormBorderStyle.FixedDialog;
			form.ClientSize = size;
			form.Text = "Connection Settings";

			// intro label
			Label label = new Label();
			label.Text = "Please define how the BTSmart is connected to your PC";
			label.Size = sizeInner;
			label.Location = new Point(borderH, borderV);
			form.Controls.Add(label);

			// special values, assigned later
			ComboBox cmbBLE = null, cmbPorts = null;

			// This async lambda never awaits, so it runs through synchronously. A saved port index
			// beyond the listed ports throws from SelectedIndex; the error is ignored and the box
			// keeps its default selection.
			EventHandler celRefreshPorts = async (object s, EventArgs e) =>
			{
				cmbPorts.DataSource = BTSmartDevComSerial.getPortNamesUSB();
				try
				{
					cmbPorts.SelectedIndex = def.portIdx;
				}
				catch(Exception){}
			};
			EventHandler celRefreshBLE = async (object s, EventArgs e) =>
			{
				// The handler returns to its caller at this await, so the list may be filled after
				// the dialog is already showing.
				List<BluetoothLEDevice> devices = await BLEFactory.getDevicesAsync ();
				List<BLEComboWrapper> wrappers = new List<BLEComboWrapper>();
				foreach (BluetoothLEDevice d in devices)
				{
					wrappers.Add(new BLEComboWrapper(d));
				}
				cmbBLE.DataSource = wrappers;
			};


			// refresh button (for port)
			Button cmdReload;
			cmdReload = new Button();
			cmdReload.Text = "refresh";
			cmdReload.Location = new Point(borderH + sizeInner.Width - 80, borderV + rowH * 1);
			form.Controls.Add(cmdReload);
			cmdReload.Click += celRefreshPorts;

			// ComboBox (ports)
			cmbPorts = new ComboBox ();
			cmbPorts.Location = new Point (borderH + 80, borderV + rowH * 1);
			form.Controls.Add (cmbPorts);

			// RadioButton (USB)
			RadioButton rbUSB = new RadioButton ();
			rbUSB.Text = "USB";
			rbUSB.Size = sizeInner;
			rbUSB.Location = new Point (borderH, borderV + rowH * 1);
			// A saved mode that matches none of the labels leaves every radio button unchecked.
			rbUSB.Checked = def.mode.Equals ("USB");
			form.Controls.Add (rbUSB);

			// call it to do initial fill
			celRefreshPorts.Invoke (null, null);

			// RadioButton (Bluegiga)
			RadioButton rbBluegiga = new RadioButton();
			rbBluegiga.Text = "Bluegiga USB-Dongle";
			rbBluegiga.Size = sizeInner;
			rbBluegiga.Location = new Point(borderH, borderV + rowH*2);
			rbBluegiga.Checked = def.mode.Equals ("BLUEGIGA");
			
			form.Controls.Add(rbBluegiga);

			bool hasBLE = BLEFactory.hasBLE();
			RadioButton rbBLE = null;

			if (hasBLE) {
				// refresh button (for BLE)
				Button cmdReloadBLE = new Button ();
				cmdReloadBLE.Text = "refresh";
				cmdReloadBLE.Location = new Point (borderH + sizeInner.Width - 80, borderV + rowH * 3);
				form.Controls.Add (cmdReloadBLE);
				cmdReloadBLE.Click += celRefreshBLE;

				// ComboBox (BLE)
				cmbBLE = new ComboBox ();
				cmbBLE.Location = new Point (borderH + 80, borderV + rowH * 3);
				form.Controls.Add (cmbBLE);

				// RadioButton (BLE)
				rbBLE = new RadioButton ();
				rbBLE.Text = "BluetoothLE";
				rbBLE.Size = sizeInner;
				rbBLE.Location = new Point (borderH, borderV + rowH * 3);
				rbBLE.Checked = def.mode.Equals ("BLE");
				form.Controls.Add (rbBLE);

				celRefreshBLE.Invoke (null, null);
			}


			// OK button
			Button cmdOk = new Button();
			cmdOk.Text = "OK";
			cmdOk.Size = new Size (60, rowH);
			cmdOk.Location = new Point(size.Width - 60 - borderH, borderV + rowH* 5);

			cmdOk.DialogResult = DialogResult.OK;
			form.Controls.Add(cmdOk);
			form.AcceptButton = cmdOk; // enter key

			Result res = new Result ();
			// Enter clicks OK through AcceptButton; closing the window returns Cancel.
			res.res = form.ShowDialog(parent);

			res.cfg = new DeviceConfig ();

			// If no radio button is checked, cfg keeps type USB (the enum default) with a null
			// port, and the saved defaults are written back unchanged.
			if (res.res != DialogResult.Cancel) {
				if (rbUSB.Checked) {
					res.cfg.type = DeviceType.USB;
					if (cmbPorts.SelectedValue != null) {
						res.cfg.portName = cmbPorts.SelectedValue.ToString ();
					} else {
						res.cfg.portName = null;
					}
					def.mode = "USB";
					def.portIdx = cmbPorts.SelectedIndex;
				} else if (rbBluegiga.Checked) {
					res.cfg.type = DeviceType.BLUEGIGA;
					def.mode = "BLUEGIGA";
				} else if (rbBLE != null && rbBLE.Checked) {
					res.cfg.type = DeviceType.BLUETOOTH;
					if (cmbBLE.SelectedValue == null) {
						res.cfg.ble = null;
					} else {
						// Without a ValueMember, SelectedValue is the selected BLEComboWrapper
						// itself.
						res.cfg.ble = cmbBLE.SelectedValue;
					}

					def.mode = "BLE";
				}
				setDefaults (def);
			}

			return res;
		}

		static Defaults getDefaults()
		{
			// ConfigurationUserLevel.None opens the configuration file that belongs to the
			// executable.
			Configuration cfg = ConfigurationManager.OpenExeConfiguration (ConfigurationUserLevel.None);
			KeyValueConfigurationCollection settings = cfg.AppSettings.Settings;
			Defaults def = new Defaults ();
			def.mode = "USB";
			def.portIdx = 0;

			try {
				if (settings ["mode"] != null)
					def.mode = settings ["mode"].Value;
			} catch (Exception) {}
			try {
				// A non-numeric port value fails int.Parse and leaves the index at 0.
				if (settings ["port"] != null)
					def.portIdx = int.Parse (settings ["port"].Value);
			} catch (Exception) {}

			return def;
		}

		static void setDefaults(Defaults def)
		{
			Configuration cfg = ConfigurationManager.OpenExeConfiguration (ConfigurationUserLevel.None);
			KeyValueConfigurationCollection settings = cfg.AppSettings.Settings;
			// Clear removes every appSettings key, so only mode and port are kept.
			settings.Clear ();
			settings.Add ("mode", def.mode);
			settings.Add ("port", def.portIdx + "");
			cfg.Save (ConfigurationSaveMode.Modified);
			// RefreshSection makes later reads through ConfigurationManager load the saved values
			// instead of cached ones.
			ConfigurationManager.RefreshSection (cfg.AppSettings.SectionInformation.Name);
		}
	}
}
