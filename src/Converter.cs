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
			byte[] b = System.Text.Encoding.ASCII.GetBytes(v);
			if (flag) 
			{
				b = reverse_order(b, b.Length);
			}
			return b;
		}

		public static string toString(byte[] abyte0) 
		{
			return toString(abyte0, false);
		}

		public static string toString(byte[] abyte0, bool flag) 
		{
			if (flag) 
			{
				abyte0 = reverse_order(abyte0, abyte0.Length);
			}
			return System.Text.Encoding.ASCII.GetString(abyte0);
		}

		public static byte[] toByte(int i, bool flag) 
		{
			byte[] b = new byte[4];
			for (byte c = 0; !(c > 3); c++) 
			{
				b[(int)c] = (byte)(i >> (3 - c) * 8);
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

		public static byte[] toByte(short word0, bool flag) 
		{
			byte[] b = new byte[2];
			for (byte c = 0; !(c > 1); c++) 
			{
				b[(int)c] = (byte)(word0 >> (1 - c) * 8);
			}
			if (flag) 
			{
				b = reverse_order(b, 2);
			}
			return b;
		}

		public static byte[] toByte(short word0) 
		{
			return toByte(word0, false);
		}

		public static byte[] toByte(long l, bool flag) 
		{
			byte[] b = new byte[8];
			for (byte c = 0; !(c > 7); c++) 
			{
				b[(int)c] = (byte)(int)(l >> (7 - c) * 8);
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
				b[(int)d] = (byte)(c >> (1 - d) * 8);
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

		public static int toInt(byte[] abyte0, bool flag) 
		{
			int b = 0;
			if (flag) 
			{
				abyte0 = reverse_order(abyte0, 4);
			}
			for (byte d = 0; !(d > 3); d++) 
			{
				int e;
				if (abyte0[(int)d] < 0) 
				{
					abyte0[(int)d] = (byte)(abyte0[(int)d] & 0x7f);
					e = abyte0[(int)d];
					e |= 128;
				} 
				else 
				{
					e = abyte0[(int)d];
				}
				b |= e;
				if (d < 3) 
				{
					b <<= 8;
				}
			}
			return b;
		}

		public static int toInt(byte[] abyte0) 
		{
			return toInt(abyte0, false);
		}

		public static short toShort(byte[] abyte0, bool flag) 
		{
			short b = 0;
			if (flag) 
			{
				abyte0 = reverse_order(abyte0, 2);
			}
			for (byte d = 0; !(d > 1); d++) 
			{
				short e;
				if (abyte0[(int)d] < 0) 
				{
					abyte0[(int)d] = (byte)(abyte0[(int)d] & 0x7f);
					e = abyte0[(int)d];
					e |= 128;
				} 
				else 
				{
					e = abyte0[(int)d];
				}
				b |= e;
				if (d < 1) 
				{
					b <<= 8;
				}
			}
			return b;
		}

		public static short toShort(byte[] abyte0) 
		{
			return toShort(abyte0, false);
		}

		public static long toLong(byte[] abyte0, bool flag) 
		{
			long b = 0L;
			if (flag) 
			{
				abyte0 = reverse_order(abyte0, 8);
			}
			for (byte d = 0; !(d > 7); d++) 
			{
				long e;
				if (abyte0[(int)d] < 0) 
				{
					abyte0[(int)d] = (byte)(abyte0[(int)d] & 0x7f);
					e = abyte0[(int)d];
					e |= 128L;
				} 
				else 
				{
					e = abyte0[(int)d];
				}
				b |= e;
				if (d < 7) 
				{
					b <<= 8;
				}
			}
			return b;
		}

		public static long toLong(byte[] abyte0) 
		{
			return toLong(abyte0, false);
		}

		public static char toChar(byte[] abyte0, bool flag) 
		{
			char b = (char)0;
			if (flag) 
			{
				abyte0 = reverse_order(abyte0, 2);
			}
			b = (char)((b | (abyte0[0])) << 8);
			b = (char)(b | (abyte0[1]));
			return b;
		}

		public static char toChar(byte[] abyte0) 
		{
			return toChar(abyte0, false);
		}

		public static float toFloat(byte[] abyte0, bool flag) 
		{
			if (flag) 
			{
				abyte0 = reverse_order(abyte0, 4);
			}
			return (float)System.BitConverter.ToSingle(abyte0, 0);
		}

		public static float toFloat(byte[] abyte0) 
		{
			return toFloat(abyte0, false);
		}

		public static double toDouble(byte[] abyte0, bool flag) 
		{
			if (flag) 
			{
				abyte0 = reverse_order(abyte0, 8);
			}
			return System.BitConverter.ToDouble(abyte0, 0);
		}

		public static double toDouble(byte[] abyte0) 
		{
			return toDouble(abyte0, false);
		}

		private static byte[] reverse_order(byte[] abyte0, int i) 
		{
			byte[] b = new byte[i];
			for (int c = 0; !(c > i - 1); c++) 
			{
				b[(int)c] = abyte0[i - 1 - c];
			}
			return b;
		}
	}
}
