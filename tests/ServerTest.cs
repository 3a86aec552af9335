using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using com.elbedex.Eds3.bhw;
using com.elbedex.Eds3.unity;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace com.elbedex.Eds3.tests
{
	// Each test runs in a folder of its own (the server reads ./Eds3Server/config.txt), on a port of its own,
	// with the statics the server program sets, and the console captured; Dispose puts all of it back.
	public abstract class ServerTest : IDisposable
	{
		private static int nextPort = 31100;
		protected readonly int port = Interlocked.Increment(ref nextPort);
		protected Eds3ServerBhw server = null;
		private readonly List<UdpClient> players = new List<UdpClient>();
		private readonly StringWriter output = new StringWriter();
		private readonly TextWriter syncOutput;
		private readonly TextWriter oldOut = Console.Out;
		private readonly TextReader oldIn = Console.In;
		private readonly string oldDir = Environment.CurrentDirectory;
		private readonly string dir = Directory.CreateTempSubdirectory("eds3-").FullName;
		private readonly string oldUrl = Eds3Server.TEST_URL;
		private readonly bool oldDriven = Eds3Server.SERVER_DRIVEN_MODE_ON;
		private readonly bool oldAsync = Eds3Server.ASYNC_ON;
		private readonly bool oldNotUnity = Eds3Client.NOT_UNITY;
		private readonly bool oldMock = Eds3Client.MOCK_MODE_ON;
		private readonly Eds3Client.Eds3ClientObjSerMode oldClientSer = Eds3Client.OBJ_SER_MODE;
		private readonly bool oldClientDriven = Eds3Client.SERVER_DRIVEN_MODE_ON;
		private readonly bool oldWaitForDrop = Eds3Client.WAIT_FOR_DROP_CLIENT_RESPONSE;
		private readonly int oldClientTimeout = Eds3Client.SO_TIMEOUT_MS;

		protected ServerTest()
		{
			Environment.CurrentDirectory = dir;
			Eds3Server.SERVER_DRIVEN_MODE_ON = true;
			Eds3Server.ASYNC_ON = false;
			Eds3Server.TEST_URL = "http://127.0.0.1:" + port + "/";
			syncOutput = TextWriter.Synchronized(output);
			Console.SetOut(syncOutput);
		}

		public void Dispose()
		{
			foreach (UdpClient c in players) { c.Dispose(); }
			if (server != null && !server.IsShuttingDown()) { server.Stop(); }
			Console.SetOut(oldOut);
			Console.SetIn(oldIn);
			Environment.CurrentDirectory = oldDir;
			Eds3Server.TEST_URL = oldUrl;
			Eds3Server.SERVER_DRIVEN_MODE_ON = oldDriven;
			Eds3Server.ASYNC_ON = oldAsync;
			Eds3Client.NOT_UNITY = oldNotUnity;
			Eds3Client.MOCK_MODE_ON = oldMock;
			Eds3Client.OBJ_SER_MODE = oldClientSer;
			Eds3Client.SERVER_DRIVEN_MODE_ON = oldClientDriven;
			Eds3Client.WAIT_FOR_DROP_CLIENT_RESPONSE = oldWaitForDrop;
			Eds3Client.SO_TIMEOUT_MS = oldClientTimeout;
			try { Directory.Delete(dir, true); } catch (Exception) { }
		}

		protected string Output()
		{
			lock (syncOutput) { return output.ToString(); }
		}

		protected static void WriteConfig(string config)
		{
			Directory.CreateDirectory("Eds3Server");
			File.WriteAllText("Eds3Server/config.txt", config);
		}

		protected Eds3ServerBhw StartServer()
		{
			WriteConfig("debug=1\nconnection_timeout_ms=1000\n");
			server = new Eds3ServerBhw();
			server.SetLocalIpAddress("127.0.0.1");
			server.SetPort(port);
			server.Start();
			Until(() => Output().Contains("Listening on port: " + port));
			return server;
		}

		protected static bool Until(Func<bool> done, int ms = 10000)
		{
			DateTime end = DateTime.UtcNow.AddMilliseconds(ms);
			while (!done()) { if (DateTime.UtcNow > end) { return false; } Thread.Sleep(20); }
			return true;
		}

		// Runs a program or client on a thread of its own; false when it has not ended in time.
		protected static bool Ends(ThreadStart run, TimeSpan within)
		{
			Thread t = new Thread(run);
			t.IsBackground = true;
			t.Start();
			return t.Join(within);
		}

		// A client of the test's own: one UDP socket is one player (ip:port).
		protected UdpClient Player(int localPort = 0)
		{
			UdpClient c = new UdpClient(new IPEndPoint(IPAddress.Loopback, localPort));
			c.Client.ReceiveTimeout = 300;
			players.Add(c);
			return c;
		}

		protected static int PortOf(UdpClient c)
		{
			return ((IPEndPoint)c.Client.LocalEndPoint).Port;
		}

		// Sends one datagram (none when null) and returns the answers, up to `count`, or all of them until the server is quiet.
		protected List<byte[]> Ask(UdpClient c, byte[] msg, int count = int.MaxValue)
		{
			if (msg != null) { c.Send(msg, msg.Length, "127.0.0.1", port); }
			List<byte[]> ret = new List<byte[]>();
			IPEndPoint from = null;
			try { while (ret.Count < count) { ret.Add(c.Receive(ref from)); } } catch (SocketException) { }
			return ret;
		}

		// id, client version, send time, then the parts: the layout every client request starts with.
		protected static byte[] Msg(int id, long sentOn, params byte[][] parts)
		{
			List<byte> m = new List<byte> { (byte)id };
			m.AddRange(Converter.toByte("0101"));
			m.AddRange(Converter.toByte(sentOn));
			foreach (byte[] p in parts) { m.AddRange(p); }
			return m.ToArray();
		}

		protected static byte[] Msg(int id, params byte[][] parts)
		{
			return Msg(id, Now(), parts);
		}

		protected static long Now()
		{
			return DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
		}

		protected static byte[] Objects(int count, int playerId)
		{
			List<byte> b = new List<byte>();
			for (int i = 0; i < count; i++) { b.AddRange(new GameObjectWrapperDefault(true, playerId).Serialize()); }
			return b.ToArray();
		}

		protected static int Int(byte[] b, int at)
		{
			return Converter.toInt(Utils.PeelByteArray(b, at, 4));
		}
	}
}
