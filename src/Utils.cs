/*
 * Static helpers shared by the server and the mocks. They provide a logger that can be redirected
 * through HANDLE_DEBUG_OUT, squared and plain distances between a player and a point or game
 * object, byte-array slicing and offset tables, and random picks from collections using one shared
 * Random.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using com.elbedex.Eds3.unity;

namespace com.elbedex.Eds3
{
    public class Utils
    {

        public static float ZERO = 0.0001f;
        public static bool LOGGING_ON = true;
        public static bool VERBOSE = false;
        /// <summary>
        /// Seeded from the clock ticks truncated to int, and shared by both random pickers.
        /// </summary>
        private static Random rand = new Random((int)DateTime.Now.Ticks);
        public static HandleDebugOut HANDLE_DEBUG_OUT = null;

        /// <summary>
        /// A null message logs as an empty line, and nothing is written while LOGGING_ON is false.
        /// Without a handler, output goes to both the console and the debug listeners.
        /// </summary>
        public static void wr(String s)
        {
            if (s == null)
            {
                s = "";
            }
            if (LOGGING_ON)
            {
                if (HANDLE_DEBUG_OUT != null)
                {
                    HANDLE_DEBUG_OUT.wr(s);
                }
                else
                {
                    Console.Out.WriteLine(s);
                    Debug.WriteLine(s);
                }
            }
        }

        /// <summary>
        /// Adds n spaces beyond the current length: PadRight("ab", 3) gives "ab   ".
        /// </summary>
        public static String PadRight(String s, int n) => s.PadRight(s.Length + n, ' ');
        public static String PadLeft(String s, int n) => s.PadLeft(s.Length + n, ' ');

        /// <summary>
        /// The squared distance skips the square root, which is enough when distances are only
        /// compared with each other.
        /// </summary>
        public static double SqrDist(GameObjectWrapper p1, Player p2)
        {
            double xD = p1.GetX() - p2.x;
            double yD = p1.GetY() - p2.y;
            double zD = p1.GetZ() - p2.z;
            return xD * xD + yD * yD + zD * zD;
        }

        public static double SqrDist(double x, double y, double z, Player p2)
        {
            double xD = x - p2.x;
            double yD = y - p2.y;
            double zD = z - p2.z;
            return xD * xD + yD * yD + zD * zD;
        }

        public static double Dist(GameObjectWrapper p1, Player p2)
        {
            double xD = p1.GetX() - p2.x;
            double yD = p1.GetY() - p2.y;
            double zD = p1.GetZ() - p2.z;
            return System.Math.Sqrt(xD * xD + yD * yD + zD * zD);
        }

        public static double Dist(double x, double y, double z, Player p2)
        {
            double xD = x - p2.x;
            double yD = y - p2.y;
            double zD = z - p2.z;
            return System.Math.Sqrt(xD * xD + yD * yD + zD * zD);
        }

        /// <summary>
        /// Array.Copy throws if start + len runs past the end of b.
        /// </summary>
        public static byte[] PeelByteArray(byte[] b, int start, int len)
        {
            byte[] ret = new byte[len];
            System.Array.Copy(b, start, ret, 0, len);
            return ret;
        }

		/// <summary>
		/// Prefix sums of the chunk lengths with the total appended: lengths 3 and 5 give [0, 3,
		/// 8], so chunk i spans ret[i] to ret[i + 1].
		/// </summary>
		public static int[] GetOffsets(byte[][] p)
		{
			int[] ret = new int[p.Length + 1];
			int cnt = 0;
			for (int i = 0, n = p.Length; i < n; ++i)
			{
				ret[i] = cnt;
				cnt += p[i].Length;
			}
			ret[ret.Length - 1] = cnt;
			return ret;
		}

		public static int[] GetLengths(byte[][] p)
		{
			int[] ret = new int[p.Length];
			for (int i = 0, n = p.Length; i < n; ++i)
			{
				ret[i] = p[i].Length;
			}
			return ret;
		}

        /// <summary>
        /// Returns an index in 0..Count-1; an empty list yields 0.
        /// </summary>
        public static int GetRandomIndex(List<GameObjectWrapper> list)
        {
            int sz = list.Count;
            return rand.Next(sz);
        }

        /// <summary>
        /// Copies the keys so they can be indexed; an empty dictionary makes keyset[0] throw.
        /// </summary>
        public static int GetRandomKey(Dictionary<int, GameObjectWrapper> ht)
        {
            var keyset = new List<int>(ht.Keys);
            return keyset[rand.Next(ht.Keys.Count)];
        }
    }
}
