/*
 * Sets static Eds3Server options, starts an Eds3ServerBhw, then passes each console line to it as
 * a command until input ends or shutdown begins.
 */
using System;
using com.elbedex.Eds3;
using com.elbedex.Eds3.bhw;

namespace com.elbedex.Eds3.bhw
{
	public class Program
	{
		public static void Main(string[] args)
		{
			Eds3Server.SERVER_DRIVEN_MODE_ON = true;
			Eds3Server.ASYNC_ON = false;
			Eds3Server.TEST_URL = "http://127.0.0.1/";
			Eds3ServerBhw server = new Eds3ServerBhw();
			server.Start();
			String line = Console.In.ReadLine();
			while (line != null)
			{
				server.ProcessCmd(line);
				// Checked after each command, so a command that shuts the server down ends the
				// loop before another read.
				if (server.IsShuttingDown()) { break; }
				line = Console.In.ReadLine();
			}
		} // End Main
	} // End Program class
} // End EDS3:BHW namespace
