/*
 * Runs one TCP client connection entirely on socket Begin/End callbacks. Connect starts an
 * asynchronous connect, and its callback starts the receive chain. Each receive callback appends
 * bytes to the CBuffer, cuts complete packets by the header's size field into the receive queue
 * and compacts the buffer. It then hands every queued packet to the parser delegate and posts the
 * next receive. Outgoing packets go through SendQueue one BeginSend at a time, and each send
 * callback dequeues the bytes written and posts the next send. DisConnect closes the socket,
 * clears both queues and calls the closed-session delegate.
 */
using System;
using System.Net.Sockets;

namespace ClientNetwork
{
    public class AsyncSession
	{
		//////////////////////////////////////////////////////////////////////////////
		/// private member
		//////////////////////////////////////////////////////////////////////////////
		Socket			m_Sock			= null;

		string			m_strIP			= "";
		int				m_iPort			= 0;
		
		IDescrypt		m_kDescrypt		= null;
		CBuffer			m_kBuffer		= null;
		Queue			m_kQueue		= null;
		SendQueue		m_kSendQueue	= null;
		
		PacketParser	m_kPacketParserFuncPtr	= null;
		ClosedSession	m_kClosedSessionFuncPtr = null;
		PacketRecv		m_kPacketRecv			= null;
		bool			m_bConnected	= false;

		//////////////////////////////////////////////////////////////////////////////
		/// Constructor/destructor
		//////////////////////////////////////////////////////////////////////////////
		int				m_iSessionIndex	= -1;
		public AsyncSession(int iSessionIndex)
		{
			m_iSessionIndex = iSessionIndex;
		}

		public bool IsConnected()
		{
			return m_bConnected;
		}
		private void Init()
		{
			
			if ( m_Sock.Connected )
			{
				m_Sock.Close();
			}
		}
		public int GetSessionIndex()
		{
			return m_iSessionIndex;
		}
		/// <summary>
		/// Always makes a fresh socket, but the buffer, queues, decryptor and both delegates are
		/// built only when m_kDescrypt is still null. Later calls therefore keep the first call's
		/// queue size and delegates.
		/// </summary>
		public void Init(int iQueuesize, PacketParser parserFuncPtr, ClosedSession closedsessionFuncPtr)
		{
			m_Sock = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
			m_Sock.NoDelay = true;
			if ( null == m_kDescrypt )
			{
				m_kDescrypt			= new CNotuse_Descrypt();
				m_kBuffer			= new CBuffer(Constants.MaxpacketSize);
				m_kQueue			= new Queue();
				m_kSendQueue		= new SendQueue();
				m_kQueue.Initialize(iQueuesize);
				m_kSendQueue.Initialize(iQueuesize);
				m_kPacketRecv		= new PacketRecv();
				m_kPacketParserFuncPtr	= parserFuncPtr;
				m_kClosedSessionFuncPtr = closedsessionFuncPtr;
			}
		}
		public void Connect(string strIP, int iPort)
		{
			// The endpoint is stored so ConnectCallBack can retry through the parameterless
			// Connect.
			m_strIP = strIP;
			m_iPort = iPort;
			Connect();
		}

		private void Connect()
		{
			try
			{
				m_Sock.BeginConnect(m_strIP, m_iPort, new AsyncCallback(ConnectCallBack), m_Sock);
			}
			catch (Exception)
			{
				Init();
			}
		}

		public void DisConnect()
		{
			if ( false == IsConnected() )
			{
				return;
			}
			// Cleared before closing so callbacks still in flight see IsConnected false and return
			// early; it also makes repeat calls no-ops.
			m_bConnected = false;
			try
			{
				// Shutdown can throw when the peer is already gone; the error is ignored so Close
				// and the queue cleanup still run.
				m_Sock.Shutdown(SocketShutdown.Both);
			}
			catch (SocketException)
			{
			}
			m_Sock.Close();
			m_kQueue.Clear();
			m_kSendQueue.Clear();

			if ( null != m_kClosedSessionFuncPtr )
			{
				m_kClosedSessionFuncPtr(this);
			}
		}

		private void ConnectCallBack(IAsyncResult result)
		{
			try
			{
				Socket clientSock = (Socket)result.AsyncState;

				if (clientSock == null)
				{
					Connect();
				}
				else
				{
					//접속완료
					clientSock.EndConnect(result);
					m_bConnected = true;
					Receive();
				}
			}
			catch (SocketException e)
			{
				// A NotConnected error retries with the stored endpoint; any other socket error
				// closes the socket and reports through the closed-session delegate, with
				// m_bConnected left false.
				if (e.SocketErrorCode == SocketError.NotConnected)
				{
					Connect();
				}
				else
				{
					m_Sock.Close();
					if ( null != m_kClosedSessionFuncPtr )
					{
						m_kClosedSessionFuncPtr(this);
					}
				}
			}
		}
		
		private void Receive()
		{
			if ( !IsConnected() )
			{
				return;
			}
			try
			{
				// Receives into the free tail starting at the write position; arrange runs before
				// each new receive, so the read position is 0 and write position plus empty size
				// equals the buffer size.
				m_Sock.BeginReceive(m_kBuffer.get_buffer(), m_kBuffer.get_write_pos(), m_kBuffer.get_emtpy_size(),
									SocketFlags.None, new AsyncCallback(RecvCallBack), m_Sock);
			}
			catch (SocketException)
			{
				DisConnect();
			}
		}
		// 수신이 완료 되면 콜백함수가 호출된다.
		private void RecvCallBack(IAsyncResult result)
		{
			if ( !IsConnected() )
			{
				return;
			}
			int				bytesReceived = 0;
			Socket			sockReceiver = (Socket)result.AsyncState;

			try
			{
				bytesReceived = sockReceiver.EndReceive(result);
				if (0 < bytesReceived)
				{
					m_kBuffer.set_write_pos(bytesReceived);
					// Each header is decrypted once, just before it is read; after a complete
					// packet is taken, the flag stays true so the next header is decrypted too.
					bool							bFirstHeader	= true;
					while (Constants.PacketheaderSize <= m_kBuffer.get_used_size())
					{
						byte[]		low_buffer = m_kBuffer.get_buffer();
						if ( true == bFirstHeader)
						{
							if (false == Header_decrypt(low_buffer))
							{
								break;
							}
						}
						unsafe
						{
							fixed (byte* packet = &low_buffer[m_kBuffer.get_read_pos()])
							{
								Packet_HEADER*		p = (Packet_HEADER*) packet;

								// A size smaller than a header or larger than the whole buffer can
								// never be framed, so the connection is dropped.
								if (p->_Header.size < Constants.PacketheaderSize || p->_Header.size > m_kBuffer.get_max_size())
								{
									DisConnect();
									return;
								}
								// Example: 30 unread bytes and a header size of 40 break out to
								// wait for more data; a size of 20 queues 20 bytes and leaves 10
								// unread.
								bFirstHeader = (m_kBuffer.get_used_size() >= p->_Header.size)?true:false;
								if (false == bFirstHeader)
								{
									break;
								}
								m_kQueue.Enqueue(low_buffer, m_kBuffer.get_read_pos(), p->_Header.size);
								m_kBuffer.set_read_pos(p->_Header.size);
							}
						}
					}

					m_kBuffer.arrange();
					// Every packet queued from this read goes to the parser before the next
					// receive is posted; a false result from the parser drops the connection.
					while (Recv(m_kPacketRecv))
					{
						// 전직업 헤더에서 지원명령어입니다. 명령어 파싱 펑션으로 이동하기로함.
						if ( !m_kPacketParserFuncPtr(m_kPacketRecv,this) )
						{
							DisConnect();
							return;
						}
					}
					Receive();
				}
				else
				{
					DisConnect();
				}
			}
			catch (Exception)
			{
				if ( !IsConnected() )
				{
					return;
				}

				DisConnect();
			}
		}
		public void Send(PacketSend packetsend)
		{
			if ( !this.IsConnected() )
			{
				return;
			}
			 // A send is started only when Enqueue returns a positive value; after that,
			 // SendCallBack keeps the chain going.
			 if (0 < m_kSendQueue.Enqueue(packetsend))
			{
				Send();
			}
		}
		private void Send()
		{
			if ( !this.IsConnected() )
			{
				return;
			}

			try
			{
				byte[]	arrData = null;
				int		iOffsetStart;
				int		iSizeToSend;

				// When FrontData reports nothing, the chain stops until the next public Send.
				bool bResult = m_kSendQueue.FrontData(ref arrData, out iOffsetStart, out iSizeToSend);
				if ( false == bResult )
				{
					return;
				}
				m_Sock.BeginSend(arrData, iOffsetStart, iSizeToSend, SocketFlags.None,  new AsyncCallback(SendCallBack), m_Sock);
				
			}
			catch (SocketException)
			{
				DisConnect();
			}
			
		}

		private void SendCallBack(IAsyncResult result)
		{
			if ( !this.IsConnected() )
			{
				return;
			}
			Socket			sendSock = (Socket)result.AsyncState;

			try
			{
				int iSentBytes = sendSock.EndSend(result);
				if (0 == iSentBytes)
				{
					DisConnect();
				}
				// Only the bytes EndSend reports are removed; the following Send then posts
				// whatever FrontData reports next.
				m_kSendQueue.Dequeue(iSentBytes);
				Send();
			}
			catch (SocketException)
			{
				DisConnect();
			}
		}

		private bool Recv(PacketRecv packetrecv)
		{
			return m_kQueue.Dequeue(packetrecv);
		}

		// GUI나 외부에서 호출하지 않는다.
		private bool Header_decrypt(byte[] low_buffer)
		{
			// The header is decrypted in place at the read position; any failure throws, and
			// RecvCallBack's catch turns that into a disconnect.
			int		output_size = 0;

			if (false == m_kDescrypt.decrypt(low_buffer, m_kBuffer.get_read_pos(), Constants.PacketheaderSize,
											low_buffer, m_kBuffer.get_read_pos(), out output_size))
			{
				throw new Exception("decrypt fail");
			}
			if (output_size != Constants.PacketheaderSize)
			{
                throw new Exception("decrypt fail");
			}
			return true;
		}
	}
}
