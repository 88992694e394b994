/*
 * Starts the program and holds the device layer. Main creates the Controller, which builds the
 * GUI, starts the WebSocket server and asks for a connection, and then runs the message loop on
 * the GUI form. BTSmartDev wraps one BTSmartDevCom transport, forwards calls to it and re-raises
 * its events with itself as the sender. It also keeps the device name and the last firmware string
 * read. BTSmartDevCom is the abstract transport that DeviceFactory picks for each DeviceType.
 */
namespace PeldaVia
{
	using System;
	using System.Windows.Forms;


	public class MainClass
	{
		public static void Main (string[] args)
		{
			// Leaving the using block disposes the Controller once the loop ends or an exception
			// has been logged; this stops the server and the device and closes the form.
			using (Controller ctrl = new Controller ()) {
				try {
					Application.Run (ctrl.getForm ());
				} catch (Exception e) {
					Console.WriteLine (e);
				}
			}
		}
	}

	#region device classes
	public class BTSmartDev
	{
		public delegate void ConnectionLost(object sender, EventArgs e);

		BTSmartDevCom com; // how we communicate with the device

		/// <summary>
		/// Name is always "BTSmart"; Firmware stays null until the transport reports it.
		/// </summary>
		public string Name { get; private set; }
		public string Firmware { get; private set; }


		public event BTSmartDevCom.DConnectionLost onConnectionLost;
		public event BTSmartDevCom.DFirmwareData onFirmwareRead;
		public event BTSmartDevCom.DInputData onInputsRead;
		public event BTSmartDevCom.DInputData onInputsChanged;
		public event BTSmartDevCom.DOutputData onOutputsChanged;
		public event BTSmartDevCom.DError onError;

		/// <summary>
		/// Six of the transport's seven events are forwarded; onInputsConfigChanged is not
		/// subscribed.
		/// </summary>
		public BTSmartDev(BTSmartDevCom com)
		{
			this.com = com;

			this.Name ="BTSmart";

			// subscribe for events from BTSmart (such as sensor updates)
			this.com.onInputsRead += this._onInputsRead;
			this.com.onInputsChanged += this._onInputsChanged;
			this.com.onFirmwareRead += this._onFirmwareRead;
			this.com.onOutputsChanged += this._onOutputsChanged;
			this.com.onConnectionLost += this._onConnectionLost;
			this.com.onError += this._onError;
		}

		public void start()
		{
			this.com.start ();
		}

		public void stop()
		{
			this.com.stop ();
		}

		public void reset()
		{
			this.com.reset ();
		}

		public int[] getInputValues()
		{
			return this.com.getInputValues ();
		}

		public int[] getOutputValues()
		{
			return this.com.getOutputValues ();
		}

		public InputConfig[] getInputConfigs()
		{
			return this.com.getInputConfigs ();
		}

		public void setOutputValue(int idx, int val)
		{
			this.com.setOutputValue (idx, val);
		}

		public void setInputConfig(int idx, InputConfig cfg)
		{
			this.com.setInputConfig (idx, cfg);
		}



		void _onFirmwareRead(object sender, string firmware)
		{
			// Firmware is stored before the event fires, so handlers that read it, such as the
			// Controller passing the device to the GUI, see the new value.
			this.Firmware = firmware;

			// The null check skips raising the event when nothing is subscribed; every handler
			// below works the same way.
			if (this.onFirmwareRead != null) {
				this.onFirmwareRead (this, firmware);
			}
		}
		void _onInputsRead(object sender, int[] values) 
		{
			if (this.onInputsRead != null) {
				this.onInputsRead (this, values);
			}
		}
		void _onInputsChanged(object sender, int[] values) 
		{
			if (this.onInputsChanged != null) {
				this.onInputsChanged (this, values);
			}
		}
		void _onOutputsChanged(object sender, int[] values) 
		{
			if (this.onOutputsChanged != null) {
				this.onOutputsChanged (this, values);
			}
		}
		void _onConnectionLost(object sender) 
		{
			if (this.onConnectionLost != null) {
				this.onConnectionLost (this);
			}
		}
		void _onError(object sender, string error) 
		{
			if (this.onError != null) {
				this.onError (this, error);
			}
		}
	}

	public abstract class BTSmartDevCom
	{
		public delegate void DFirmwareData(object sender, string firmware);
		public delegate void DInputData(object sender, int[] inputValues);
		public delegate void DInputConfig(object sender, InputConfig[] inputConfigs);
		public delegate void DOutputData(object sender, int[] outputValues);
		public delegate void DConnectionLost(object sender);
		public delegate void DError(object sender, string error);

		/// <summary>
		/// onInputsRead and onInputsChanged share DInputData; the Controller refreshes the display
		/// on the first, and on the second notifies WebSocket clients and the GUI change counter.
		/// </summary>
		public abstract event DInputData onInputsRead;
		public abstract event DInputData onInputsChanged;
		public abstract event DInputConfig onInputsConfigChanged;
		public abstract event DFirmwareData onFirmwareRead;
		public abstract event DOutputData onOutputsChanged;
		public abstract event DConnectionLost onConnectionLost;
		public abstract event DError onError;

		/// <summary>
		/// The Controller calls start only after subscribing to every BTSmartDev event, and calls
		/// stop from Dispose.
		/// </summary>
		public abstract void start ();
		public abstract void stop ();
		public abstract void reset ();

		public abstract void setOutputValue(int idx, int val);
		public abstract void setInputConfig(int idx, InputConfig cfg);

		public abstract InputConfig[] getInputConfigs();
		/// <summary>
		/// FTWebSocketServerApi checks these arrays for null and length before it uses an index.
		/// </summary>
		public abstract int[] getInputValues();
		public abstract int[] getOutputValues();

	}
	#endregion

}
