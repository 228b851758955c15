/*
 * Fixed-size byte array with read and write positions. Reads append at the write position,
 * consumers advance the read position, and arrange moves the unread bytes to the front.
 */
using System;
using System.Net.Sockets;
namespace ClientNetwork
{
	//buffer용으로 사용해야 한다.
	public class CBuffer // 버퍼는 io를 한다.
	{
		protected int _read_pos;
		protected int _write_pos;
		protected byte[] _buffer;
		protected int _max_size;

		public CBuffer(int max_size)
		{
			_max_size		= max_size;
			_read_pos		= 0;
			_write_pos		= 0;
			_buffer			= new byte[max_size];
		}

		public virtual bool recv_data_copy(NetworkStream networkStream)
		{
			int		recv = networkStream.Read(get_buffer(), get_write_pos(), get_emtpy_size());

			if ( 0 == recv )
			{
				return false;
			}
			set_write_pos(recv);
			return true;
		}

		public byte[] get_buffer()
		{
			return _buffer;
		}
		public int get_read_pos()
		{
			return _read_pos;
		}
		public int get_write_pos()
		{
			return _write_pos;
		}

		/// <summary>
		/// Advances by add_pos rather than setting an absolute position; set_write_pos works the
		/// same way.
		/// </summary>
		public void set_read_pos(int add_pos)
		{
			_read_pos += add_pos;
		}

		public void set_write_pos(int add_pos)
		{
			_write_pos += add_pos;
		}

		public int get_max_size()
		{
			return _max_size;
		}

		/// <summary>
		/// Counts everything but unread bytes, so it matches the space after the write position
		/// only when the read position is 0, as it is after arrange.
		/// </summary>
		public int get_emtpy_size()
		{
			return _max_size - get_used_size();
		}

		public int get_used_size()
		{
			return _write_pos - _read_pos;
		}

		/// <summary>
		/// Example: read 30, write 45 copies 15 bytes to offset 0 and leaves read 0, write 15; with
		/// nothing unread, both positions reset to 0.
		/// </summary>
		public void arrange()
		{
			int			move_size = get_used_size();
            if (0 >= move_size)
			{
				_write_pos = _read_pos = 0;
				return;
			}
			System.Buffer.BlockCopy(_buffer, _read_pos, _buffer, 0, move_size);
			_read_pos		= 0;
			_write_pos = move_size;
		}
	}
}
