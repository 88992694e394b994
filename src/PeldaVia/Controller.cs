namespace PeldaVia
{
	using System;
	using System.Windows.Forms;

	public class Controller : IDisposable
	{

		/** Graphical User Interface */
		GUI gui;

		/** BTSmart device */
		BTSmartDev dev;

		FTWebSocketServer srvWS;

		public event BTSmartDevCom.DInputData onInputsChanged;

		public Controller()
		{
			this.gui = new GUI ();
			// The WebSocket service listens on port 8001 at /api, and it starts before any device
			// exists, so handlers must cope with getDevice() returning null.
			srvWS = new FTWebSocketServer (8001);
			srvWS.setup (this);
			srvWS.Run ();
			this.reconnect ();
		}

		public void onWS(int read, int write)
		{
			gui.setWS (read, write);
		}

		public void onREST(int req)
		{
			gui.setREST (req);
		}

		void reconnect()
		{
			// Asks again until a device is created; cancelling the dialog exits the application
			// and returns with dev still null.
			do {
				try {
					DeviceConfig cfg = askConfig ();
					if (cfg == null)
						return;
					dev = null;
					dev = DeviceFactory.getDevice (this.gui, cfg);
					if (dev == null)
						continue;

					// The first setDevice shows a null firmware; _onFirmwareRead repeats it once the
					// firmware is read.
					this.gui.setDevice (this.dev);

					// subscribe for events from BTSmart (such as sensor updates)
					this.dev.onConnectionLost += this._onConnectionLost;
					this.dev.onFirmwareRead += this._onFirmwareRead;
					this.dev.onOutputsChanged += this._onOutputsChanged;
					this.dev.onInputsRead+= this._onInputsRead;
					this.dev.onInputsChanged += this._onInputsChanged;
					// Started only after every handler is attached, so no early event is missed; a
					// failing start (a port that cannot be opened) asks again like a failing create.
					this.dev.start ();
				} catch (Exception ex) {
					Console.WriteLine (ex);
					dev = null;
					this.gui.setInfo ("Error: " + ex.Message);
					this.gui.showMessage ("Error", ex.Message);
				}
			} while (dev == null);
		}

		void _onConnectionLost(object sender)
		{
			Action _onUpdateGUI = () =>
			{
				this.gui.clear ();
				this.gui.showMessage ("error", "lost connection to the BTSmart");
				// Runs on the UI thread and blocks in the connection dialog there until the user
				// picks a device again.
				this.reconnect ();
			};
			if (this.gui != null) {
				this.gui.Invoke (_onUpdateGUI);
			}
		}

		void _onInputsRead(object sender, int[] values)
		{
			this.gui.setData (this.dev);
		}

		void _onInputsChanged(object sender, int[] values)
		{
			// A local copy, since a closing WebSocket client may remove the last handler meanwhile.
			BTSmartDevCom.DInputData listeners = this.onInputsChanged;
			if (listeners != null) {
				listeners (this, values);
			}
			this.gui.inputsChanged ();
		}

		void _onOutputsChanged(object sender, int[] outputs)
		{
			this.gui.setData (this.dev);
		}

		void _onFirmwareRead(object sender, string firmware)
		{
			this.gui.setDevice (this.dev);
		}

		public void Dispose()
		{
			if (this.srvWS != null) {
				// The server stops first so no client command reaches a device that is being
				// stopped.
				this.srvWS.Stop ();
			}
			if (this.dev != null) {
				this.dev.stop ();
			}
			if (this.gui != null) {
				this.gui.Close ();
			}
		}

		public BTSmartDev getDevice()
		{
			return this.dev;
		}

		public GUI getGUI()
		{
			return this.gui;
		}



		DeviceConfig askConfig()
		{
			InputDialog.Result cfg = InputDialog.IPDIalog (this.gui);
			if (cfg.res == DialogResult.Cancel) {
				// Exit alone would not end the running loop while the modal dialog is up, so
				// ExitThread follows.
				Application.Exit ();
				Application.ExitThread ();
				return null;
			}
			return cfg.cfg;
		}

		public GUI getForm()
		{
			return this.gui;
		}

	}
}
