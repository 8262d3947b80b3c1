using System;
using System.Text;

namespace FenreRix.Parts
{
	/// <summary>
	/// Simple Quoted-Printable encoder
	/// </summary>
	internal class QPEncoder
	{
		/// <summary>
		/// Encode resets these on every call, so one instance must not encode on two threads at
		/// once.
		/// </summary>
		protected byte[] bytelist;
		protected StringBuilder sb;
		protected int CurrentLineLength;

		/// <summary>
		/// Encodes the UTF-8 bytes of a string as Quoted-Printable.
		/// </summary>
		internal string Encode(string Message)
		{
			var utf8 = new UTF8Encoding();
			bytelist = utf8.GetBytes(Message);
			sb = new StringBuilder();
			CurrentLineLength = 0;

			for (int i = 0; i < bytelist.Length; i++)
			{
				byte c = bytelist[i];
				// The last byte is treated as followed by CR, so a trailing space or tab is
				// escaped.
				byte next = (i == bytelist.Length - 1) ? (byte)0x0D /*CR*/ : bytelist[i + 1];
				OutputByte(c, EncodeByte(c, next));
			}
			return sb.ToString();
		}

		/// <summary>
		/// Encodes a byte into Quoted-Printable, using the following byte to detect
		/// whitespace at the end of a line.
		/// </summary>
		protected static string EncodeByte(byte c, byte next)
		{
			// trailing spaces need to be encoded.
			if (c != '=')
				if ((c != ' ' && c != '\t') || (next != 0x0D && next != 0x0A))
					if (c >= '!' && c <= '~' || c == 0x0D || c == 0x0A || c == '\t' || c == ' ')
						return new string((char)c, 1);
			// For example, '=' becomes "=3D" and byte 0xC3 becomes "=C3".
			return String.Format("={0:X2}", c);
		}

		/// <summary>
		/// Encodes bytes and inserts soft line breaks (=CRLF) as required.
		/// </summary>
		/// <param name="c">The byte to encode</param>
		/// <param name="EncodedValue">The result of EncodeByte() for this byte.</param>
		private void OutputByte(byte c, string EncodedValue)
		{
			// CR and LF do not require soft-line-breaks.
			if (c == 0x0D || c == 0x0A)
			{
				sb.Append((char)c);
				if (c == 0x0A)
					CurrentLineLength = 0;
				return;
			}

			// a trailing equal char will signal the line should continue on the next line.
			if ((this.CurrentLineLength + EncodedValue.Length) >= 75)
			{
				sb.Append("=\r\n");
				CurrentLineLength = 0;
			}

			sb.Append(EncodedValue);
			CurrentLineLength += EncodedValue.Length;
		}
	}
}
