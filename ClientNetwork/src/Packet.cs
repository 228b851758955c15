using System.Runtime.InteropServices;

namespace ClientNetwork
{
	[StructLayout(LayoutKind.Sequential, Pack = 1)]
	public struct HEADER
	{
		public ushort size;		// whole packet, header included
		public ushort protocol;
	}

	/// <summary>
	///  packet header template(key : 4byte, crc : 4byte, HEADER), read through a pointer at a packet's start
	/// </summary>
	[StructLayout(LayoutKind.Sequential, Pack = 1)]
	public struct Packet_HEADER
	{
		public uint key;
		public int crc;
		public HEADER _Header;
	}

	// one whole packet : header and payload
	public class Packet
	{
		protected byte[] _buffer = new byte[Constants.MaxpacketSize];
		protected int _size;

		public byte[] get_buffer()
		{
			return _buffer;
		}
		public int get_size()
		{
			return _size;
		}
		unsafe public ushort get_protocol()
		{
			fixed (byte* packet = _buffer)
			{
				return ((Packet_HEADER*)packet)->_Header.protocol;
			}
		}
		internal void set_data(byte[] packet)
		{
			System.Buffer.BlockCopy(packet, 0, _buffer, 0, packet.Length);
			_size = packet.Length;
		}
	}

	public class PacketRecv : Packet
	{
	}

	public class PacketSend : Packet
	{
		unsafe public PacketSend(ushort protocol)
		{
			_size = Constants.PacketheaderSize;
			fixed (byte* packet = _buffer)
			{
				((Packet_HEADER*)packet)->_Header.size = (ushort)_size;
				((Packet_HEADER*)packet)->_Header.protocol = protocol;
			}
		}
		// appends payload bytes; false when the packet would pass MaxpacketSize
		unsafe public bool append(byte[] data, int offset, int size)
		{
			if (_size + size > Constants.MaxpacketSize)
			{
				return false;
			}
			System.Buffer.BlockCopy(data, offset, _buffer, _size, size);
			_size += size;
			fixed (byte* packet = _buffer)
			{
				((Packet_HEADER*)packet)->_Header.size = (ushort)_size;
			}
			return true;
		}
	}
}
