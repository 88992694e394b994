/*
 * Shows the device state in one window: a background image with transparent labels over it for
 * device name and firmware, input, battery and motor values, a count of input changes, WebSocket
 * message counts and status text. The public setters are called from device and server events, so
 * most of them hand their work to the UI thread through Invoke. The window is shown in the
 * constructor, before the first Invoke.
 */
namespace PeldaVia
{
	using System;
	using System.Drawing;
	using System.Windows.Forms;
	using System.Reflection;

	public class GUI : Form
	{
		const int imW = 360;
		const int imH = 360;

		/** all text labels */
		Label lblAll = new Label ();
		Label lblDevice = new Label ();
		Label lblWS = new Label ();
		Label lblInputNotify = new Label ();
		Label lblInfo = new Label ();
		/// <summary>
		/// img is a Label that holds the background image; every other label is added as its child,
		/// so their transparent backgrounds show the image.
		/// </summary>
		Label img = new Label ();

		int nCnt = 0; // how many times the inputs changed

		int _rest = 0, _wsRead = 0, _wsWrite = 0;

		/** create the GUI */
		public GUI ()
		{
			// try to locate background image
			try {
				// If the "Background" resource is missing or unreadable, the exception is
				// swallowed and the window shows without the image.
				img.Image = Image.FromStream(Assembly.GetAssembly(this.GetType()).GetManifestResourceStream("Background"));
			} catch (System.Exception) {}

			this.Text = "PeldaVia v0.37";

			lblInfo.TextAlign = ContentAlignment.TopLeft;
			lblInfo.Location = getLoc (0.05f, 0.8f);
			lblInfo.Size = new Size (300, 50);
			lblInfo.BackColor = System.Drawing.Color.Transparent;
			lblInfo.ForeColor = System.Drawing.Color.Black;
			img.Controls.Add (lblInfo);

			lblWS.TextAlign = ContentAlignment.TopLeft;
			lblWS.Location = getLoc (0.05f, 0.13f);
			lblWS.Size = new Size (60, 60);
			lblWS.BackColor = System.Drawing.Color.Transparent;
			lblWS.ForeColor = System.Drawing.Color.Black;
			img.Controls.Add (lblWS);

			lblInputNotify.TextAlign = ContentAlignment.TopLeft;
			lblInputNotify.Location = getLoc (0.8f, 0.13f);
			lblInputNotify.Size = new Size (60, 60);
			lblInputNotify.BackColor = System.Drawing.Color.Transparent;
			lblInputNotify.ForeColor = System.Drawing.Color.Black;
			lblInputNotify.Text = "-";
			img.Controls.Add (lblInputNotify);

			lblAll.TextAlign = ContentAlignment.TopLeft;
			lblAll.Location = getLoc (0.293f, 0.240f);
			lblAll.Size = new Size (imW / 2 - 18, imH / 2);
			lblAll.Font = new System.Drawing.Font (FontFamily.GenericMonospace, 8);
			lblAll.BackColor = System.Drawing.Color.Transparent;
			lblAll.ForeColor = System.Drawing.Color.Black;
			img.Controls.Add (lblAll);

			posLabel (lblDevice, 0.295f, 0.200f, Color.Black);

			Controls.Add (img);
			img.Location = new System.Drawing.Point (0, 0);
			img.Size = new Size (imW, imH);

			// add Space for the image size + borders
			Size = new Size (imW + 16, imH + 41);
			// Show creates the window handle, which the Invoke calls in setWSConnected and setWS
			// just below need.
			Show ();

			setWSConnected (false);
			setWS (0, 0);
			setREST (0);
			clear ();
		}

		public void clear ()
		{
			lblAll.Text = "";
			lblDevice.Text="";
		}

		/** create a label on a location, with given text */
		Label posLabel (Label lbl, float x, float y, Color color)
		{
			img.Controls.Add (lbl);
			lbl.Font = new System.Drawing.Font (FontFamily.GenericMonospace, 8);
			// Moves the text up by 0.008 of the height; for lblDevice at y 0.200 this gives
			// (int)(0.192 * 360) = 69 pixels.
			lbl.Location = getLoc (x, y - 0.008f);
			lbl.BackColor = System.Drawing.Color.Transparent;
			lbl.ForeColor = color;
			lbl.Size = new Size (imW / 2 - 20, 12);
			return lbl;
		}

		Point getLoc (float x, float y)
		{
			// Maps fractions of the 360x360 image to pixels, truncating: (0.05, 0.8) gives (18,
			// 288).
			return new Point ((int)(x * imW), (int)(y * imH));
		}

		Label getText (string s)
		{
			Label tmp = new Label {Text = s};
			tmp.Font = new System.Drawing.Font(tmp.Font,System.Drawing.FontStyle.Bold);
			return tmp;
		}

		bool _setDevice(BTSmartDev dev)
		{
			lblDevice.Text = dev.Name + " [FW: " + dev.Firmware + "]";
			return true;
		}

		public void setDevice(BTSmartDev dev)
		{
			try {
				// An exception thrown inside the delegate or by Invoke itself is logged and not
				// passed on; setData and inputsChanged do the same.
				this.Invoke (new Func<BTSmartDev, bool> (this._setDevice), dev);
			} catch (Exception e) {
				Console.WriteLine (e);
			}
		}

		public void setData(BTSmartDev dev)
		{
			try {
				this.Invoke( new Func<BTSmartDev,bool>( this.doSetData ), dev );
			} catch (Exception e) {
				Console.WriteLine (e);
			}
		}

		public void inputsChanged()
		{
			// data has changed - show notification!
			try {
				this.Invoke( new Func<bool>( this.doShowInputChange ) );
			} catch (Exception e) {
				Console.WriteLine (e);
			}
		}

		bool doShowInputChange()
		{
			nCnt++;
			lblInputNotify.Text = "" + nCnt;
			return true;
		}

		public void setWS(int read, int write)
		{
			_wsRead = read;
			_wsWrite = write;
			Action _setLblWS = () =>
			{
				lblWS.Text = "WS:\n" + _wsRead + "\n" + _wsWrite;
			};
			// This Invoke has no catch, so an exception reaches the caller.
			this.Invoke( _setLblWS );
		}

		public void setWSConnected(bool connected)
		{
			Action _setLblWS = () =>
			{
				lblWS.Visible = connected;
			};
			this.Invoke( _setLblWS );
		}

		public void setREST(int req)
		{
			_rest = req;
		}

		/// <summary>
		/// Threshold modes show both the threshold and the raw value: ANALOG_VOLTAGE_GREATER with
		/// 2000 and a value of 1234 gives "&gt; 2000 mV ? : 1234". Modes without a case, such as
		/// DIGITAL, throw, and setData logs that.
		/// </summary>
		string getInputValue(int value, InputConfig cfg)
		{
			switch(cfg.mode)
			{
				case InputMode.ANALOG_RESISTANCE:{
					return value + " Ohm";
				}
				case InputMode.ANALOG_VOLTAGE:{
					return value + " mV";
				}
				case InputMode.ANALOG_RESISTANCE_SMALLER:{
					return "< " + cfg.threshold + " Ohm ? : " + value ;
				}
				case InputMode.ANALOG_VOLTAGE_SMALLER:{
					return "< " + cfg.threshold + " mV ? : " + value;
				}
				case InputMode.ANALOG_RESISTANCE_GREATER:{
					return "> " + cfg.threshold + " Ohm ? : " + value;
				}
				case InputMode.ANALOG_VOLTAGE_GREATER:{
					return "> " + cfg.threshold + " mV ? : " + value;
				}
				default:{
					throw new NotImplementedException ("todo");
				}
			}
		}

		bool doSetData(BTSmartDev dev)
		{
			InputConfig[] curCfg = dev.getInputConfigs ();
			int[] inputs = dev.getInputValues ();
			int[] outputs = dev.getOutputValues ();

			string txt = "";
			// Expects at least four input configs and five input values: indexes 0 to 3 are shown
			// as I1 to I4, and index 4 as the battery percentage.
			for (int i = 0; i < 4; i++) {
				txt += "I" + (i + 1) + ": " + getInputValue (inputs[i], curCfg [i]) + "\r\n";
			}
			txt += "\r\n";

			txt += "Bat: " + inputs [4] + " %\r\n";
			txt += "\r\n";

			// Lists one motor line for each output the device reports, numbered from M1.
			for(int i = 0; i < outputs.Length; i++)
			{
				txt += "M" + (i + 1) + ": " + outputs[i] + "\r\n";
			}
			lblAll.Text = txt;

			return true;
		}

		public void showMessage(string title, string message)
		{
			MessageBox.Show (message, title);
		}

		public void setInfo(string info)
		{
			lblInfo.Text = info;
			// DoEvents processes pending window messages, so the new text is painted before the
			// caller goes on to a blocking step.
			Application.DoEvents ();
		}

	}
}
