using System;
using System.Threading;
using com.elbedex.Eds3;

namespace com.elbedex.Eds3
{
	public class Program
	{
		public static void Main(string[] args)
		{
			Eds3Client.NOT_UNITY = true;
			Eds3Client client = new Eds3Client(args[0], int.Parse(args[1]));
			Thread cmds = new Thread(() => {
				String line = Console.In.ReadLine();
				while (line != null) { client.ProcessCmd(line); line = Console.In.ReadLine(); }
			});
			cmds.IsBackground = true;
			cmds.Start();
			client.run();
			// An early end (such as a host that is not an IP address) leaves the log unwritten.
			if (!client.IsShuttingDown()) { client.Stop(); }
		} // End Main
	} // End Program class
} // End Namespace
