/*
 * Serves a WebSocket endpoint at "/api" that lets clients watch the BTSmart inputs and drive the
 * device through the Controller. setup registers a factory, so each connection gets its own
 * FTWebSocketServerApi bound to the same Controller; setup must run before Run. Each message is a
 * four-letter command followed by a JSON body. While a client is open it is sent a SENS message
 * with all input values each time the Controller reports changed inputs.
 */
namespace PeldaVia
{
	using System;
	using WebSocketSharp;
	using WebSocketSharp.Server;

	public class FTWebSocketServer
	{
		private WebSocketServer wss;

		public FTWebSocketServer(int port)
		{
			this.wss = new WebSocketServer (port);
		}

		public void setup(Controller ctrl)
		{

			wss.AddWebSocketService<FTWebSocketServerApi>(
				"/api",
				() => new FTWebSocketServerApi(ctrl)
			);
		}

		public void Stop()
		{
			wss.Stop ();
		}

		public void Run()
		{
			wss.Start();
		}
	}

	public class FTWebSocketServerApi : WebSocketBehavior
	{
		Controller ctrl;

		/// <summary>
		/// Counters for this connection only, passed to the Controller after every counted message
		/// so the GUI can show them.
		/// </summary>
		int read, write; // count how many read/write transitions


		public FTWebSocketServerApi (Controller ctrl)
		{
			this.ctrl = ctrl;
		}


		protected override void OnOpen ()
		{
			// Subscribing here and removing the handler in OnClose stops a closed session from
			// being sent more SENS messages.
			this.ctrl.onInputsChanged += this._onInputsChanged;
			sendCurrent ();
			ctrl.getGUI().setWSConnected (true);
		}

		protected override void OnClose (CloseEventArgs e)
		{
			this.ctrl.onInputsChanged -= this._onInputsChanged;
			ctrl.getGUI().setWSConnected (false);
		}


		protected override void OnMessage (MessageEventArgs e)
		{
			// Messages shorter than four characters are dropped before they are counted; a message
			// of exactly four, such as "PING", has an empty content.
			if (e.Data == null || e.Data.Length < 4) {
				return;
			}
			string cmd = e.Data.Substring (0, 4);
			string content = e.Data.Substring (4);
			read++;
			this.ctrl.onWS (read, write);

			// Unknown commands are still counted in read, but nothing else happens.
			switch (cmd)
			{
			case "PING":
				{
					string device = this.ctrl.getDevice() ==null ? null : ctrl.getDevice().Name;
					sendMe ("PONG", new string[]{ device } );
					return;
				}
			case "CFGI":
				{
					DTOConfigureInput cfg = (DTOConfigureInput)JSONHelper.parse (content, typeof(DTOConfigureInput));
					this.apply (cfg);
					return;
				}
			case "SETO":
				{
					DTOSetOutput set = (DTOSetOutput)JSONHelper.parse (content, typeof(DTOSetOutput));
					this.apply (set);
					return;
				}
			case "RSET":
				{
					if (this.ctrl.getDevice () != null) {
						this.ctrl.getDevice().reset();
					}
					return;
				}
			}
		}


		void apply(DTOConfigureInput cfg)
		{
			InputConfig ICFG_ISGT = new InputConfig (InputMode.ANALOG_VOLTAGE_GREATER, 2000);
			InputConfig ICFG_ISLT = new InputConfig (InputMode.ANALOG_RESISTANCE_SMALLER, 2000);
			InputConfig ICFG_V = new InputConfig (InputMode.ANALOG_VOLTAGE);
			InputConfig ICFG_R = new InputConfig (InputMode.ANALOG_RESISTANCE);

			BTSmartDev dev = this.ctrl.getDevice ();
			if (dev == null) {
				return;
			}
			InputConfig[] cfgs = dev.getInputConfigs ();
			// idx is checked against the device's own array: with four configs, idx 4 is dropped.
			if (cfgs == null || cfg.idx < 0 || cfg.idx >= cfgs.Length) {
				return;
			}

			// Mode 0 sets a voltage-greater-than-2000 check, 1 a resistance-smaller-than-2000
			// check, 2 plain voltage and 3 plain resistance; any other code changes nothing.
			switch (cfg.mode)
			{
			case 0:
				{
					this.ctrl.getDevice ().setInputConfig (cfg.idx, ICFG_ISGT);
					break;
				}
			case 1:
				{
					this.ctrl.getDevice ().setInputConfig (cfg.idx, ICFG_ISLT);
					break;
				}
			case 2:
				{
					this.ctrl.getDevice ().setInputConfig (cfg.idx, ICFG_V);
					break;
				}
			case 3:
				{
					this.ctrl.getDevice ().setInputConfig (cfg.idx, ICFG_R);
					break;
				}
			}
		}

		void apply(DTOSetOutput set)
		{
			BTSmartDev dev = this.ctrl.getDevice ();
			if (dev == null) {
				return;
			}
			int[] outputs = dev.getOutputValues ();
			if (outputs == null || set.idx < 0 || set.idx >= outputs.Length) {
				return;
			}
			// Scales the speed by 127/8 with integer division: value 8 and dir 1 give 127; value 4
			// and dir -1 give -508/8 = -63.
			int value = set.value * set.dir * 0x7F / 8;
			dev.setOutputValue (set.idx, value);
		}

		void _onInputsChanged(object sender, int[] curValues)
		{
			sendCurrent ();
		}

		void sendCurrent()
		{
			// SENS waits for a device; the service runs before one is connected.
			if (this.ctrl.getDevice () == null) {
				return;
			}
			DTOCurrentValues cur = new DTOCurrentValues ();
			cur.set (this.ctrl.getDevice ());
			this.sendMe ("SENS", cur);
		}

		void sendMe(string cmd, object o)
		{
			// Send failures are swallowed, and write is counted only after Send returns.
			try{
				this.Send(cmd + JSONHelper.stringify(o));
				Console.WriteLine(JSONHelper.stringify(o));
				write++;
				this.ctrl.onWS (read, write);
			}catch(Exception){}
		}

		void sendMe(string cmd)
		{
			try{
				this.Send (cmd);
				write++;
				this.ctrl.onWS (read, write);
			}catch(Exception){}
		}
	}
}
