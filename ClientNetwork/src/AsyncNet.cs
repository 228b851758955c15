/*
 * Holds a fixed array of AsyncSession objects built by Init, each given its array index.
 * SetSessionInfo and GetSession address sessions by that index, so Init must run before either,
 * and an index outside 0 to count-1 throws.
 */
namespace ClientNetwork
{
	public class AsyncNet
	{
		
		AsyncSession[] m_kAsyncSession = null;
		int			   m_iSessionCount = 0;

		public void Init(int iSessionCount)
		{
			m_iSessionCount		= iSessionCount;
			m_kAsyncSession		= new AsyncSession[m_iSessionCount];
			for ( int i = 0; i < m_iSessionCount; i++ )
			{
				m_kAsyncSession[i] = new AsyncSession(i);
			}
		}
		public int GetSessionCount()
		{
			return m_iSessionCount;
		}
		public void SetSessionInfo(int iSessionIndex, int iQueuesize, PacketParser parserFuncPtr, ClosedSession closedsessionFuncPtr)
		{
			m_kAsyncSession[iSessionIndex].Init(iQueuesize, parserFuncPtr, closedsessionFuncPtr);
		}
		public AsyncSession GetSession(int iSessionIndex)
		{
			return m_kAsyncSession[iSessionIndex];
		}
	}
}
