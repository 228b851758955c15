/*
 * Drives SendQueue and Queue directly, without sockets. Sizes come from TestNet packets with a
 * 12-byte header, so "abcdef" makes 18 bytes and "xy" makes 14.
 */
using ClientNetwork;
using Xunit;

namespace ClientNetwork.Tests
{
	public class QueueTests
	{
		[Fact]
		public void SendQueue_keeps_one_send_under_way_and_resumes_a_partial_send()
		{
			SendQueue queue = new SendQueue();
			Assert.False(queue.Initialize(0));
			Assert.True(queue.Initialize(1));
			byte[] data = null;
			int offset, size;

			queue.Dequeue(5);	// empty: nothing to end
			Assert.False(queue.FrontData(ref data, out offset, out size));
			Assert.Equal(1, queue.Enqueue(TestNet.Packet(1, "abcdef")));
			Assert.True(queue.FrontData(ref data, out offset, out size));
			Assert.Equal((0, 18), (offset, size));
			// FrontData marked a send as under way, so a second Enqueue reports 0, and FrontData
			// refuses until Dequeue ends that send.
			Assert.Equal(0, queue.Enqueue(TestNet.Packet(2, "xy")));
			Assert.False(queue.FrontData(ref data, out offset, out size));

			// With 10 of 18 bytes sent the packet stays at the front, and the next FrontData
			// resumes at offset 10 with 8 bytes left.
			queue.Dequeue(10);
			Assert.True(queue.FrontData(ref data, out offset, out size));
			Assert.Equal((10, 8), (offset, size));
			Assert.Equal("abcdef", System.Text.Encoding.ASCII.GetString(data, 12, 6));
			queue.Dequeue(8);
			Assert.True(queue.FrontData(ref data, out offset, out size));
			Assert.Equal((0, 14), (offset, size));
			queue.Clear();
			queue.Dequeue(14);
			Assert.False(queue.FrontData(ref data, out offset, out size));
			// Clear also reset the sending flag, so Enqueue again reports that the caller must
			// start a send.
			Assert.Equal(1, queue.Enqueue(TestNet.Packet(3, "")));
		}

		[Fact]
		public void Queue_hands_out_packets_whole_and_in_order_past_its_size()
		{
			Queue queue = new Queue();
			Assert.False(queue.Initialize(0));
			Assert.True(queue.Initialize(1));
			byte[] stream = TestNet.Bytes(TestNet.Packet(7, "one"), TestNet.Packet(8, "second"));
			queue.Enqueue(stream, 0, 15);
			queue.Enqueue(stream, 15, 18);
			// Byte 27 (15 + 12) is the first payload byte of the second packet; the dequeued
			// packet must still read "second".
			stream[15 + 12] = (byte)'X';	// the queue keeps its own copy

			PacketRecv packet = new PacketRecv();
			Assert.True(queue.Dequeue(packet));
			Assert.Equal((7, "one"), TestNet.Read(packet));
			Assert.True(queue.Dequeue(packet));
			Assert.Equal((8, "second"), TestNet.Read(packet));
			Assert.False(queue.Dequeue(packet));
		}
	}
}
