/*
 * Checks SendWakeOnLan against loopback: a UDP listener on port 9 must receive the packet, a
 * five-part address is refused, and a send to the IPv6 loopback is expected to fail and be logged.
 */
using System.Net;
using System.Net.Sockets;
using StandIn;

namespace CommonCorePlugin.Tests
{
	public class WakeOnLanTests
	{
		private readonly StringWriter output = new();
		private readonly PluginMain plugin;

		public WakeOnLanTests()
		{
			plugin = new PluginMain(new StandInApplication(output), new ConsoleLogger(output)) { WakeOnLanAddress = IPAddress.Loopback };
		}

		[Fact]
		public async Task SendsTheMagicPacket()
		{
			using var listener = new UdpClient(new IPEndPoint(IPAddress.Loopback, 9));
			// The address mixes '-' and ':' separators, and both are expected to be accepted.
			Assert.True(plugin.SendWakeOnLan("01-23-45:67:89:AB").Status);
			var packet = (await listener.ReceiveAsync().WaitAsync(TimeSpan.FromSeconds(5))).Buffer;
			byte[] mac = [0x01, 0x23, 0x45, 0x67, 0x89, 0xAB];
			// Six 0xFF bytes, then the address 16 times: 6 + 96 = 102 bytes.
			Assert.Equal(Enumerable.Repeat((byte)0xFF, 6).Concat(Enumerable.Repeat(mac, 16).SelectMany(b => b)), packet);
		}

		[Fact]
		public void RefusesAnInvalidAddress()
		{
			var result = plugin.SendWakeOnLan("01:23:45:67:89");
			Assert.False(result.Status);
			Assert.Equal("Invalid MAC address specified", result.Reason);
		}

		[Fact]
		public void LogsAndFailsWhenSendingFails()
		{
			plugin.WakeOnLanAddress = IPAddress.IPv6Loopback;
			var result = plugin.SendWakeOnLan("01:23:45:67:89:AB");
			Assert.False(result.Status);
			Assert.StartsWith("Unable to send WOL packet: ", result.Reason);
			Assert.StartsWith("Warning: Failed to send WOL packet to 01:23:45:67:89:AB", output.ToString());
			Assert.Contains("Exception: ", output.ToString());
		}
	}
}
