namespace ClientNetwork
{
	// returns false to close the session that received the packet.
	public delegate bool PacketParser(PacketRecv packetrecv, AsyncSession session);
	public delegate void ClosedSession(AsyncSession session);
}
