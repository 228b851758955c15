/*
 * Packet size limits shared by both clients' buffers and framing code.
 */
using System.Runtime.InteropServices;

namespace ClientNetwork
{
	public static class Constants
	{
		public const int MaxpacketSize = 65535;
		public static readonly int PacketheaderSize = Marshal.SizeOf(typeof (Packet_HEADER));
	}
}
