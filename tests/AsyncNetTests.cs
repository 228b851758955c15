/*
 * Tests AsyncNet sessions against a loopback echo server. Each test starts Echo for the sessions
 * it needs and builds a pool whose sessions all report to the shared Parse and closed callbacks.
 * It then checks what those callbacks recorded. Parse logs every echoed packet with its session
 * index and returns false on the payload "close", so a session can be made to close itself by
 * sending that text through the echo. xUnit creates a new instance for each test, so each test
 * gets its own listener.
 */
using System.Collections.Concurrent;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using ClientNetwork;
using Xunit;

namespace ClientNetwork.Tests
{
	public class AsyncNetTests
	{
		readonly TcpListener listener = TestNet.Listen();
		readonly ConcurrentQueue<(int, int, string)> parsed = new ConcurrentQueue<(int, int, string)>();	// session, protocol, payload
		readonly ConcurrentQueue<AsyncSession> closed = new ConcurrentQueue<AsyncSession>();

		// echoes every byte back, to `count` sessions, each after `delay` ms
		void Echo(int count, int delay = 0)
		{
			// Accepting runs on its own task, so Echo returns before the sessions connect. Each
			// accepted socket is served on a further task, so one delayed echo does not hold up
			// the next accept.
			Task.Run(() =>
			{
				for (int i = 0; i < count; i++)
				{
					Socket socket = listener.AcceptSocket();
					Task.Run(() =>
					{
						Thread.Sleep(delay);
						using NetworkStream stream = new NetworkStream(socket, true);
						// Copying the stream into itself writes back each byte as it is read,
						// until the session closes its end.
						stream.CopyTo(stream);
					});
				}
			});
		}

		bool Parse(PacketRecv packet, AsyncSession session)
		{
			(int protocol, string payload) = TestNet.Read(packet);
			parsed.Enqueue((session.GetSessionIndex(), protocol, payload));
			return "close" != payload;
		}

		AsyncNet Pool(int count)
		{
			AsyncNet net = new AsyncNet();
			net.Init(count);
			for (int i = 0; i < net.GetSessionCount(); i++)
			{
				net.SetSessionInfo(i, 4, Parse, closed.Enqueue);
				net.GetSession(i).Connect("127.0.0.1", TestNet.Port(listener));
			}
			// Returns only after every session reports connected; otherwise it fails once
			// WaitFor's 10 seconds run out.
			Assert.True(TestNet.WaitFor(() => Enumerable.Range(0, count).All(i => net.GetSession(i).IsConnected())));
			return net;
		}

		[Fact]
		public void Pool_sessions_connect_and_a_refused_one_is_closed()
		{
			Echo(2);
			AsyncNet net = Pool(2);
			Assert.Equal(2, net.GetSessionCount());

			// Once the listener stops, nothing listens on its port, so the new session's connect
			// is refused and the closed callback must name exactly that session.
			listener.Stop();
			AsyncNet refused = new AsyncNet();
			refused.Init(1);
			refused.SetSessionInfo(0, 4, Parse, closed.Enqueue);
			refused.GetSession(0).Connect("127.0.0.1", TestNet.Port(listener));
			Assert.True(TestNet.WaitFor(() => 1 == closed.Count));
			Assert.Same(refused.GetSession(0), closed.Single());
		}

		[Fact]
		public void Each_session_parses_its_echoed_packets_in_order()
		{
			Echo(2);
			AsyncNet net = Pool(2);
			for (int i = 0; i < 3; i++)
			{
				net.GetSession(0).Send(TestNet.Packet((ushort)i, "zero" + i));
				net.GetSession(1).Send(TestNet.Packet((ushort)(10 + i), "one" + i));
			}
			Assert.True(TestNet.WaitFor(() => 6 == parsed.Count));
			Assert.Equal(new[] { (0, 0, "zero0"), (0, 1, "zero1"), (0, 2, "zero2") }, parsed.Where(p => 0 == p.Item1));
			Assert.Equal(new[] { (1, 10, "one0"), (1, 11, "one1"), (1, 12, "one2") }, parsed.Where(p => 1 == p.Item1));
		}

		[Fact]
		public void A_parser_returning_false_closes_only_its_session()
		{
			Echo(2);
			AsyncNet net = Pool(2);
			net.GetSession(0).Send(TestNet.Packet(99, "close"));
			Assert.True(TestNet.WaitFor(() => 1 == closed.Count));
			Assert.Same(net.GetSession(0), closed.Single());
			Assert.False(net.GetSession(0).IsConnected());
			Assert.True(net.GetSession(1).IsConnected());
		}

		[Fact]
		public void DisConnect_closes_once()
		{
			Echo(1);
			AsyncSession session = Pool(1).GetSession(0);
			session.DisConnect();
			session.DisConnect();
			Assert.False(session.IsConnected());
			// Single fails if the closed callback ran more than once for the two DisConnect calls.
			Assert.Same(session, closed.Single());
		}

		[Fact]
		public void Packets_sent_back_to_back_to_a_slow_reader_all_arrive_in_order()
		{
			// The echo waits a second before reading, so 200 sends of 60,012 bytes each (payload
			// plus the 12-byte header, still within the ushort size field) pile up on the sending
			// side. The test checks that none is lost, cut or reordered.
			Echo(1, 1000);
			AsyncSession session = Pool(1).GetSession(0);
			string payload = new string('p', 60000);
			for (int i = 0; i < 200; i++)
			{
				session.Send(TestNet.Packet((ushort)i, payload));
			}
			Assert.True(TestNet.WaitFor(() => 200 == parsed.Count, 20), parsed.Count + " of 200 arrived");
			Assert.Equal(Enumerable.Range(0, 200), parsed.Select(p => p.Item2));
			Assert.All(parsed, p => Assert.Equal(payload, p.Item3));
		}
	}
}
