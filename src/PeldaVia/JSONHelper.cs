/*
 * Converts between objects and JSON with Newtonsoft.Json, and defines the payloads and input
 * settings exchanged with WebSocket clients and the device. Fields are serialized under their own
 * names, so DTOCurrentValues becomes {"inputs":[...]}.
 */
namespace PeldaVia
{
	using System;
	using System.IO;
	using Newtonsoft.Json;

	public class JSONHelper
	{
		public static object parse(Stream inpS, Type t)
		{
			string json;
			// Disposing the reader also closes the given stream.
			using (StreamReader sr = new StreamReader( inpS )) {
				json = sr.ReadToEnd ();
				return JsonConvert.DeserializeObject( json, t );
			}
		}
			
		public static object parse(string s, Type t)
		{
			return JsonConvert.DeserializeObject( s, t );
		}

		public static string stringify(object o)
		{
			return JsonConvert.SerializeObject( o );
		}
	}
		
	public struct DTOCurrentValues
	{
		public int[] inputs;

		public void set(BTSmartDev dev)
		{
			inputs = dev.getInputValues ();
		}
	}

	/// <summary>
	/// CFGI payload: the input index and the mode code 0..3 that FTWebSocketServerApi maps.
	/// </summary>
	public struct DTOConfigureInput
	{
		public int idx;
		public int mode;
	}

	/// <summary>
	/// SETO payload: the motor index, a speed and a direction (1 or -1).
	/// </summary>
	public struct DTOSetOutput
	{
		/// <summary>
		/// Fields missing from the JSON stay 0, so a SETO message without "dir" sets the output to
		/// 0.
		/// </summary>
		public int idx;
		public int value;
		public int dir;
	}

	public enum InputMode
	{
		NONE, UNDEF, FEAT, THRESHOLD, DIGITAL, ANALOG_DIODE, ANALOG_RESISTANCE, ANALOG_VOLTAGE,
		ANALOG_RESISTANCE_SMALLER, ANALOG_RESISTANCE_GREATER, ANALOG_VOLTAGE_SMALLER, ANALOG_VOLTAGE_GREATER
	}

	public struct InputConfig
	{
		public InputMode mode;
		public int threshold;

		public InputConfig(InputMode mode)
		{
			this.mode = mode;
			// Modes without a threshold get 0.
			this.threshold = 0;
		}
		public InputConfig(InputMode mode, int threshold)
		{
			this.mode = mode;
			this.threshold = threshold;
		}
	}

}
