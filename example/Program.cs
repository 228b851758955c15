// Example: connects to HOST PORT through ClientNet, or with --async through one AsyncNet session, sends one
// packet per TEXT (protocol ids 100, 101, ...) and prints each packet that comes back.
using System;
using System.Linq;
using System.Text;
using System.Threading;
using ClientNetwork;

// The flag counts only as the first argument; once it is stripped, args holds HOST, PORT and then
// the TEXTs.
bool async = 0 < args.Length && "--async" == args[0];
args = args.Skip(async ? 1 : 0).ToArray();
if (args.Length < 2)
{
	Console.WriteLine("usage: dotnet run --project example -- [--async] HOST PORT [TEXT ...]");
	return 2;
}
int received = 0;
if (async)
{
	return Async();
}
ClientNet net = new ClientNet();
// Both the success and the failure callback set this event, so WaitOne returns either way and
// connected tells which one ran.
ManualResetEvent connecting = new ManualResetEvent(false);
bool connected = false;

net.SetDebugCallBack(msg => Console.WriteLine("debug: " + msg));
net.Initialize(args[0], int.Parse(args[1]), 16,
	sender => { connected = true; connecting.Set(); },
	sender => { Console.WriteLine("connecting failed"); connecting.Set(); },
	sender => Console.WriteLine("disconnected"));
net.Connect();
connecting.WaitOne();
if (!connected)
{
	return 1;
}
Console.WriteLine("connected");

// TEXT arguments start at index 2, so args.Length - 2 is the number of replies expected.
for (int i = 2; i < args.Length; i++)
{
	net.Send(Packet(i));
}

PacketRecv recv = new PacketRecv();
DateTime until = DateTime.Now.AddSeconds(5);
while (received < args.Length - 2 && DateTime.Now < until)
{
	// Recv returns false while no whole packet is queued, and the loop polls again after 10 ms.
	if (!net.Recv(recv))
	{
		Thread.Sleep(10);
		continue;
	}
	Print(recv);
}
net.Disconnect(true);
return Done();

// the same through AsyncNet: the parser prints each packet and closes the session after the last one
int Async()
{
	AsyncNet pool = new AsyncNet();
	ManualResetEvent closed = new ManualResetEvent(false);
	pool.Init(1);
	// Print counts the packet before this comparison runs. With three TEXTs, the third reply makes
	// received 3, so the parser returns false, which closes the session and sets closed.
	pool.SetSessionInfo(0, 16, (packet, session) => { Print(packet); return received < args.Length - 2; },
		session => { Console.WriteLine("session closed"); closed.Set(); });
	AsyncSession session = pool.GetSession(0);
	session.Connect(args[0], int.Parse(args[1]));
	// SpinUntil also stops when closed is set, so IsConnected is checked again to tell a refused
	// connection from a live one.
	if (!SpinWait.SpinUntil(() => session.IsConnected() || closed.WaitOne(0), 10000) || !session.IsConnected())
	{
		Console.WriteLine("connecting failed");
		return 1;
	}
	Console.WriteLine("connected");
	for (int i = 2; i < args.Length; i++)
	{
		session.Send(Packet(i));
	}
	// With no TEXTs the parser never runs to close the session, so it is closed here at once, as
	// it is when replies stop for 5 seconds.
	if (args.Length == 2 || !closed.WaitOne(5000))
	{
		session.DisConnect();
	}
	return Done();
}

PacketSend Packet(int i)
{
	PacketSend packet = new PacketSend((ushort)(100 + i - 2));
	byte[] text = Encoding.UTF8.GetBytes(args[i]);
	packet.append(text, 0, text.Length);
	return packet;
}

void Print(PacketRecv packet)
{
	received++;
	// The payload is every byte after the fixed header, up to the packet's size.
	string payload = Encoding.UTF8.GetString(packet.get_buffer(), Constants.PacketheaderSize, packet.get_size() - Constants.PacketheaderSize);
	Console.WriteLine($"protocol {packet.get_protocol()} size {packet.get_size()}: {payload}");
}

int Done()
{
	Console.WriteLine($"received {received} of {args.Length - 2}");
	return received == args.Length - 2 ? 0 : 1;
}
