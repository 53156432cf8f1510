// Stand-in for the NDde DDE client, which is not served here; DDE needs Windows. A conversation
// reaches a server registered in this process under the same service and topic.
using System;
using System.Collections.Generic;

namespace NDde.Client
{
	public class DdeAdviseEventArgs : EventArgs
	{
	}

	public class DdeDisconnectedEventArgs : EventArgs
	{
	}

	public class DdeClient
	{
		private static readonly Dictionary<string, Action<string>> s_servers = new Dictionary<string, Action<string>>();
		private readonly string m_key;
		private Action<string> m_server;

		public event EventHandler<DdeAdviseEventArgs> Advise;
		public event EventHandler<DdeDisconnectedEventArgs> Disconnected;

		public DdeClient(string service, string topic)
		{
			m_key = service + "|" + topic;
		}

		/// <summary>Registers the server that executes the commands sent to the service and topic;
		/// null removes it.</summary>
		public static void Register(string service, string topic, Action<string> server)
		{
			lock (s_servers)
			{
				if (server == null)
					s_servers.Remove(service + "|" + topic);
				else
					s_servers[service + "|" + topic] = server;
			}
		}

		public bool IsConnected
		{
			get { return m_server != null; }
		}

		/// <summary>Fails, as a DDE client does, when no server has the service and topic.</summary>
		public void Connect()
		{
			lock (s_servers)
			{
				if (!s_servers.TryGetValue(m_key, out m_server))
					throw new InvalidOperationException("The client failed to connect to " + m_key);
			}
		}

		public void Disconnect()
		{
			m_server = null;
			Disconnected?.Invoke(this, new DdeDisconnectedEventArgs());
		}

		public void Execute(string command, int timeout)
		{
			if (m_server == null)
				throw new InvalidOperationException("The client is not connected");
			m_server(command);
		}
	}
}
