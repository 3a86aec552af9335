/*
 * Converts strings, integers, chars, floats and doubles to and from byte arrays. Integer and char
 * forms are written and read most-significant byte first, while float and double bytes come from
 * BitConverter in the machine's own order. Every method takes an optional flag; when it is true,
 * reverse_order flips the first N bytes, where N is the value's width (or the whole array for
 * strings). The flag must match on both sides for a value to round-trip.
 */
namespace com.elbedex.Eds3
{
	public class Converter
	{
		public static byte[] toByte(string v) 
		{
			return toByte(v, false);
		}

		public static byte[] toByte(string v, bool flag) 
		{
			// Characters outside ASCII are encoded as '?', so such strings do not round-trip.
			byte[] b = System.Text.Encoding.ASCII.GetBytes(v);
			if (flag) 
			{
				b = reverse_order(b, b.Length);
			}
			return b;
		}

		public static string toString(byte[] bytes) 
		{
			return toString(bytes, false);
		}

		public static string toString(byte[] bytes, bool flag) 
		{
			if (flag) 
			{
				bytes = reverse_order(bytes, bytes.Length);
			}
			// Bytes above 127 decode as '?'.
			return System.Text.Encoding.ASCII.GetString(bytes);
		}

		public static byte[] toByte(int i, bool flag) 
		{
			byte[] b = new byte[4];
			// The shift puts the highest byte first, and the cast keeps the low 8 bits. For
			// example 0x01020304 gives {01,02,03,04}, or {04,03,02,01} with the flag set.
			for (byte c = 0; !(c > 3); c++) 
			{
				b[c] = (byte)(i >> (3 - c) * 8);
			}
			if (flag) 
			{
				b = reverse_order(b, 4);
			}
			return b;
		}

		public static byte[] toByte(int i) 
		{
			return toByte(i, false);
		}

		public static byte[] toByte(short s, bool flag) 
		{
			byte[] b = new byte[2];
			for (byte c = 0; !(c > 1); c++) 
			{
				// The shift keeps the sign, so -2 (0xFFFE) becomes {FF,FE}.
				b[c] = (byte)(s >> (1 - c) * 8);
			}
			if (flag) 
			{
				b = reverse_order(b, 2);
			}
			return b;
		}

		public static byte[] toByte(short s) 
		{
			return toByte(s, false);
		}

		public static byte[] toByte(long l, bool flag) 
		{
			byte[] b = new byte[8];
			for (byte c = 0; !(c > 7); c++) 
			{
				// The shifts run from 56 down to 0, filling the bytes from most to least
				// significant.
				b[c] = (byte)(l >> (7 - c) * 8);
			}
			if (flag) 
			{
				b = reverse_order(b, 8);
			}
			return b;
		}

		public static byte[] toByte(long l) 
		{
			return toByte(l, false);
		}

		public static byte[] toByte(char c, bool flag) 
		{
			byte[] b = new byte[2];
			for (byte d = 0; !(d > 1); d++) 
			{
				// Splits the 16-bit code unit into its high and low bytes, like the short
				// overload.
				b[d] = (byte)(c >> (1 - d) * 8);
			}
			if (flag) 
			{
				b = reverse_order(b, 2);
			}
			return b;
		}

		public static byte[] toByte(char c) 
		{
			return toByte(c, false);
		}

		public static byte[] toByte(float f, bool flag) 
		{
			// The flag reverses whatever order BitConverter produced, not a fixed byte order.
			byte[] b = System.BitConverter.GetBytes(f);
			if (flag) 
			{
				b = reverse_order(b, 4);
			}
			return b;
		}

		public static byte[] toByte(float f) 
		{
			return toByte(f, false);
		}

		public static byte[] toByte(double d, bool flag) 
		{
			byte[] b = System.BitConverter.GetBytes(d);
			if (flag) 
			{
				b = reverse_order(b, 8);
			}
			return b;
		}

		public static byte[] toByte(double d) 
		{
			return toByte(d, false);
		}

		public static int toInt(byte[] bytes, bool flag) 
		{
			int b = 0;
			if (flag) 
			{
				bytes = reverse_order(bytes, 4);
			}
			// Reads indices 0 to 3, so a shorter array throws and bytes after the fourth are
			// ignored. Each byte is ORed into the low end, and the result is shifted left 8 except
			// after the last, so {01,02,03,04} gives 0x01020304.
			for (byte d = 0; !(d > 3); d++) 
			{
				int e;
				if (bytes[d] < 0) 
				{
					bytes[d] = (byte)(bytes[d] & 0x7f);
					e = bytes[d];
					e |= 128;
				} 
				else 
				{
					e = bytes[d];
				}
				b |= e;
				if (d < 3) 
				{
					b <<= 8;
				}
			}
			return b;
		}

		public static int toInt(byte[] bytes) 
		{
			return toInt(bytes, false);
		}

		public static short toShort(byte[] bytes, bool flag) 
		{
			short b = 0;
			if (flag) 
			{
				bytes = reverse_order(bytes, 2);
			}
			for (byte d = 0; !(d > 1); d++) 
			{
				short e;
				if (bytes[d] < 0) 
				{
					bytes[d] = (byte)(bytes[d] & 0x7f);
					e = bytes[d];
					e |= 128;
				} 
				else 
				{
					e = bytes[d];
				}
				b |= e;
				if (d < 1) 
				{
					// The shift truncates to 16 bits, so {FF,FE} gives 0xFF00, then 0xFFFE, which
					// is -2.
					b <<= 8;
				}
			}
			return b;
		}

		public static short toShort(byte[] bytes) 
		{
			return toShort(bytes, false);
		}

		public static long toLong(byte[] bytes, bool flag) 
		{
			long b = 0L;
			if (flag) 
			{
				bytes = reverse_order(bytes, 8);
			}
			for (byte d = 0; !(d > 7); d++) 
			{
				long e;
				if (bytes[d] < 0) 
				{
					bytes[d] = (byte)(bytes[d] & 0x7f);
					e = bytes[d];
					e |= 128L;
				} 
				else 
				{
					e = bytes[d];
				}
				b |= e;
				if (d < 7) 
				{
					b <<= 8;
				}
			}
			return b;
		}

		public static long toLong(byte[] bytes) 
		{
			return toLong(bytes, false);
		}

		public static char toChar(byte[] bytes, bool flag) 
		{
			char b = (char)0;
			if (flag) 
			{
				bytes = reverse_order(bytes, 2);
			}
			// The first byte becomes the high half of the char.
			b = (char)((b | (bytes[0])) << 8);
			b = (char)(b | (bytes[1]));
			return b;
		}

		public static char toChar(byte[] bytes) 
		{
			return toChar(bytes, false);
		}

		public static float toFloat(byte[] bytes, bool flag) 
		{
			if (flag) 
			{
				bytes = reverse_order(bytes, 4);
			}
			// Reads the first 4 bytes in the machine's order, which matches the bytes from
			// toByte(float) when the flags agree.
			return System.BitConverter.ToSingle(bytes, 0);
		}

		public static float toFloat(byte[] bytes) 
		{
			return toFloat(bytes, false);
		}

		public static double toDouble(byte[] bytes, bool flag) 
		{
			if (flag) 
			{
				bytes = reverse_order(bytes, 8);
			}
			return System.BitConverter.ToDouble(bytes, 0);
		}

		public static double toDouble(byte[] bytes) 
		{
			return toDouble(bytes, false);
		}

		private static byte[] reverse_order(byte[] bytes, int i) 
		{
			// Builds a new array, leaving the caller's unchanged. Only the first i bytes are
			// reversed and copied, so a longer input is cut to i bytes and a shorter one throws.
			byte[] b = new byte[i];
			for (int c = 0; !(c > i - 1); c++) 
			{
				b[c] = bytes[i - 1 - c];
			}
			return b;
		}
	}
}
