/*
 * Helpers shared by the tests. Packet and Bytes build packets and their wire bytes, Read takes a
 * received packet apart, and Listen, Port and WaitFor set up a loopback server and poll for
 * results.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using ClientNetwork;

namespace ClientNetwork.Tests
{
	// packets and a loopback server for the tests
	static class TestNet
	{
		public static PacketSend Packet(ushort protocol, string text)
		{
			PacketSend packet = new PacketSend(protocol);
			byte[] payload = Encoding.ASCII.GetBytes(text);
			packet.append(payload, 0, payload.Length);
			return packet;
		}

		// the packets' bytes as they travel
		public static byte[] Bytes(params PacketSend[] packets)
		{
			// Only the first get_size() bytes of each buffer belong to the packet; the rest of the
			// MaxpacketSize buffer is left out.
			return packets.SelectMany(packet => packet.get_buffer().Take(packet.get_size())).ToArray();
		}

		public static (int, string) Read(PacketRecv packet)
		{
			return (packet.get_protocol(), Encoding.ASCII.GetString(packet.get_buffer(), Constants.PacketheaderSize, packet.get_size() - Constants.PacketheaderSize));
		}

		public static TcpListener Listen()
		{
			// Port 0 lets the system pick a free port, which Port reads back from the listener.
			TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			return listener;
		}

		public static int Port(TcpListener listener)
		{
			return ((IPEndPoint)listener.LocalEndpoint).Port;
		}

		public static bool WaitFor(Func<bool> condition, int seconds = 10)
		{
			// Each poll sleeps 5 ms first; false means the condition did not hold within the time
			// given.
			return SpinWait.SpinUntil(() => { Thread.Sleep(5); return condition(); }, TimeSpan.FromSeconds(seconds));
		}
	}
}
