/*
 * Converts ASN.1 object identifiers between dotted text and DER bytes. Parse accepts only the
 * short length form and builds the dotted string arc by arc. Encode reverses that, writing the
 * first two arcs as one value, then the tag and a one-byte length.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace Rebex.Security.Cryptography
{
	/// <summary>
	/// An ASN.1 object identifier, kept as its dotted value and read or written as DER.
	/// </summary>
	internal class ObjectIdentifier
	{
		private ObjectIdentifier(string value)
		{
			Value = value;
		}

		public string Value { get; private set; }

		/// <summary>
		/// Reads a DER-encoded OBJECT IDENTIFIER (tag 6, short length form).
		/// </summary>
		public static ObjectIdentifier Parse(byte[] der)
		{
			// The bytes must be tag 6, then a length byte under 128 equal to the remaining count,
			// and at least one content byte.
			if (der == null || der.Length < 3 || der[0] != 6 || der[1] != der.Length - 2 || der[1] > 127)
				throw new FormatException("Invalid object identifier.");
			StringBuilder text = new StringBuilder();
			ulong arc = 0;
			bool first = true;
			for (int i = 2; i < der.Length; i++)
			{
				// Each byte adds 7 bits; a set high bit means the arc continues, so a final byte
				// that still has it set is an error.
				arc = arc << 7 | (uint)(der[i] & 0x7F);
				if ((der[i] & 0x80) != 0)
				{
					if (i == der.Length - 1)
						throw new FormatException("Invalid object identifier.");
					continue;
				}
				if (first)
				{
					// The first value holds two arcs. 0x2B = 43 gives "1.3", and a two-byte value
					// 0x88 0x37 = 1079 gives top 2 and "2.999", because the top arc never exceeds
					// 2.
					ulong top = Math.Min(arc / 40, 2);
					text.Append(top).Append('.').Append(arc - top * 40);
					first = false;
				}
				else
				{
					text.Append('.').Append(arc);
				}
				arc = 0;
			}
			return new ObjectIdentifier(text.ToString());
		}

		public byte[] Encode()
		{
			string[] parts = Value.Split('.');
			List<byte> body = new List<byte>();
			for (int i = 1; i < parts.Length; i++)
			{
				ulong arc = ulong.Parse(parts[i]);
				if (i == 1)
					arc += ulong.Parse(parts[0]) * 40;
				List<byte> bytes = new List<byte>();
				do
				{
					// Groups of 7 bits are built from the least significant end by inserting at
					// the front; every byte but the last gets the continuation bit. For example,
					// 1079 becomes 0x88 0x37.
					bytes.Insert(0, (byte)(arc & 0x7F | (bytes.Count == 0 ? 0u : 0x80u)));
					arc >>= 7;
				}
				while (arc != 0);
				body.AddRange(bytes);
			}
			body.Insert(0, (byte)body.Count);
			body.Insert(0, 6);
			return body.ToArray();
		}
	}
}
