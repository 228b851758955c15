/*
 * Tests ClientNet against a raw loopback socket that plays the server. The Client helper
 * initializes and connects one ClientNet, turns its three connection callbacks into events and
 * collects its error messages; Connect pairs it with the accepted server socket. Tests then write
 * bytes to that socket and read packets with Recv, or read what Send produced straight off the
 * socket. Encrypt builds headers that CDescrypt accepts, so the same bytes drive both a ClientNet
 * with a replaced decrypter and CDescrypt on its own.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using ClientNetwork;
using Xunit;

namespace ClientNetwork.Tests
{
	public class ClientNetTests
	{
		sealed class Client
		{
			public readonly ClientNet Net = new ClientNet();
			public readonly ManualResetEventSlim Successed = new ManualResetEventSlim();
			public readonly ManualResetEventSlim Failed = new ManualResetEventSlim();
			public readonly ManualResetEventSlim Disconnected = new ManualResetEventSlim();
			public readonly ConcurrentQueue<string> Errors = new ConcurrentQueue<string>();

			public Client(int port, IDescrypt descrypt = null)
			{
				// no SetDebugCallBack: a debug callback is optional
				Net.relpace_error_handler(Errors.Enqueue);
				// A decrypter replaced before Initialize and Connect is expected to be accepted.
				Assert.True(null == descrypt || Net.replace_descrypt(descrypt));
				Assert.True(Net.Initialize("127.0.0.1", port, 4, sender => Successed.Set(), sender => Failed.Set(), sender => Disconnected.Set()));
				Net.Connect();
			}

			public (int, string) Recv()
			{
				PacketRecv packet = new PacketRecv();
				Assert.True(TestNet.WaitFor(() => Net.Recv(packet)));
				return TestNet.Read(packet);
			}
		}

		static (Client, Socket) Connect(TcpListener listener, IDescrypt descrypt = null)
		{
			Client client = new Client(TestNet.Port(listener), descrypt);
			Socket server = listener.AcceptSocket();
			Assert.True(client.Successed.Wait(5000));
			return (client, server);
		}

		// a packet whose header is encrypted as CDescrypt expects: the key, the crc of the plain bytes
		// after key and crc, and those bytes XORed with the key and the key of the packet before
		static byte[] Encrypt(PacketSend packet, byte[] key, byte[] previous)
		{
			byte[] bytes = TestNet.Bytes(packet);
			key.CopyTo(bytes, 0);
			// The crc is the hash of the four plain bytes after key and crc, the size and protocol
			// fields, taken before they are masked.
			BitConverter.GetBytes(new CDescrypt().get_hash_value(bytes, 8, Constants.PacketheaderSize - 8)).CopyTo(bytes, 4);
			for (int i = 8; i < Constants.PacketheaderSize; i++)
			{
				// Byte 8 is masked with key[0] ^ previous[0], and so on up to byte 11 with key[3]
				// ^ previous[3]. When key and previous are equal, the mask cancels and the header
				// stays plain. Payload bytes are never touched.
				bytes[i] ^= (byte)(key[i % 4] ^ previous[i % 4]);
			}
			return bytes;
		}
		static readonly byte[] NoKey = { 0, 0, 0, 0 }, Key1 = { 1, 2, 3, 4 }, Key2 = { 0x9c, 0x58, 0x07, 0xe1 };

		[Fact]
		public void Connect_raises_successed_or_failed_with_an_error()
		{
			TcpListener listener = TestNet.Listen();
			(Client client, Socket server) = Connect(listener);
			Assert.True(client.Net.Connected);
			client.Net.Disconnect(true);

			listener.Stop();
			// The stopped listener's port refuses the connection, so only the failure event is set
			// and an error message is reported.
			Client refused = new Client(TestNet.Port(listener));
			Assert.True(refused.Failed.Wait(5000));
			Assert.False(refused.Successed.IsSet);
			Assert.NotEmpty(refused.Errors);
		}

		[Fact]
		public void Send_delivers_packets_whole_and_in_order()
		{
			// A ClientNet that was never initialized or connected is expected to refuse a send.
			Assert.False(new ClientNet().Send(TestNet.Packet(1, "x")));
			(Client client, Socket server) = Connect(TestNet.Listen());
			Assert.True(client.Net.Send(TestNet.Packet(100, "first")));
			Assert.True(client.Net.Send(TestNet.Packet(101, "second packet")));

			byte[] expected = TestNet.Bytes(TestNet.Packet(100, "first"), TestNet.Packet(101, "second packet"));
			byte[] received = new byte[expected.Length];
			// The read matches only if both packets arrive byte for byte, in order and exactly as
			// built.
			new NetworkStream(server).ReadExactly(received);
			Assert.Equal(expected, received);
			client.Net.Disconnect(true);
		}

		[Fact]
		public void Recv_cuts_the_stream_into_packets_and_an_invalid_size_disconnects()
		{
			(Client client, Socket server) = Connect(TestNet.Listen());
			server.Send(TestNet.Bytes(TestNet.Packet(1, "one"), TestNet.Packet(2, "two")));
			byte[] third = TestNet.Bytes(TestNet.Packet(3, "three"));
			// The split after 5 bytes falls inside the 12-byte header, and the pause between the
			// halves means the client may have to join a header that arrives in two reads.
			server.Send(third, 0, 5, SocketFlags.None);
			Thread.Sleep(100);
			server.Send(third, 5, third.Length - 5, SocketFlags.None);
			Assert.Equal((1, "one"), client.Recv());
			Assert.Equal((2, "two"), client.Recv());
			Assert.Equal((3, "three"), client.Recv());

			byte[] invalid = TestNet.Bytes(TestNet.Packet(4, ""));
			// The size field starts at byte 8 and holds 12 for this empty packet. Writing 11
			// there, on a little-endian host, declares a packet shorter than its own header.
			invalid[8] = (byte)(Constants.PacketheaderSize - 1);
			server.Send(invalid);
			Assert.True(client.Disconnected.Wait(5000));
			Assert.Contains("invalid packet size", client.Errors);
		}

		[Fact]
		public void Disconnected_is_raised_when_the_server_closes_but_not_on_own_disconnect()
		{
			TcpListener listener = TestNet.Listen();
			(Client closed, Socket server) = Connect(listener);
			server.Close();
			Assert.True(closed.Disconnected.Wait(5000));

			(Client own, Socket other) = Connect(listener);
			Assert.True(own.Net.Disconnect(true));
			Thread.Sleep(300);
			Assert.False(own.Disconnected.IsSet);
			Assert.False(own.Net.Connected);

			// a Disconnect that throws, here one before Connect, leaves the next one free to run on another thread
			ClientNet never = new ClientNet();
			Assert.True(never.Initialize("127.0.0.1", TestNet.Port(listener), 4, null, null, null));
			// Record.Exception catches whatever the early call throws, so the test goes on either
			// way.
			Record.Exception(() => never.Disconnect(false));
			Assert.True(Task.Run(() => never.Disconnect(true)).Wait(5000));
		}

		[Fact]
		public void Replaced_descrypt_decrypts_headers_and_a_wrong_crc_disconnects()
		{
			(Client client, Socket server) = Connect(TestNet.Listen(), new CDescrypt());
			// Once connected, neither the decrypter nor the buffer is expected to be replaceable.
			Assert.False(client.Net.replace_descrypt(new CNotuse_Descrypt()));
			Assert.False(client.Net.replace_buffer(new CBuffer(Constants.MaxpacketSize)));

			// Each packet is masked with its own key and the previous packet's key, NoKey for the
			// first, so both decrypt only if the key carries over between packets.
			server.Send(Encrypt(TestNet.Packet(100, "msg0"), Key1, NoKey).Concat(Encrypt(TestNet.Packet(101, "msg1"), Key2, Key1)).ToArray());
			Assert.Equal((100, "msg0"), client.Recv());
			Assert.Equal((101, "msg1"), client.Recv());

			byte[] wrong = Encrypt(TestNet.Packet(102, "msg2"), Key1, Key2);
			// Flipping one crc bit means the header no longer matches its crc, which is expected
			// to end the connection with a decrypt fail error.
			wrong[4] ^= 1;
			server.Send(wrong);
			Assert.True(client.Disconnected.Wait(5000));
			Assert.Contains("decrypt fail", client.Errors);
		}

		[Fact]
		public void CDescrypt_carries_the_key_over_passes_plain_headers_and_refuses_a_wrong_crc()
		{
			CDescrypt descrypt = new CDescrypt();
			int size;
			byte[] first = Encrypt(TestNet.Packet(100, "a"), Key1, NoKey);
			byte[] second = Encrypt(TestNet.Packet(101, "b"), Key2, Key1);
			Assert.True(descrypt.decrypt(first, 0, Constants.PacketheaderSize, first, 0, out size));
			Assert.True(descrypt.decrypt(second, 0, Constants.PacketheaderSize, second, 0, out size));
			Assert.Equal(Constants.PacketheaderSize, size);
			Assert.Equal(TestNet.Bytes(TestNet.Packet(100, "a")).Skip(8), first.Skip(8));
			Assert.Equal(TestNet.Bytes(TestNet.Packet(101, "b")).Skip(8), second.Skip(8));

			// Key and previous key are equal here, so the header bytes stay plain and match their
			// crc as sent; decrypt must leave every byte untouched.
			byte[] plain = Encrypt(TestNet.Packet(102, "c"), Key1, Key1);
			byte[] unchanged = (byte[])plain.Clone();
			Assert.True(descrypt.decrypt(plain, 0, Constants.PacketheaderSize, plain, 0, out size));
			Assert.Equal(unchanged, plain);

			byte[] wrong = Encrypt(TestNet.Packet(103, "d"), Key2, Key1);
			wrong[4] ^= 1;
			Assert.False(descrypt.decrypt(wrong, 0, Constants.PacketheaderSize, wrong, 0, out size));
		}
	}
}
