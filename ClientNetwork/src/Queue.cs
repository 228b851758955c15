namespace ClientNetwork
{
	// received packets, each kept whole until the caller takes it. thread-safe.
	public class Queue
	{
		System.Collections.Generic.Queue<byte[]>	m_kQueue	= new System.Collections.Generic.Queue<byte[]>();

		public bool Initialize(int iQueuesize)
		{
			if (iQueuesize < 1)
			{
				return false;
			}
			lock (this)
			{
				m_kQueue = new System.Collections.Generic.Queue<byte[]>(iQueuesize);
			}
			return true;
		}
		public void Enqueue(byte[] data, int offset, int size)
		{
			byte[]	packet = new byte[size];
			System.Buffer.BlockCopy(data, offset, packet, 0, size);
			lock (this)
			{
				m_kQueue.Enqueue(packet);
			}
		}
		public bool Dequeue(PacketRecv packetrecv)
		{
			byte[]	packet;
			lock (this)
			{
				if (!m_kQueue.TryDequeue(out packet))
				{
					return false;
				}
			}
			packetrecv.set_data(packet);
			return true;
		}
		public void Clear()
		{
			lock (this)
			{
				m_kQueue.Clear();
			}
		}
	}

	// packets to send, one send under way at a time. thread-safe.
	public class SendQueue
	{
		System.Collections.Generic.Queue<byte[]>	m_kQueue	= new System.Collections.Generic.Queue<byte[]>();
		int			m_iSentBytes	= 0;	// of the front packet
		bool		m_bSending		= false;

		public bool Initialize(int iQueuesize)
		{
			if (iQueuesize < 1)
			{
				return false;
			}
			lock (this)
			{
				Clear();
				m_kQueue = new System.Collections.Generic.Queue<byte[]>(iQueuesize);
			}
			return true;
		}
		// returns 1 when no send is under way : the caller starts one.
		public int Enqueue(PacketSend packetsend)
		{
			byte[]	packet = new byte[packetsend.get_size()];
			System.Buffer.BlockCopy(packetsend.get_buffer(), 0, packet, 0, packet.Length);
			lock (this)
			{
				m_kQueue.Enqueue(packet);
				return m_bSending ? 0 : 1;
			}
		}
		// the unsent rest of the front packet; a send is under way until Dequeue.
		public bool FrontData(ref byte[] data, out int offset, out int size)
		{
			offset = size = 0;
			lock (this)
			{
				if (m_bSending || 0 == m_kQueue.Count)
				{
					return false;
				}
				data = m_kQueue.Peek();
				offset = m_iSentBytes;
				size = data.Length - m_iSentBytes;
				m_bSending = true;
				return true;
			}
		}
		public void Dequeue(int iSentBytes)
		{
			lock (this)
			{
				if (0 == m_kQueue.Count)
				{
					return;
				}
				m_bSending = false;
				m_iSentBytes += iSentBytes;
				if (m_iSentBytes >= m_kQueue.Peek().Length)
				{
					m_kQueue.Dequeue();
					m_iSentBytes = 0;
				}
			}
		}
		public void Clear()
		{
			lock (this)
			{
				m_kQueue.Clear();
				m_iSentBytes = 0;
				m_bSending = false;
			}
		}
	}
}
