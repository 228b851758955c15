/*
 * Runs one TCP client connection on blocking streams driven by two background workers. Initialize
 * resolves the host and sizes the queues. Connect starts an asynchronous connect guarded by a
 * timeout timer; success opens a NetworkStream and starts a receive worker and a send worker. The
 * receive worker reads into a CBuffer and cuts complete packets by their header size into the
 * receive queue, which callers drain with Recv. Send only enqueues and signals _send_event, and
 * the send worker waits on that event and writes the queued data. Disconnect, reached from callers
 * or either worker, raises the disconnected event once, closes the socket and wakes the send
 * worker so it can exit.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.ComponentModel;
using System.Threading;
using System.Timers;

namespace ClientNetwork
{
	//Begin/EndXxx 메서드 쌍을 사용하는 모든 비동기 작업과 마찬가지로 
	//이 작업을 사용하려면 각 단계를 제대로 수행해야 합니다.
	//1. Begin 메서드를 호출하여 비동기 작업을 시작합니다. 콜백 메서드 
	//를 호출하여 작업이 완료되면 적절한 EndXxx 메서드를 호출합니다. 이 
	//EndXxx 메서드는 AsyncResult 개체인 IAsyncResult로 초기화되며 
	//작업의 최종 결과를 검색하는 데 사용됩니다.

	//2. 비동기 작업이 시작된 후 IAsyncState 속성에는 BeginXxx 
	//메서드에 전달한 System.Object인 AsyncState가 포함됩니다.

	public class ClientNet
	{
		//////////////////////////////////////////////////////////////////////////////
		/// Constant
		//////////////////////////////////////////////////////////////////////////////
		private const int SEND_QUEUE_SIZE_FACTOR = 4;
		/// <summary>
		/// Milliseconds given to the timer in Connect; if it elapses first, the socket is closed
		/// and the failure event fires.
		/// </summary>
		private const int CONNECT_TIMEOUT = 10000;	// 10sec

		//////////////////////////////////////////////////////////////////////////////
		/// Constructor/destructor
		//////////////////////////////////////////////////////////////////////////////
		public ClientNet()
		{
			_descrypt = new CNotuse_Descrypt();
			// Sized for four maximum-size packets, so several complete packets can sit unread
			// between reads.
			_buffer = new CBuffer(Constants.MaxpacketSize * 4);
			_queue = new Queue();
			_send_queue = new SendQueue();
			// The default handler only prints to the console; relpace_error_handler replaces it.
			eError += new SystemErrorHandler(Default_Error_Handler);
		}


		//////////////////////////////////////////////////////////////////////////////
		/// public function
		//////////////////////////////////////////////////////////////////////////////
		public bool replace_descrypt(IDescrypt replace_des)
		{
			// Refused while connected because the receive worker calls _descrypt for every header.
			if (Connected)
			{
				return false;
			}
			_descrypt = replace_des;
			return true;
			
		}

		/// <summary>
		/// Refused while connected because the receive worker reads and compacts _buffer
		/// continuously.
		/// </summary>
		public bool replace_buffer(CBuffer replace_buff)
		{
			if (Connected)
			{
				return false;
			}
			_buffer = replace_buff;
			return true;
		}

		public void relpace_error_handler(SystemErrorHandler eErrorHandler)
		{
			// Plain assignment, so the default console handler and any earlier handlers are
			// dropped.
			eError = eErrorHandler;
		}

		///@brief Connect를 사용하기 전에 초기화를 해야한다.
		public bool Initialize(string remoteIP, int port, int queuesize, ConnectingSuccessedEventHandler ehConnectingSuccessed, ConnectingFailedEventHandler ehConnectingFailed, DisconnectedEventHandler ehDisconnected)
		{
			// Takes the first address in resolver order that is IPv4 or IPv6 and records its
			// family so Connect builds a matching socket. If none matches, remoteEP and _ipv6 keep
			// their earlier values.
			IPHostEntry hostEntry = Dns.GetHostEntry(remoteIP);
			for (int i = 0; i < hostEntry.AddressList.Length; i++)
			{
				if (hostEntry.AddressList[i].AddressFamily == AddressFamily.InterNetwork)
				{
					remoteEP = new IPEndPoint(hostEntry.AddressList[i], port);
					debugCB?.Invoke(hostEntry.AddressList[i].ToString());
					_ipv6 = false;
					break;
				}
				if (hostEntry.AddressList[i].AddressFamily == AddressFamily.InterNetworkV6)
				{
					remoteEP = new IPEndPoint(hostEntry.AddressList[i], port);
					debugCB?.Invoke(hostEntry.AddressList[i].ToString());
					_ipv6 = true;
					break;
				}
			}
			eConnectingSuccessed = ehConnectingSuccessed;
			eConnectingFailed = ehConnectingFailed;
			eDisconnected = ehDisconnected;
			// Re-arms the flag so the next Disconnect(false) raises eDisconnected.
			bConnect = true;
			// The send queue gets four times the receive queue size; because of &&, it is left
			// uninitialized when the receive queue fails.
			return (_queue.Initialize(queuesize) && _send_queue.Initialize(queuesize * SEND_QUEUE_SIZE_FACTOR));
		}

		/// <summary>
		/// Needs Initialize first for remoteEP and the family; the handle is returned at once,
		/// before the connect completes.
		/// </summary>
		public IntPtr Connect()
		{
			if (false == _ipv6)
			{
				clientSocket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
				debugCB?.Invoke("_ipv4");
			}
			else
			{
				clientSocket = new Socket(AddressFamily.InterNetworkV6, SocketType.Stream, ProtocolType.Tcp);
				debugCB?.Invoke("_ipv6");
			}
			clientSocket.NoDelay = true;
			AsyncCallback RunWorkerCompleted = new AsyncCallback(bwConnectorRunWorkerCompleted);

			// A new timer per call; its handler closes this socket and reports failure, and the
			// completion callback disposes it.
			m_connectTimer = new System.Timers.Timer(CONNECT_TIMEOUT);
			m_connectTimer.Elapsed += delegate {
				bwConnectorRunWorkerElapsed ( clientSocket, m_connectTimer );
			};

			m_connectTimer.Start();

			clientSocket.BeginConnect(remoteEP, RunWorkerCompleted, clientSocket);
			return clientSocket.Handle;
		}

		/// <summary>
		/// bSelf true marks a caller-initiated close and suppresses eDisconnected; the workers pass
		/// false.
		/// </summary>
		public bool Disconnect(bool bSelf) // 명시적 연결 종료
		{
			// The lock is entered and exited by hand, so every exit path must call Monitor.Exit
			// exactly once.
			Monitor.Enter(lockobj);
			try
			{
				if (true == bConnect)
				{
					if ( false == bSelf )
					{
						eDisconnected(clientSocket.Handle);
					}
				}
			}
			catch (Exception)
			{
				Monitor.Exit(lockobj);
				throw;
			}

			// Cleared so a later call, such as a worker exiting after the caller closed, does not
			// raise eDisconnected again.
			bConnect = false;

			if (null != clientSocket)
			{
				try
				{
					clientSocket.Close();
					// Both worker loops test clientSocket.Connected, not the cancellation flag, so
					// closing the socket is what ends them.
					bwReceiver?.CancelAsync();
					bwSender?.CancelAsync();
				}
				catch (Exception e)
				{
					debugCB?.Invoke(e.Message);
					Monitor.Exit(lockobj);
					eError(e.Message);
					return false;
				}
			}
			Monitor.Exit(lockobj);

			_queue.Clear();
			_send_queue.Clear();
			// Wakes OnSend if it is blocked in WaitOne, so it sees the closed socket and leaves
			// its loop.
			_send_event.Set();

			return true;
		}
		//////////////////////////////////////////////////////////////////////////////
		public bool Send(PacketSend packetsend)
		{
			try
			{
				if (false == Connected)
				{
					return false;
				}
				if (0 < _send_queue.Enqueue(packetsend))
				{
					// The send worker is signalled only when Enqueue returns a positive value.
					_send_event.Set();
				}
			}
			catch (Exception e)
			{
				// An enqueue failure is reported and treated as a lost connection.
				eError(e.Message);
				Disconnect(false);
				return false;
			}
            return true;
		}

		public bool Recv(PacketRecv packetrecv)
		{
			// Only OnReceive fills this queue, so callers poll Recv from their own thread to
			// collect packets.
			return _queue.Dequeue(packetrecv);
		}

		//////////////////////////////////////////////////////////////////////////////
		/// private function
		//////////////////////////////////////////////////////////////////////////////

		/// BackGroundWorker Callback.
		private void bwConnectorDoWork(object sender, System.ComponentModel.DoWorkEventArgs e)
		{
			// Blocking connect followed by worker startup; unlike bwConnectorRunWorkerCompleted,
			// it raises no success or failure event and leaves the timer alone.
			try
			{
					clientSocket.Connect(remoteEP);
				
				// 접속 성공
				networkStream = new NetworkStream(clientSocket);
				
				//sender redecl
				bwReceiver = new BackgroundWorker();
				bwReceiver.WorkerSupportsCancellation = true;
				bwReceiver.DoWork += new System.ComponentModel.DoWorkEventHandler(OnReceive);
				bwReceiver.RunWorkerAsync();

				bwSender = new BackgroundWorker();
				bwSender.WorkerSupportsCancellation = true;
				bwSender.DoWork += new System.ComponentModel.DoWorkEventHandler(OnSend);
				bwSender.RunWorkerAsync();
				
			}
			catch (Exception exp)
			{
				eError(exp.Message);
			}		
		}

		/// <summary>
		/// Runs on a timer thread. It closes the socket and disposes the timer so it fires only
		/// once, then reports failure.
		/// </summary>
		private void bwConnectorRunWorkerElapsed(Socket sock, System.Timers.Timer timer) {
			sock.Close();
			timer.Dispose();
			if (null != eConnectingFailed)
			{
				eConnectingFailed(this);
			}
		}

		private void bwConnectorRunWorkerCompleted(IAsyncResult ar)
		{
			bool	bResult = false;
			try
			{
					// EndConnect rethrows the connect error, which the catch turns into a failure
					// event.
					clientSocket.EndConnect(ar);
					// This stream is shared by both workers: the receiver reads from it and the
					// sender writes to it.
					networkStream = new NetworkStream(clientSocket);
					
					//sender redecl
					bwReceiver = new BackgroundWorker();
					bwReceiver.WorkerSupportsCancellation = true;
					bwReceiver.DoWork += new System.ComponentModel.DoWorkEventHandler(OnReceive);
					bwReceiver.RunWorkerAsync();

					bwSender = new BackgroundWorker();
					bwSender.WorkerSupportsCancellation = true;
					bwSender.DoWork += new System.ComponentModel.DoWorkEventHandler(OnSend);
					bwSender.RunWorkerAsync();
					bResult = true;
			}
			catch (Exception exp)
			{
				bResult = false;
				eError(exp.Message);
			}
			finally
			{
				// Disposed on every path so the timeout cannot fire after the connect has
				// resolved.
				m_connectTimer.Dispose();
			}


			// The events are raised outside the try, so an exception in a handler is not reported
			// as a connect failure.
			if (true == bResult)
			{
				if (null != eConnectingSuccessed)
				{   
					eConnectingSuccessed(this);
				}
			}
			else
			{
				if (null != eConnectingFailed)
				{
					eConnectingFailed(this);
				}
			}
			
		}

		private void OnSend(object sender, System.ComponentModel.DoWorkEventArgs e)
		{
		
			while (true == clientSocket.Connected)
			{
				// Blocks until Send or Disconnect sets the event; the event stays set while data
				// remains, so the loop keeps writing without waiting.
				_send_event.WaitOne();
								if (false == clientSocket.Connected)
				{
					break;
				}
				try
				{
					byte[]		arrData = null;
					int			iOffsetStart;
					int			iSizeToSend;

					bool bResult = _send_queue.FrontData(ref arrData, out iOffsetStart, out iSizeToSend);
					if (false == bResult)
					{
						// Reset comes before a second look at the queue. If Send enqueued between
						// the two checks, the second check finds the data and Set re-arms the
						// event, so no signal is lost.
						_send_event.Reset();
						if (false == _send_queue.FrontData(ref arrData, out iOffsetStart, out iSizeToSend))
						{
							continue;
						}
						_send_event.Set();
					}
					// The write blocks until the bytes are handed to the socket; afterwards
					// exactly iSizeToSend bytes are dequeued.
					networkStream.Write(arrData, iOffsetStart, iSizeToSend);
					networkStream.Flush();
					_send_queue.Dequeue(iSizeToSend);
				}
				catch (Exception exp)
				{
					eError(exp.Message);
					// A write failure counts as a lost connection; bConnect keeps eDisconnected
					// from firing twice.
					Disconnect(false);
					break;
				}
		  }
		}

		// Receive GO!
		unsafe private void OnReceive(object sender, System.ComponentModel.DoWorkEventArgs e)
		{
			while ( true == clientSocket.Connected)
			{		
				bool recvd;
				try
				{
					// Blocks until data arrives and returns false when the read returns zero
					// bytes, which ends the loop.
					recvd = _buffer.recv_data_copy(networkStream);
					if (false == recvd)
					{
						break;
					}
					// Each header is decrypted once, just before its size is read; the flag stays
					// true after a complete packet, so the next header is decrypted as well.
					bool bFirstHeader = true;
					while (Constants.PacketheaderSize <= _buffer.get_used_size())
					{
						byte[] low_buffer = _buffer.get_buffer();
						if (true == bFirstHeader)
						{
							if (false == Header_decrypt(low_buffer))
							{
								break;
							}
						}
						
						fixed (byte *packet = &low_buffer[_buffer.get_read_pos()])
						{
							Packet_HEADER*	p = (Packet_HEADER*) packet;

							if (p->_Header.size < Constants.PacketheaderSize || p->_Header.size > _buffer.get_max_size())
							{
								// A size smaller than a header or larger than the buffer can never
								// be framed; the throw is caught below and ends the connection.
								throw new Exception("invalid packet size");
							}
							// Example: 30 unread bytes and a header size of 40 leave the packet in
							// place for the next read; a size of 20 queues 20 bytes and leaves 10.
							bFirstHeader = (_buffer.get_used_size() >= p->_Header.size)?true:false;
							if (false == bFirstHeader)
							{
								break;
							}
							_queue.Enqueue(low_buffer, _buffer.get_read_pos(), p->_Header.size);
							_buffer.set_read_pos(p->_Header.size);
						}
					}
					// Compaction puts the read position back at 0, so the next read's empty size
					// matches the space after the write position.
					_buffer.arrange();
				}
				catch (Exception exp)
				{
					
					eError(exp.Message);
					if (null != clientSocket && clientSocket.Connected)
					{
						// Errors are reported, the socket is disconnected if still connected, and
						// the loop ends.
						clientSocket.Disconnect(true);
					}
					break;
				}
			}//while
			// Every exit from the loop, including a clean close by the peer, passes through here
			// and raises eDisconnected if it is still armed.
			Disconnect(false);
		}

		// GUI나 외부에서 호출하지 않는다.
		private bool Header_decrypt(byte[] low_buffer)
		{
			int		output_size = 0;

			// The header is decrypted in place at the read position; a failure or a size mismatch
			// throws, and OnReceive's catch handles it.
			if (false == _descrypt.decrypt(low_buffer, _buffer.get_read_pos(), Constants.PacketheaderSize,
											low_buffer, _buffer.get_read_pos(), out output_size) || output_size != Constants.PacketheaderSize)
			{
				throw new Exception("decrypt fail");
			}
			return true;
		}

		static void Default_Error_Handler(string msg)
		{
			Console.WriteLine(msg);
		}

		//////////////////////////////////////////////////////////////////////////////
		/// property
		//////////////////////////////////////////////////////////////////////////////
		public bool Connected
		{
			get
			{
				// True only after Connect has created a socket and that socket reports itself
				// connected.
				return ((null != clientSocket) && clientSocket.Connected);
			}
		}
		/// <summary>
		/// Reads and writes the socket's NoDelay, so true means Nagle's algorithm is off; Connect
		/// must have created the socket first.
		/// </summary>
		public bool Nagle
		{
			get
			{
				return this.clientSocket.NoDelay;
			}
			set
			{
				this.clientSocket.NoDelay = value;
			}
		}

		//////////////////////////////////////////////////////////////////////////////
		/// Delegate declaration
		//////////////////////////////////////////////////////////////////////////////
		public delegate void ConnectingSuccessedEventHandler(object sender);
		public delegate void ConnectingFailedEventHandler(object sender);
		public delegate void DisconnectedEventHandler(object sender);
		public delegate void SystemErrorHandler(string msg);
		public delegate void DebugCallBack(string msg);

		//////////////////////////////////////////////////////////////////////////////
		/// Event declaration
		//////////////////////////////////////////////////////////////////////////////
		private event ConnectingSuccessedEventHandler eConnectingSuccessed;
		private event ConnectingFailedEventHandler eConnectingFailed;
		private event DisconnectedEventHandler eDisconnected;
		private event SystemErrorHandler eError;
		private event DebugCallBack debugCB;		

		//////////////////////////////////////////////////////////////////////////////
		/// private member
		//////////////////////////////////////////////////////////////////////////////
		private Socket clientSocket = null;
		private NetworkStream networkStream = null;
		private BackgroundWorker bwReceiver = null;
		private BackgroundWorker bwSender = null;
		private IPEndPoint remoteEP = null;

		private IDescrypt		_descrypt;
		private CBuffer			_buffer;
		private Queue			_queue;
		private SendQueue		_send_queue;
		/// <summary>
		/// Starts unsignaled, so OnSend blocks until the first Send or Disconnect.
		/// </summary>
		private ManualResetEvent	_send_event = new ManualResetEvent(false);
		private object lockobj = new object();
		/// <summary>
		/// Armed in Initialize and cleared by the first Disconnect, so each connection raises
		/// eDisconnected once at most.
		/// </summary>
		private bool bConnect = true;
		private bool _ipv6 = false;

		System.Timers.Timer m_connectTimer = null;

		public void SetDebugCallBack(DebugCallBack cb) {
			// Receives the resolved address, the chosen family and disconnect error text.
			debugCB = cb;
		}
	}
}
