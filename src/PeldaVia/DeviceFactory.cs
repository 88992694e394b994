namespace PeldaVia
{
	using System;

	public enum DeviceType { USB, BLUEGIGA, BLUETOOTH }

	/// <summary>
	/// Only the field matching type is read: portName for USB, ble for Bluetooth LE; the dongle
	/// uses neither.
	/// </summary>
	public class DeviceConfig
	{
	  /** defines how the BTSmartDev should connected */
		public DeviceType type;

		/** port name in case of DeviceType.USB */
		public string portName;

		public object ble;
	}

	public class DeviceFactory
	{	
	  /** create a BTSmartDev depending on the given DeviceConfig */
		public static BTSmartDev getDevice(GUI gui, DeviceConfig cfg)
		{
			// Clears any earlier error text before trying again.
			gui.setInfo ("");
			switch (cfg.type)
			{
				case DeviceType.USB:{
				  return new BTSmartDev( new BTSmartDevComSerial(cfg.portName ));
				}
				case DeviceType.BLUEGIGA:{
				  BlueGigaDialog dlg = new BlueGigaDialog ();
				  // The dongle dialog does the connecting itself and returns its own device.
				  return dlg.connect (null,null);
				}
			  case DeviceType.BLUETOOTH:
				  {
            return new BTSmartDev (new BTSmartDevComBluetooth (cfg.ble));
				  }
				default:{
				  throw new NotImplementedException ("todo");
				}
			}
		}
	}
}
