// Example: connects to HOST PORT through ClientNet, sends one packet per TEXT (protocol ids 100, 101, ...)
// and prints each packet that comes back.
using System;
using System.Text;
using System.Threading;
using ClientNetwork;

if (args.Length < 2)
{
	Console.WriteLine("usage: dotnet run --project example -- HOST PORT [TEXT ...]");
	return 2;
}
ClientNet net = new ClientNet();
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

for (int i = 2; i < args.Length; i++)
{
	PacketSend packet = new PacketSend((ushort)(100 + i - 2));
	byte[] text = Encoding.UTF8.GetBytes(args[i]);
	packet.append(text, 0, text.Length);
	net.Send(packet);
}

PacketRecv recv = new PacketRecv();
int received = 0;
DateTime until = DateTime.Now.AddSeconds(5);
while (received < args.Length - 2 && DateTime.Now < until)
{
	if (!net.Recv(recv))
	{
		Thread.Sleep(10);
		continue;
	}
	received++;
	string payload = Encoding.UTF8.GetString(recv.get_buffer(), Constants.PacketheaderSize, recv.get_size() - Constants.PacketheaderSize);
	Console.WriteLine($"protocol {recv.get_protocol()} size {recv.get_size()}: {payload}");
}
net.Disconnect(true);
Console.WriteLine($"received {received} of {args.Length - 2}");
return received == args.Length - 2 ? 0 : 1;
