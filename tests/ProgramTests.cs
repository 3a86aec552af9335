using System;
using System.IO;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using Xunit;

namespace com.elbedex.Eds3.tests
{
	public class ProgramTests : ServerTest
	{
		[Fact]
		public void ServerProgramReadsItsConfigListensAndEndsOnQ()
		{
			WriteConfig("port=" + port + "\ndebug=1\nlocal_ip_address=127.0.0.1\n");
			Console.SetIn(new StringReader("q\n"));
			com.elbedex.Eds3.bhw.Program.Main(new string[0]);
			string o = Output();
			Assert.Contains("Found port: " + port, o);
			Assert.Contains("Listening on port: " + port + " Local IP: 127.0.0.1", o);
			Assert.Contains("Stopping server...", o);
			Assert.True(File.Exists("Eds3Server/debug.txt"));
		}

		[Fact]
		public void ServerTypedCommandsAnswer()
		{
			StartServer();
			UdpClient c = Player();
			Ask(c, Msg(0), 1);
			server.ProcessCmd("listrooms");
			string idx = Regex.Match(Output(), "RoomIdx: (\\d+)").Groups[1].Value;
			foreach (string cmd in new string[] { "help", "netstats", "listplayers-" + idx, "listlagplayers-" + idx, "listplayers", "listlagplayers" })
			{
				server.ProcessCmd(cmd);
			}
			string o = Output();
			Assert.Contains("listplayers-[game room index]", o);
			Assert.Contains("TotalNetworkMsgsIn: 1", o);
			Assert.Contains("Scanning 1 rooms...", o);
			Assert.Contains("PlayerCount: 1", o);
			Assert.Contains("IP: 127.0.0.1:" + PortOf(c), o);
			Assert.Equal(2, o.Split("No room specified...").Length - 1);
			server.ProcessCmd("q");
			Assert.True(server.IsShuttingDown());
		}

		[Fact]
		public void ClientProgramPlaysAMockSessionAndEnds()
		{
			StartServer();
			Console.SetIn(new StringReader(""));
			Assert.True(Ends(() => com.elbedex.Eds3.Program.Main(new string[] { "127.0.0.1", port.ToString() }), TimeSpan.FromMinutes(6)));
			string o = Output();
			Assert.Contains("Generating 30 game objects.", o);
			Assert.Contains("Generating spawn 30 spawn objects.", o);
			Assert.Contains("SyncFinalDiff: ", o);
			Assert.Contains("Found SERVER_RECEIVE_REQUEST_OBJ_PUBLISH_L2 msg.", o);
			Assert.Contains("Setting Mode: WAITING", o);
			Assert.Contains("EnterMode: RESTING", o);
			Assert.Contains("Found total messages of 25 out of 25", o);
			Assert.True(Until(() => server.GetPlayers().Count == 0));
		}

		[Fact]
		public void ClientProgramTakesTypedCommandsAndReportsAnInvalidHost()
		{
			StartServer();
			Console.SetIn(new StringReader("netstats\nsafeclose\n"));
			Assert.True(Ends(() => com.elbedex.Eds3.Program.Main(new string[] { "127.0.0.1", port.ToString() }), TimeSpan.FromSeconds(30)));
			string o = Output();
			Assert.Contains("TotalNetworkMsgsOut: ", o);
			Assert.Contains("EnterMode: CLIENT_SEND_REQUEST_DROP_CLIENT", o);
			Assert.DoesNotContain("EnterMode: CLIENT_SEND_REQUEST_SPAWN_ID", o);
			Assert.True(Until(() => server.GetPlayers().Count == 0));

			Console.SetIn(new StringReader(""));
			com.elbedex.Eds3.Program.Main(new string[] { "not-an-ip", port.ToString() });
			Assert.Contains("An invalid IP address was specified.", Output());
		}
	}
}
