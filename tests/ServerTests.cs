using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using Xunit;

namespace com.elbedex.Eds3.tests
{
	public class ServerTests : ServerTest
	{
		private static byte[] L1(int spawnId, byte[] objs)
		{
			return Msg(4, Converter.toByte(spawnId), Converter.toByte(objs.Length), objs);
		}

		[Fact]
		public void L1PublicationKeepsTheSendersObjectsAndSendsItEachOtherPlayers()
		{
			StartServer();
			UdpClient a = Player(), b = Player();
			Ask(a, Msg(0), 1);
			Ask(b, Msg(0), 1);
			byte[] objsA = Objects(2, 1), objsB = Objects(3, 2);
			Assert.DoesNotContain(Ask(a, L1(1, objsA)), d => d[0] == 5);
			byte[] toB = Ask(b, L1(2, objsB)).Single(d => d[0] == 5);
			Assert.Equal(1, Int(toB, 13));
			Assert.Equal(objsA.Length, Int(toB, 17));
			Assert.Equal(objsA, toB.Skip(21).ToArray());
			byte[] toA = Ask(a, L1(1, objsA)).Single(d => d[0] == 5);
			Assert.Equal(objsB, toA.Skip(21).ToArray());
		}

		[Fact]
		public void DebugLogStartsOverPastItsLimitAndHoldsEveryLineOnceStopped()
		{
			Directory.CreateDirectory("Eds3Server");
			File.WriteAllBytes("Eds3Server/debug.txt", new byte[Eds3Server.CHECK_LOG_SIZE]);
			StartServer();
			for (int i = 0; i < 3; i++) { server.ProcessCmd("help"); }
			server.ProcessCmd("q");
			string log = File.ReadAllText("Eds3Server/debug.txt");
			Assert.True(log.Length < Eds3Server.CHECK_LOG_SIZE);
			Assert.DoesNotContain("Eds3Msg Value", log);
			Assert.EndsWith("Stopping server..." + Environment.NewLine, log);
		}
	}
}
