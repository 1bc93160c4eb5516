/*
 * Runs one network exchange on a background task and hands any reply to a callback afterwards. A
 * request built from a prepared buffer writes that buffer and sends it, then keeps the socket's
 * buffer as the result if Receive returns more than zero. A request built from a command list
 * writes every command and sends without reading a reply, so its callback gets null.
 * ResultOperation reads the result field that Execute sets, so it belongs after Execute's task has
 * finished. Requests are ordered by Priority through CompareTo.
 */
using SolbeTec.GMDebug.Networking;
using SolbeTec.GMDebug.Utils;
using System;
using System.Collections.Generic;
using SolbeTec.FileAPI;
using System.Threading.Tasks;

namespace SolbeTec.GMDebug
{
	class DataRequestOp : IAsyncRequest
	{
		public delegate void ResultCallback(DataBuffer _resultBuffer);

		private ResultCallback m_resultCB;
		private SocketBase m_comms;
		private DataBuffer m_sendBuffer;
		private DataBuffer m_resultBuffer;
		private List<NetCommand> m_cmdList;

		public int Priority { get; set; }

		public DataRequestOp(SocketBase _socket, DataBuffer _sendBuffer, ResultCallback _resultCB)
		{		
			//store buffers
			m_comms = _socket;
			m_sendBuffer = _sendBuffer;
			m_resultBuffer = null;
			m_resultCB = _resultCB;
		}

		public DataRequestOp(SocketBase _socket, List<NetCommand> _cmdList, ResultCallback _resultCB)
		{
			m_comms = _socket;
			m_resultCB = _resultCB;
			m_resultBuffer = null;
			m_sendBuffer = null;
			// Copies the list so later changes to the caller's list do not alter what Execute
			// writes.
			m_cmdList = new List<NetCommand>(_cmdList);
		}

		public Task Execute()
		{
			return Task.Run(()=>
			{
				if (m_sendBuffer != null)
				{
					m_comms.WriteBuffer(m_sendBuffer, m_sendBuffer.Tell);
					m_comms.Send();
					// If Receive returns zero or less, the result stays null and the callback
					// receives null.
					if (m_comms.Receive(5000) > 0)
						m_resultBuffer = m_comms.Buff;
				}
				else
				{
					for(int i = 0; i < m_cmdList.Count; ++i)
					{
						var cmd = m_cmdList[i];
						if (cmd.SendBuffer != null)
							m_comms.WriteBuffer(cmd.SendBuffer, cmd.SendBuffer.Tell);
						else
							m_comms.WriteCommand(cmd.Command, cmd.Args);
					}
					
					m_comms.Send();
				}
			});			
		}

		public int CompareTo(IAsyncRequest other)
		{
			// A null other returns 1, so this request compares as greater than it.
			if (other !=  null)
				return Priority.CompareTo(other.Priority);
			else
				return 1;
		}

		public void ResultOperation()
		{
			if (m_resultCB != null)
				m_resultCB(m_resultBuffer);
		}

		#region IDisposable Support

		private bool disposed = false;
		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		protected virtual void Dispose(bool disposing)
		{
			if (!disposed)
			{
				disposed = true;
			}
		}

		~DataRequestOp()
		{
			Dispose();
		}
		#endregion 
	}
}
