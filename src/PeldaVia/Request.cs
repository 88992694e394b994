namespace PeldaVia
{
	using System;
	using System.Collections.Generic;
	using System.Text;

	/// <summary>
	/// One USB request frame: 0x5A 0xA5, the command id (u32 big-endian), the payload length (u16
	/// big-endian) and the payload, the same form in which BTSmartDevComSerial reads responses.
	/// </summary>
	public class Request
	{
		uint cmd;
		List<byte> payload = new List<byte> ();

		public Request (uint cmd)
		{
			this.cmd = cmd;
		}

		public void append (DTO dto)
		{
			payload.AddRange (dto.toBytes ());
		}

		public byte[] getData ()
		{
			List<byte> frame = new List<byte> {
				0x5A, 0xA5,
				(byte)(cmd >> 24), (byte)(cmd >> 16), (byte)(cmd >> 8), (byte)cmd,
				(byte)(payload.Count >> 8), (byte)payload.Count
			};
			frame.AddRange (payload);
			return frame.ToArray ();
		}

		public int getLength ()
		{
			return 8 + payload.Count;
		}
	}

	/// <summary>
	/// Payload of a request or a response; integers are big-endian like the frame header.
	/// </summary>
	public abstract class DTO
	{
		public static T fromBytes<T> (byte[] data) where T : DTO, new()
		{
			T dto = new T ();
			// An empty payload arrives as null.
			dto.read (data ?? new byte[0]);
			return dto;
		}

		protected virtual void read (byte[] data)
		{
		}

		public virtual byte[] toBytes ()
		{
			return new byte[0];
		}
	}

	/// <summary>
	/// CONFIG_OUTPUTS payload: output index, then the value as a signed 16-bit number.
	/// </summary>
	public class DTOOutput : DTO
	{
		int idx;
		short value;

		public DTOOutput (int idx, short value)
		{
			this.idx = idx;
			this.value = value;
		}

		public override byte[] toBytes ()
		{
			return new byte[] { (byte)idx, (byte)(value >> 8), (byte)value };
		}
	}

	/// <summary>
	/// CONFIG_INPUTS payload: input index, then the InputMode number.
	/// </summary>
	public class DTOInputConfig : DTO
	{
		int idx;
		InputMode mode;

		public DTOInputConfig (int idx, InputMode mode)
		{
			this.idx = idx;
			this.mode = mode;
		}

		public override byte[] toBytes ()
		{
			return new byte[] { (byte)idx, (byte)mode };
		}
	}

	/// <summary>
	/// CONFIG_INPUTS_EX payload: input index, the InputMode number, then the threshold as u16.
	/// </summary>
	public class DTOInputConfigEx : DTO
	{
		int idx;
		InputMode mode;
		int threshold;

		public DTOInputConfigEx (int idx, InputMode mode, int threshold)
		{
			this.idx = idx;
			this.mode = mode;
			this.threshold = threshold;
		}

		public override byte[] toBytes ()
		{
			return new byte[] { (byte)idx, (byte)mode, (byte)(threshold >> 8), (byte)threshold };
		}
	}

	/// <summary>
	/// GET_INFORMATION response: the whole payload is the firmware string.
	/// </summary>
	public class DTOInformation : DTO
	{
		string firmware;

		protected override void read (byte[] data)
		{
			firmware = Encoding.ASCII.GetString (data);
		}

		public string getFirmware ()
		{
			return firmware;
		}
	}

	/// <summary>
	/// GET_INPUT_DATA response: five u16 values, I1..I4 and then the battery voltage in mV.
	/// </summary>
	public class DTOInputs : DTO
	{
		public Value i1, i2, i3, i4, i5;

		public struct Value
		{
			int value;

			public Value (byte[] data, int offset)
			{
				value = (data [offset] << 8) | data [offset + 1];
			}

			public int getValue ()
			{
				return value;
			}
		}

		protected override void read (byte[] data)
		{
			i1 = new Value (data, 0);
			i2 = new Value (data, 2);
			i3 = new Value (data, 4);
			i4 = new Value (data, 6);
			i5 = new Value (data, 8);
		}
	}
}
