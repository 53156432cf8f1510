// Stand-in for the RpXmlApi CSTA XML server and client. They speak CSTA XML over TCP: each message
// is an 8-byte header (two zero bytes, the total length as two bytes big-endian, a four-digit
// ASCII invoke id) and one UTF-8 XML document whose root element names the message class, in the
// ECMA-323 default namespace. The server binds to loopback.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Xml;
using System.Xml.Serialization;
using RpXmlApi.XmlApiCommon;

namespace RpXmlApi
{
	public class XmlApiServer
	{
		public const string Namespace = "http://www.ecma-international.org/standards/ecma-323/csta/ed3";
		/// <summary>The invoke id that events carry.</summary>
		public const string EventInvokeID = "9999";

		#region Delegates
		public delegate void AnswerCallEventEventHandler(AnswerCall msg, string clientID);
		public delegate void AssociateDataEventEventHandler(AssociateData msg, string clientID);
		public delegate void ClearConnectionEventEventHandler(ClearConnection msg, string clientID);
		public delegate void ClientAddedEventEventHandler(string clientID);
		public delegate void ClientRemovedEventEventHandler(string clientID);
		public delegate void DeflectCallEventEventHandler(DeflectCall msg, string clientID);
		public delegate void DeleteMessageEventEventHandler(DeleteMessage msg, string clientID);
		public delegate void DialDigitsEventEventHandler(DialDigits msg, string clientID);
		public delegate void ErrorEventEventHandler(ERRORS err);
		public delegate void HoldCallEventEventHandler(HoldCall msg, string clientID);
		public delegate void LogEventEventHandler(string s);
		public delegate void MakeCallEventEventHandler(MakeCall msg, string clientID);
		public delegate void MonitorStartEventEventHandler(MonitorStart msg, string clientID);
		public delegate void MonitorStopEventEventHandler(MonitorStop msg, string clientID);
		public delegate void PlayMessageEventEventHandler(PlayMessage msg, string clientID);
		public delegate void ReceiveUserInformationEventEventHandler(CallInformationEvent msg);
		public delegate void RecordMessageEventEventHandler(RecordMessage msg, string clientID);
		public delegate void ResumeRecordingEventEventHandler(ResumeRecording msg, string clientID);
		public delegate void RetrieveCallEventEventHandler(RetrieveCall msg, string clientID);
		public delegate void SendUserInformationEventEventHandler(SendUserInformation msg, string clientID);
		public delegate void ShutdownEventEventHandler();
		public delegate void SingleStepConferenceCallEventEventHandler(SingleStepConferenceCall msg, string clientID);
		public delegate void SingleStepTransferCallEventEventHandler(SingleStepTransferCall msg, string clientID);
		public delegate void SuspendRecordingEventEventHandler(SuspendRecording msg, string clientID);
		#endregion

		#region Events
		// A request raises the event named after its root element with "Event" added.
		public event AnswerCallEventEventHandler AnswerCallEvent;
		public event AssociateDataEventEventHandler AssociateDataEvent;
		public event ClearConnectionEventEventHandler ClearConnectionEvent;
		public event ClientAddedEventEventHandler ClientAddedEvent;
		public event ClientRemovedEventEventHandler ClientRemovedEvent;
		public event DeflectCallEventEventHandler DeflectCallEvent;
		public event DeleteMessageEventEventHandler DeleteMessageEvent;
		public event DialDigitsEventEventHandler DialDigitsEvent;
		public event ErrorEventEventHandler ErrorEvent;
		public event HoldCallEventEventHandler HoldCallEvent;
		public event LogEventEventHandler LogEvent;
		public event MakeCallEventEventHandler MakeCallEvent;
		public event MonitorStartEventEventHandler MonitorStartEvent;
		public event MonitorStopEventEventHandler MonitorStopEvent;
		public event PlayMessageEventEventHandler PlayMessageEvent;
		public event ReceiveUserInformationEventEventHandler ReceiveUserInformationEvent;
		public event RecordMessageEventEventHandler RecordMessageEvent;
		public event ResumeRecordingEventEventHandler ResumeRecordingEvent;
		public event RetrieveCallEventEventHandler RetrieveCallEvent;
		public event SendUserInformationEventEventHandler SendUserInformationEvent;
		public event ShutdownEventEventHandler ShutdownEvent;
		public event SingleStepConferenceCallEventEventHandler SingleStepConferenceCallEvent;
		public event SingleStepTransferCallEventEventHandler SingleStepTransferCallEvent;
		public event SuspendRecordingEventEventHandler SuspendRecordingEvent;
		#endregion

		private static readonly Dictionary<Type, XmlSerializer> s_serializers = new Dictionary<Type, XmlSerializer>();
		private readonly TcpListener m_listener;
		private readonly Dictionary<string, Connection> m_clients = new Dictionary<string, Connection>();
		private int m_lastID;

		private class Connection
		{
			public TcpClient Client;
			public string LastInvokeID = EventInvokeID;
		}

		/// <summary>Listens on the port; 0 takes a free one.</summary>
		public XmlApiServer(int port)
		{
			try
			{
				m_listener = new TcpListener(IPAddress.Loopback, port);
				m_listener.Start();
				Port = ((IPEndPoint)m_listener.LocalEndpoint).Port;
				IsOnline = true;
				new Thread(AcceptProc) { IsBackground = true, Name = "XmlApiServerAccept" }.Start();
			}
			catch (Exception x)
			{
				LastError = x.Message;
			}
		}

		public bool IsOnline { get; private set; }
		public int Port { get; private set; }
		public string LastError { get; private set; }

		/// <summary>Writes the message framed to the client: an event with 9999, any other message
		/// with the invoke id of the client's last request.</summary>
		public void SendMsg(object msg, string clientID)
		{
			Connection con;
			lock (m_clients)
				m_clients.TryGetValue(clientID, out con);
			if (con == null)
			{
				LogEvent?.Invoke("SendMsg: no client " + clientID);
				return;
			}
			try
			{
				string id = msg.GetType().Name.EndsWith("Event") ? EventInvokeID : con.LastInvokeID;
				lock (con)
					WriteMessage(con.Client.GetStream(), msg, id);
			}
			catch (Exception x)
			{
				LogEvent?.Invoke("SendMsg to " + clientID + " failed: " + x.Message);
			}
		}

		public void Shutdown()
		{
			IsOnline = false;
			try
			{
				m_listener?.Stop();
			}
			catch (Exception)
			{
			}
			lock (m_clients)
			{
				foreach (Connection con in m_clients.Values)
					con.Client.Close();
			}
			ShutdownEvent?.Invoke();
		}

		private void AcceptProc()
		{
			while (IsOnline)
			{
				try
				{
					Connection con = new Connection { Client = m_listener.AcceptTcpClient() };
					string id = Interlocked.Increment(ref m_lastID).ToString();
					lock (m_clients)
						m_clients[id] = con;
					ClientAddedEvent?.Invoke(id);
					new Thread(() => ReadProc(id, con)) { IsBackground = true, Name = "XmlApiServerClient" + id }.Start();
				}
				catch (Exception x)
				{
					if (IsOnline)
						LogEvent?.Invoke("Accept failed: " + x.Message);
				}
			}
		}

		private void ReadProc(string id, Connection con)
		{
			try
			{
				string invokeID;
				string xml;
				while ((xml = ReadMessage(con.Client.GetStream(), out invokeID)) != null)
				{
					con.LastInvokeID = invokeID;
					Dispatch(xml, id);
				}
			}
			catch (Exception x)
			{
				LogEvent?.Invoke("Client " + id + " read failed: " + x.Message);
			}
			lock (m_clients)
				m_clients.Remove(id);
			con.Client.Close();
			ClientRemovedEvent?.Invoke(id);
		}

		/// <summary>Builds the message its root element names and raises the matching event.</summary>
		private void Dispatch(string xml, string clientID)
		{
			object msg;
			try
			{
				msg = ReadXml(xml);
			}
			catch (Exception x)
			{
				LogEvent?.Invoke("Cannot read message from " + clientID + ": " + x.Message);
				ErrorEvent?.Invoke(ERRORS.InvalidMessage);
				return;
			}
			if (msg == null)
			{
				LogEvent?.Invoke("Unknown message from " + clientID + ": " + xml);
				ErrorEvent?.Invoke(ERRORS.UnknownMessage);
				return;
			}
			if (msg is CallInformationEvent)
			{
				ReceiveUserInformationEvent?.Invoke((CallInformationEvent)msg);
				return;
			}
			FieldInfo field = typeof(XmlApiServer).GetField(msg.GetType().Name + "Event", BindingFlags.Instance | BindingFlags.NonPublic);
			Delegate handler = field == null ? null : field.GetValue(this) as Delegate;
			if (handler == null)
			{
				LogEvent?.Invoke("No handler for " + msg.GetType().Name + " from " + clientID);
				return;
			}
			try
			{
				handler.DynamicInvoke(msg, clientID);
			}
			catch (TargetInvocationException x)
			{
				LogEvent?.Invoke(msg.GetType().Name + " handler failed: " + x.InnerException.Message);
			}
		}

		#region Wire format
		private static XmlSerializer SerializerFor(Type type)
		{
			lock (s_serializers)
			{
				XmlSerializer xs;
				if (!s_serializers.TryGetValue(type, out xs))
					s_serializers[type] = xs = new XmlSerializer(type, Namespace);
				return xs;
			}
		}

		/// <summary>The message of the XmlApiCommon class that the root element names, or null
		/// when no class has that name.</summary>
		public static object ReadXml(string xml)
		{
			XmlDocument doc = new XmlDocument();
			doc.LoadXml(xml);
			Type type = typeof(CSTAErrorCode).Assembly.GetType(typeof(CSTAErrorCode).Namespace + "." + doc.DocumentElement.LocalName);
			if (type == null)
				return null;
			using (XmlNodeReader reader = new XmlNodeReader(doc))
				return SerializerFor(type).Deserialize(reader);
		}

		/// <summary>Writes one framed message.</summary>
		public static void WriteMessage(Stream stream, object msg, string invokeID)
		{
			MemoryStream body = new MemoryStream();
			using (XmlWriter writer = XmlWriter.Create(body, new XmlWriterSettings { Encoding = new UTF8Encoding(false) }))
				SerializerFor(msg.GetType()).Serialize(writer, msg);
			int length = 8 + (int)body.Length;
			byte[] frame = new byte[length];
			frame[2] = (byte)(length >> 8);
			frame[3] = (byte)length;
			Encoding.ASCII.GetBytes(invokeID.PadLeft(4, '0'), 0, 4, frame, 4);
			body.ToArray().CopyTo(frame, 8);
			stream.Write(frame, 0, length);
		}

		/// <summary>Reads one framed message's XML, or null at the end of the stream.</summary>
		public static string ReadMessage(Stream stream, out string invokeID)
		{
			invokeID = null;
			byte[] header = ReadExactly(stream, 8);
			if (header == null)
				return null;
			invokeID = Encoding.ASCII.GetString(header, 4, 4);
			byte[] body = ReadExactly(stream, ((header[2] << 8) | header[3]) - 8);
			return body == null ? null : Encoding.UTF8.GetString(body);
		}

		private static byte[] ReadExactly(Stream stream, int count)
		{
			byte[] buf = new byte[Math.Max(count, 0)];
			for (int done = 0, n; done < buf.Length; done += n)
			{
				if ((n = stream.Read(buf, done, buf.Length - done)) <= 0)
					return null;
			}
			return buf;
		}
		#endregion
	}

	/// <summary>A connection to a peer's XmlApiServer, to hand it user information.</summary>
	public class XmlApiClient
	{
		private TcpClient m_client;

		public XmlApiClient(string host, int port)
		{
			try
			{
				m_client = new TcpClient(host, port);
			}
			catch (Exception)
			{
				m_client = null;
			}
		}

		public bool Connected
		{
			get { return m_client != null && m_client.Connected; }
		}

		/// <summary>Sends the peer a CallInformationEvent for the device with the user data;
		/// answers whether it went.</summary>
		public bool SendCallInformation(string deviceID, string item)
		{
			try
			{
				CallInformationEvent cie = new CallInformationEvent();
				cie.device.deviceIdentifier = deviceID;
				cie.userData.Item = item;
				XmlApiServer.WriteMessage(m_client.GetStream(), cie, XmlApiServer.EventInvokeID);
				return true;
			}
			catch (Exception)
			{
				return false;
			}
		}

		public void Shutdown()
		{
			if (m_client != null)
				m_client.Close();
			m_client = null;
		}
	}
}
