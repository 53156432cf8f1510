/*
 * Connects the host's call control (the ICrmConnector owner) to external CRM clients in one of two
 * modes: a legacy single-client TCP socket that exchanges small XML messages, or a CSTA-style
 * XmlApiServer with many clients. CallStateChanged, RemoveCall and DeviceChange only queue
 * DevEventArgs. The background thread running EventProc drains that queue in order and routes call
 * states to CstaCallState or CrmCallState depending on the mode. Commands come in through
 * rxDelegate/ParseMessage or through XmlApiServer events, act on the owner, and reply with a
 * response or a CSTA error code. evtLock serialises changes to the monitor table and the per-call
 * tracking lists. Initialize must run before anything is sent or received, and Shutdown stops the
 * threads, sockets and server.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Xml;
using System.IO;
using System.Text;
using System.Threading;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using Microsoft.Win32;
using RPApi;
using CtiClientCommon;
using WaveLib;
using RpXmlApi;
using RpXmlApi.XmlApiCommon;
using Localization;

using System.Windows.Forms;
using System.Diagnostics;

using TorvoTix.UdpEvent;

namespace CrmIntegration
{
	public class CRMMapper : ContactMapper
	{
		/// <summary>
		/// Per-user registry key. The LocalPort setter always writes the listen port here, and the
		/// getter reads it only when no INI file exists.
		/// </summary>
		private const string KEY_NAME = @"Software\VB and VBA Program Settings\DtermAssistant\CRMPlugin";
		private const string PORT_NAME = "Port";
		private const string POP_RINGING = "PopRinging";
		private const string POP_ANSWER = "PopAnswer";
		private const string POP_ALL = "PopAllCalls";
		private const string ENHANCED_CRM = "EnhancedCrm";
		private const string SETTINGS_SECTION = "Settings";
		/// <summary>
		/// INI file in LogUtil.WorkingFolder. SyncSettings writes it, and the LocalPort getter
		/// prefers it over the registry.
		/// </summary>
		private const string INI_NAME = "OpenAPI.ini";

		/// <summary>
		/// Fallback listen port, used when neither the INI file nor the registry yields a parsable
		/// number.
		/// </summary>
		public const int DEFAULT_PORT = 20864;

		/// <summary>
		/// Root element of every message written to the legacy socket. RCV_ROOT_TAG is the root
		/// that rxDelegate uses to cut complete messages out of the incoming byte stream.
		/// </summary>
		const string ROOT_TAG = "KTSToCRMMessage";
		const string RCV_ROOT_TAG = "CRMMessageToKTS";
		const string EXT_TAG = "extension_number";
		const string TRUNK_TAG = "TrunkNumber";
		const string CALLID_TAG = "CallerID";
		const string CALLNAME_TAG = "CallerName";
		const string STATUS_TAG = "Status";
		const string CALLSTATUS_TAG = "CallStatus";
		const string TIME_TAG = "ChangeTime";
		const string MISC_TAG = "Misc";
		const string TYPE_TAG = "type";
		/// <summary>
		/// Incoming legacy command element names, matched case-insensitively in ParseMessage.
		/// DIAL_TAG also serves as the element name of outbound dial status replies.
		/// </summary>
		const string DIAL_TAG = "DIALOUT";
		const string DROP_TAG = "HANGUP";

		/// <summary>
		/// Values for the Status element of legacy outbound replies. m_dialList remembers the last
		/// one sent for each dialled number, so a status is not repeated.
		/// </summary>
		const string STATUS_RECEIVED = "RECEIVED";
		const string STATUS_OFFERING = "OFFERING";
		const string STATUS_ANSWERED = "ANSWERED";
		const string STATUS_DISCONNECTED = "DISCONNECTED";
		const string STATUS_BUSY = "BUSY";
		const string STATUS_FAIL = "FAIL";

		/// <summary>
		/// CallStatus values reported by CrmCallState for inbound calls in legacy mode.
		/// </summary>
		const string EXT_RINGING = "INCOMINGExternalCall";
		const string INT_RINGING = "INCOMINGInternalCall";
		const string ANSWER = "ANSWER";
		const string DISCONNECTED = "DISCONNECT";
		const string HOLD = "HOLD";
		const string TRANSFER = "TRANSFER";
		
		/// <summary>
		/// Process-wide cache of the listen port. Any value of zero or below makes the LocalPort
		/// getter reload it from the INI file or the registry.
		/// </summary>
		private static int localPort = -1;	//	ini file and registry lookups are really slow...
		
		/// <summary>
		/// Fixed value returned by ProviderNumber.
		/// </summary>
		private int m_num = 999;
		private ICrmConnector m_owner;
		private CallEntryList m_entryList;
		private TcpListener m_sock;
		private TcpClient m_client;
		/// <summary>
		/// Extension reported in legacy call status messages. SendCallStatus refills it from the
		/// owner whenever it is empty.
		/// </summary>
		private string myExtension = string.Empty;
		private Thread receiver;
		/// <summary>
		/// Receive buffer for the legacy socket, read up to 1024 bytes at a time. A message longer
		/// than one read is rebuilt across reads in rxDelegate.
		/// </summary>
		private byte[] buf = new byte[1024];
		/// <summary>
		/// Destinations requested by the legacy DIALOUT command. Each key is a dialled number and
		/// each value is the last status sent for it. CrmCallState matches outbound calls against
		/// the keys.
		/// </summary>
		private NameValueCollection m_dialList = new NameValueCollection();

		private bool useCsta;
		private XmlApiServer m_cstaServer;
		private int m_port = DEFAULT_PORT;
		/// <summary>
		/// Active CSTA monitors. Each key is the client ID, which is also used as the monitor
		/// cross-reference ID. Each value is the monitored device number. Every broadcast iterates
		/// over the keys.
		/// </summary>
		private NameValueCollection m_monitors = new NameValueCollection();
		/// <summary>
		/// Client whose MakeCall request is still waiting for its MakeCallResponse. OnMakeCall sets
		/// it, and CstaCallState clears it when the first new outbound call is seen. Only one
		/// client can be pending at a time.
		/// </summary>
		private string m_makeCallClient = string.Empty;
		/// <summary>
		/// Calls seen by CstaCallState. SendCallStates replays these to a new monitor. A call
		/// leaves this list when it reaches Idle or when OnDeleteCall handles its release.
		/// </summary>
		private CallDescriptorList m_calls = new CallDescriptorList();
		/// <summary>
		/// Monitor status that CstaCallState compares with the status derived from each call state.
		/// When the two differ, a device change is queued.
		/// </summary>
		private MONITOR_STATUS m_lastStatus = MONITOR_STATUS.Idle;

		/// <summary>
		/// The dispatch thread runs EventProc. evtSignal wakes it whenever QueueEvent appends to
		/// evtList, which is a FIFO of DevEventArgs.
		/// </summary>
		internal Thread evtDispatch;
		internal AutoResetEvent evtSignal = new AutoResetEvent(false);
		internal ArrayList evtList = ArrayList.Synchronized(new ArrayList());
		internal object evtLock = new object();
		/// <summary>
		/// Handle of a call held pending transfer, or 0 for none. While it is set, that call's
		/// later disconnect is reported as a TransferredEvent instead of a ConnectionClearedEvent.
		/// </summary>
		internal int m_pendTransfer;
		/// <summary>
		/// Last state reported to monitors for each call handle. CstaCallState uses it to drop
		/// repeated states and to rewrite out-of-order ones.
		/// </summary>
		internal Dictionary<int, CallStates> m_prevStateList = new System.Collections.Generic.Dictionary<int, CallStates>();
		/// <summary>
		/// Tracks whether playback is open, from the owner's playback opened/closed events.
		/// OnPlayMessageEvent refuses a new play request while this flag and the owner's
		/// PlaybackInProgress are both true.
		/// </summary>
		internal bool m_playing;
		/// <summary>
		/// Computed once in the constructor. Almost every CSTA handler and notifier returns early
		/// or only logs when this is false.
		/// </summary>
		private bool m_licensed;
		/// <summary>
		/// Offering calls waiting for a caller or called ID. When OnCallState or OnDeleteCall
		/// removes a call from this list, the wait procedure's later report for that call is
		/// cancelled.
		/// </summary>
		private CallDescriptorList m_pendingID = new CallDescriptorList();
		/// <summary>
		/// Milliseconds that WaitForCalledIdProc polls for a called ID. It can be overridden from
		/// config.ini in the constructor.
		/// </summary>
		private int m_dnisDelay = 1000;

		/// <summary>
		/// Takes its port from LocalPort, which may read the INI file or the registry on first use.
		/// </summary>
		public CRMMapper(ICrmConnector owner, bool csta) : this(owner,csta,LocalPort)
		{}

		public CRMMapper(ICrmConnector owner, bool csta, int port)
		{
			// Assigned before the try block, so the finalizer can still detach handlers if a later
			// step throws.
			m_owner = owner;
			try
			{				
				useCsta = csta;
				myExtension = m_owner.CurrentExtension;
				m_port = port;
				// Also persists the port to the registry through the static setter.
				LocalPort = port;
				// API access is granted by the Api license bit, or unconditionally when the owner
				// reports IsJapan.
				m_licensed = ((m_owner.CurrentLicense & LicenseOption.Api) != 0) || m_owner.IsJapan;

				m_owner.OnPlaybackOpened += new PlaybackChanged(OnPlaybackOpened);
				m_owner.OnPlaybackClosed += new PlaybackChanged(OnPlaybackClosed);
				m_owner.OnRecordingPause += new RecordingStateChanged(OnRecordingPause);
				m_owner.OnRecordingResume += new RecordingStateChanged(OnRecordingResume);
				m_owner.OnRecordingSaved += new RecordingSaved(OnRecordingSaved);
				m_owner.OnRecordingStart += new RecordingStateChanged(OnRecordingStart);
				m_owner.OnRecordingStop += new RecordingStateChanged(OnRecordingStop);
				CallLog log = m_owner.CallLog;
				if(log != null)
				{
					log.EntryRemoved += new CallLog.EntryRemovedEvent(OnCallLogEntryRemoved);
					log.EntryAdded += new CallLog.EntryAddedEvent(OnCallLogEntryAdded);
				}
				// Writes the current port and screen-pop flags to the INI file.
				SyncSettings();	
				// Looks for config.ini in the folder of the process's entry assembly.
				Assembly entry = Assembly.GetEntryAssembly();
				string iPath = entry.Location;
				FileInfo fi = new FileInfo(iPath);
				string cPath = Path.Combine(fi.DirectoryName,"config.ini");
				if(File.Exists(cPath))
				{
					IniFile ini = new IniFile(cPath);
					m_dnisDelay = ini.ReadInteger("TelephonyOptions","DNISDelay",1000);
					// Values below 100 are taken as seconds. For example, DNISDelay=2 becomes 2000
					// ms, while 1500 stays 1500 ms. A value of 0 stays 0, so WaitForCalledIdProc
					// does not wait at all.
					if(m_dnisDelay < 100)
						m_dnisDelay *= 1000;	//	was in seconds instead of msec
					LogUtil.Log("CrmMapper Set DNIS Delay = {0}",m_dnisDelay);
				}
			}
			catch(Exception x)
			{
				// A failure at any step is logged and skips the remaining steps, such as handler
				// hookup, INI sync or the DNIS delay. The object is still constructed.
				LogUtil.Log("CrmMapper.CrmMapper Error: {0}", x.Message);
			}
		}
		/// <summary>
		/// The finalizer stops the threads and sockets, then detaches the playback and recording
		/// handlers that the constructor attached to the owner.
		/// </summary>
		~CRMMapper()
		{
			Shutdown();
			try
			{
				if(m_owner != null)
				{
					m_owner.OnPlaybackOpened -= new PlaybackChanged(OnPlaybackOpened);
					m_owner.OnPlaybackClosed -= new PlaybackChanged(OnPlaybackClosed);
					m_owner.OnRecordingPause -= new RecordingStateChanged(OnRecordingPause);
					m_owner.OnRecordingResume -= new RecordingStateChanged(OnRecordingResume);
					m_owner.OnRecordingStart -= new RecordingStateChanged(OnRecordingStart);
					m_owner.OnRecordingStop -= new RecordingStateChanged(OnRecordingStop);
				}
			}
			catch
			{}
		}

		#region Remote Control Interface				
		/// <summary>
		/// Returns the plugin name
		/// </summary>
		public string Name 
		{
			get {return @"CRM Socket Integration";}
		}

		/// <summary>
		/// Get/Set the local port
		/// </summary>
		public static int LocalPort
		{
			// Updates the process-wide cache and writes it to the registry as a string. A registry
			// failure is logged and the cached value is kept.
			set
			{
				localPort = value;
				try
				{
					// save port to registry
					RegistryKey rk = Registry.CurrentUser.CreateSubKey(KEY_NAME);
					// CreateSubKey opens the key or creates it if it does not exist.
					if(rk != null)
					{
						rk.SetValue(PORT_NAME,localPort.ToString());
						rk.Close();
					}	
				}
				catch(Exception x)
				{
					LogUtil.Log("CrmMapper.SetLocalPort Error: {0}", x.Message);
				}
			}
			// Loads lazily when the cache is zero or below. An existing INI file wins even if it
			// lacks a Port entry, and in that case the registry is never consulted. For example,
			// if the INI file says Port=21000, the getter returns 21000 and the setter also copies
			// it into the registry.
			get
			{
				try
				{
					if(localPort <= 0)
					{
						// check for local ini first
						localPort = DEFAULT_PORT;
						// localPort has just been set to DEFAULT_PORT, so a failure below still
						// returns a usable port, and the cache is no longer zero or below, so the
						// lookup is not retried.
						RegistryKey rk;
						string ini = Path.Combine(LogUtil.WorkingFolder, INI_NAME);
						string name = DEFAULT_PORT.ToString();
						if(File.Exists(ini))
						{
							IniFile ifile = new IniFile(ini);
							name = ifile.ReadString(SETTINGS_SECTION, PORT_NAME);
						}
						else
						{
							// hit the registry
							rk = Registry.CurrentUser.OpenSubKey(KEY_NAME, false);
							if(rk != null)
							{
								// Passing the default string to GetValue means a missing value
								// yields the default port rather than null.
								object obj = rk.GetValue(PORT_NAME,name);
								rk.Close();
								if(obj != null)
									name = obj.ToString();
							}
						}
						// set the port
						if(!string.IsNullOrEmpty(name))
						{
							int iPort = DEFAULT_PORT;
							// Goes through the setter, so a value read from the INI file is
							// mirrored into the registry. A non-numeric string leaves DEFAULT_PORT
							// in place.
							if(int.TryParse(name, out iPort))
								LocalPort = iPort;
						}
					}
				}
				catch(Exception x)
				{
					LogUtil.Log("CrmMapper.GetLocalPort Error: {0}", x.Message);
				}
				return localPort;
			}
		}
        /// <summary>
        /// Whether or not to use CSTA mode
        /// </summary>
        public bool UseCSTA
        {
            // Initialize reads this to choose a transport, and OnCallState reads it on every
            // event. Changing it without calling Initialize again routes events to a transport
            // that may not be running.
            set { useCsta = value; }
            get { return useCsta; }
        }
		/// <summary>
		/// Returns the number of monitors
		/// </summary>
		public int MonitorCount
		{
			// Number of CSTA clients that currently hold a monitor.
			get {return m_monitors.Count;}
        }
        /// <summary>
        /// Return the current listen port
        /// </summary>
        public int ListenPort
        {
            // May differ from LocalPort after Initialize, because the CSTA server's actual port is
            // copied back into m_port.
            get{return m_port;}
        }
		#endregion

		//	so that CRM plugin can call this...
		public void RemoveCall(int handle)
		{
			// Queues the release instead of handling it inline. OnDeleteCall processes it later on
			// the dispatch thread, in order with the state changes.
			QueueEvent(new DevEventArgs(this,DevEventType.ReleaseCall,handle));
		}
		public void DeviceChange(DeviceDescriptor dev)
		{
			// Also queued by CstaCallState whenever the derived monitor status changes.
			QueueEvent(new DevEventArgs(this, DevEventType.DeviceChange, dev));
		}
		#region Telco to ACD Comms
		private void rxDelegate()
		{
			// Legacy receive loop on its own background thread. It serves one client at a time:
			// the listener runs only while waiting, so further connections are not accepted until
			// the current client disconnects. Complete messages are cut from the accumulated text
			// and parsed. A zero-byte read means the peer closed, and the loop goes back to
			// accepting. Any other exception closes the client and the listener before retrying. A
			// thread abort ends the loop.
			string s;
			string rem = string.Empty;
			string start = "<" + RCV_ROOT_TAG;
			string end = "</" + RCV_ROOT_TAG + ">";

			// Binds all interfaces on the static localPort, not on m_port. The constructor sets
			// both to the same value.
			m_sock = new TcpListener(IPAddress.Any,localPort);
			while(true)
			{
				try
				{
					if(m_client == null)
					{
						// wait for incoming connection
						m_sock.Start();
						// The listener is stopped right after accepting, so the port refuses
						// connections for as long as this client is connected.
						m_client = m_sock.AcceptTcpClient();
						m_sock.Stop();
					}
					else
					{	
						// just wait for data  
						int readNum = m_client.GetStream().Read(buf,0,buf.Length);

						if(readNum>0)
						{									
							s = System.Text.Encoding.UTF8.GetString(buf,0,readNum);								
							// rem keeps any partial message until the next read completes it.
							rem += s;
							// Check for a start tag
							int i = rem.IndexOf(start);
							// Example: with rem =
							// "junk<CRMMessageToKTS>…</CRMMessageToKTS><CRMMes", the text "junk"
							// is dropped and the first message is parsed. The remaining "<CRMMes"
							// does not contain the full start tag, so the loop exits and the
							// fragment waits for the next read.
							while(i>=0)
							{
								// strip off stuff before the start tag
								if(i>0)
								{								
									// Discards anything before the start tag, so that index 0 is
									// always the start of a message.
									rem = rem.Substring(i);
								}
								// see if the full message is there
								i = rem.IndexOf(end);
								// When the closing tag has not arrived yet, i is -1 and the loop
								// exits, keeping rem intact for the next read.
								if(i>0)
								{
									int length = i + end.Length;
									ParseMessage(rem.Substring(0,length));

									// strip off this message
									if(rem.Length>length)	//	more to parse
									{	
										// Keeps only the text after this message, which may hold
										// further messages or the beginning of one.
										rem = rem.Substring(length);
									}
									else
									{
										rem = string.Empty;
									}
									i = rem.IndexOf(start);
								}
							}
						}
						else
						{
							m_client.Close();
							m_client = null;
						}
					}
				}
				catch(ThreadAbortException tx)
				{
					System.Console.WriteLine("CRMMapper Receive Abort: " + tx.Message);
					break;
				}
				catch
				{
					// m_client may already be null here, so Close is wrapped in its own try block.
					try{m_client.Close();}catch{}
					m_client = null;
					m_sock.Stop();			
				}
			}
		}

		/// <summary>
		/// Handles each element of one legacy message. DIALOUT queues a dial and HANGUP queues a
		/// drop on the thread pool, so the receive thread is not blocked. Each command is
		/// acknowledged at once with RECEIVED, or with FAIL when the provider's FeatureMask lacks
		/// the needed flag. Later progress of a dial is reported by CrmCallState.
		/// </summary>
		private void ParseMessage(string msg)
		{
			StringReader sr = new StringReader(msg);
			XmlTextReader reader = new XmlTextReader(sr);
			// DTDs are prohibited, so a message that carries a DOCTYPE throws. The exception
			// propagates to rxDelegate's catch block, which closes the client.
			reader.DtdProcessing = DtdProcessing.Prohibit;
			while (reader.Read())					
			{
				if(reader.NodeType == XmlNodeType.Element)						
				{
					// The status is reset for every element, so a FAIL for one command does not
					// carry over to the next.
					string status = STATUS_RECEIVED;
					if(string.Compare(reader.Name, DIAL_TAG, true) == 0)
					{
						// ReadElementString also moves the reader past the element, so the loop
						// continues at the next sibling.
						string dest = reader.ReadElementString();
						if((m_owner != null) && (dest != null) && !m_owner.DestinationActive)
						{
							if((m_owner.Provider.FeatureMask & FeatureFlags.InitiateCall)!= 0)
								ThreadPool.QueueUserWorkItem(new WaitCallback(PerformDial), dest);
							else
								status = STATUS_FAIL;
						}
						// Echoes the destination back in an element named after the command, e.g.
						// <DIALOUT>123</DIALOUT><Status>RECEIVED</Status>.
						SendOutboundStatus(DIAL_TAG, dest, status, string.Empty);
					}
					else if(string.Compare(reader.Name, DROP_TAG, true) == 0)
					{
						if((m_owner != null) && !m_owner.DestinationActive)
						{
							if((m_owner.Provider.FeatureMask & FeatureFlags.ReleaseCall)!= 0)
								ThreadPool.QueueUserWorkItem(new WaitCallback(PerformDrop), string.Empty);
							else
								status = STATUS_FAIL;
						}
						SendOutboundStatus(DROP_TAG, string.Empty, status, string.Empty);	
					}
				}
			}
		}

		private void SendAck(string status)
		{
			// Writes a bare <KTSToCRMMessage><Status>…</Status></KTSToCRMMessage> message to the
			// legacy client. It does nothing when no client is connected.
			if(m_client == null)
				return;
			try
			{
				// No WriteStartDocument is called, so the message carries no XML declaration and
				// is just the root element.
				StringWriter sw = new StringWriter();
				XmlTextWriter xml = new XmlTextWriter(sw);
				xml.WriteStartElement(ROOT_TAG);
				xml.WriteElementString(STATUS_TAG,status);
				xml.WriteEndElement();
				xml.Close();

				string msg = sw.ToString();
				byte[] buf = System.Text.Encoding.UTF8.GetBytes(msg);
				m_client.GetStream().Write(buf,0,buf.Length);        
			}
			catch(Exception x)
			{
				m_owner.Log("CRM SendAck Exception: " + x.Message);
			}
		}

		/// <summary>
		/// Builds the inbound-call report: extension, trunk (0 when none), caller ID (omitted when
		/// empty), the status, and the call handle in Misc. Write errors are logged through the
		/// owner.
		/// </summary>
		private void SendCallStatus(CallDescriptor call, string status)
		{
			if(m_client == null)
				return;
			try
			{
				StringWriter sw = new StringWriter();
				XmlTextWriter xml = new XmlTextWriter(sw);
				xml.WriteStartElement(ROOT_TAG);
				if((myExtension == null)||(myExtension.Length==0))
					myExtension = m_owner.CurrentExtension;
				xml.WriteElementString(EXT_TAG,myExtension);
				if(call.Trunk > 0)
					xml.WriteElementString(TRUNK_TAG,call.Trunk.ToString());
				else
					xml.WriteElementString(TRUNK_TAG,"0");
				if((call.CallerID != null)&&(call.CallerID.Length>0))
					xml.WriteElementString(CALLID_TAG,call.CallerID);
				xml.WriteElementString(CALLSTATUS_TAG,status);
				// The handle is written in lowercase hexadecimal, e.g. handle 255 becomes "ff".
				xml.WriteElementString(MISC_TAG,System.Convert.ToString(call.Handle,16));
				xml.WriteEndElement();
				xml.Close();

				string msg = sw.ToString();
				byte[] buf = System.Text.Encoding.UTF8.GetBytes(msg);
				m_client.GetStream().Write(buf,0,buf.Length);        
			}
			catch(Exception x)
			{
				m_owner.Log("CRM SendCallStatus Error: " + x.Message);
			}
		}

		/// <summary>
		/// Uses cmd as an element name whose text is dest, followed by Status and Misc. Misc is
		/// sent as the literal "NULL" when empty, so the element is never missing or blank.
		/// </summary>
		private void SendOutboundStatus(string cmd, string dest, string status, string misc)
		{
			if(m_client == null)
				return;
			try
			{
				StringWriter sw = new StringWriter();
				XmlTextWriter xml = new XmlTextWriter(sw);
				xml.WriteStartElement(ROOT_TAG);
				xml.WriteElementString(cmd,dest);
				xml.WriteElementString(STATUS_TAG,status);
				if((misc == null)||(misc.Length == 0))
					xml.WriteElementString(MISC_TAG,"NULL");
				else
					xml.WriteElementString(MISC_TAG,misc);
				xml.WriteEndElement();
				xml.Close();

				string msg = sw.ToString();
				byte[] buf = System.Text.Encoding.UTF8.GetBytes(msg);
				m_client.GetStream().Write(buf,0,buf.Length);        
			}
			catch(Exception x)
			{
				m_owner.Log("CRM SendOutboundStatus Error: " + x.Message);
			}
		}
		#endregion

		#region Registry Settings
		public void SyncSettings()
		{
			// Mirrors the current port and the owner's pop/licence flags into the INI file as
			// "1"/"0". Any exception is swallowed without logging.
			try
			{
				string ini = Path.Combine(LogUtil.WorkingFolder, INI_NAME);
				IniFile ifile = new IniFile(ini);
				// Writes m_port, so after Initialize adopts the server's actual port, later
				// LocalPort loads with an empty cache will read that port.
				ifile.WriteString(SETTINGS_SECTION, PORT_NAME, m_port.ToString());
				if(m_owner != null)
				{						
					if(m_owner.ScreenPopSettings.PopRinging)
						ifile.WriteString(SETTINGS_SECTION, POP_RINGING, "1");
					else
						ifile.WriteString(SETTINGS_SECTION, POP_RINGING, "0");						
					if(m_owner.ScreenPopSettings.PopAnswer)
						ifile.WriteString(SETTINGS_SECTION, POP_ANSWER, "1");
					else
						ifile.WriteString(SETTINGS_SECTION, POP_ANSWER, "0");						
					if(m_owner.ScreenPopSettings.PopAllCalls)
						ifile.WriteString(SETTINGS_SECTION, POP_ALL, "1");
					else
						ifile.WriteString(SETTINGS_SECTION, POP_ALL, "0");
					if((m_owner.CurrentLicense & LicenseOption.Api) != 0)
						ifile.WriteString(SETTINGS_SECTION, ENHANCED_CRM, "1");
					else
						ifile.WriteString(SETTINGS_SECTION, ENHANCED_CRM, "0");
				}
			}
			catch(Exception){}
		}
		#endregion

		#region CSTA Handling
		#region Radvision
		private void PerformDial(object state)
		{
			// Runs on the thread pool. The destination is added to m_dialList only if InitiateDial
			// returns without throwing, and failures are silently ignored.
			string dest = state.ToString();
			try
			{
				m_owner.InitiateDial(dest);
				// NameValueCollection.Add appends a second value for an existing key, and the
				// indexer then returns the values joined by commas.
				m_dialList.Add(dest,STATUS_RECEIVED);
			}
			catch{}
		}
		
		private void PerformDrop(object state)
		{
			// Runs on the thread pool. It drops through the owner's parameterless HandleDrop, and
			// exceptions are ignored.
			try
			{
				m_owner.HandleDrop();
			}
			catch{}
		}

		private void AddHandlers()
		{
			// Subscribes the CSTA request handlers to the server created in Initialize. It does
			// nothing when no server exists.
			try
			{
				if(m_cstaServer == null)
					return; 
				// add csta handlers
			    m_cstaServer.AnswerCallEvent += new XmlApiServer.AnswerCallEventEventHandler(OnAnswerCall);
                m_cstaServer.AssociateDataEvent += new XmlApiServer.AssociateDataEventEventHandler(OnAssociateDataEvent);
			    m_cstaServer.ClearConnectionEvent += new XmlApiServer.ClearConnectionEventEventHandler(OnClearConnection);
			    m_cstaServer.ClientAddedEvent += new XmlApiServer.ClientAddedEventEventHandler(OnClientAdded);
			    m_cstaServer.ClientRemovedEvent += new XmlApiServer.ClientRemovedEventEventHandler(OnClientRemoved);
			    m_cstaServer.DeflectCallEvent += new XmlApiServer.DeflectCallEventEventHandler(OnDeflectCall);
				m_cstaServer.DeleteMessageEvent += new XmlApiServer.DeleteMessageEventEventHandler(OnDeleteMessageEvent);
                m_cstaServer.DialDigitsEvent += new XmlApiServer.DialDigitsEventEventHandler(OnDialDigits);
			    m_cstaServer.ErrorEvent += new XmlApiServer.ErrorEventEventHandler(OnCstaError);
			    m_cstaServer.HoldCallEvent += new XmlApiServer.HoldCallEventEventHandler(OnHoldCall);
			    m_cstaServer.LogEvent += new XmlApiServer.LogEventEventHandler(OnCstaLog);
				m_cstaServer.MakeCallEvent += new XmlApiServer.MakeCallEventEventHandler(OnMakeCall);
			    m_cstaServer.MonitorStartEvent += new XmlApiServer.MonitorStartEventEventHandler(OnMonitorStart);
			    m_cstaServer.MonitorStopEvent += new XmlApiServer.MonitorStopEventEventHandler(OnMonitorStop);
				m_cstaServer.PlayMessageEvent += new XmlApiServer.PlayMessageEventEventHandler(OnPlayMessageEvent);
                m_cstaServer.ReceiveUserInformationEvent += new XmlApiServer.ReceiveUserInformationEventEventHandler(OnReceiveUserInformationEvent);
				m_cstaServer.RecordMessageEvent += new XmlApiServer.RecordMessageEventEventHandler(OnRecordMessageEvent);
				m_cstaServer.ResumeRecordingEvent += new XmlApiServer.ResumeRecordingEventEventHandler(OnResumeRecordingEvent);
			    m_cstaServer.RetrieveCallEvent += new XmlApiServer.RetrieveCallEventEventHandler(OnRetrieveCall);
			    m_cstaServer.SendUserInformationEvent += new XmlApiServer.SendUserInformationEventEventHandler(OnSendUserInfoEvent);
			    m_cstaServer.ShutdownEvent += new XmlApiServer.ShutdownEventEventHandler(OnCstaShutdown);
			    m_cstaServer.SingleStepConferenceCallEvent += new XmlApiServer.SingleStepConferenceCallEventEventHandler(OnSingleStepConference);
			    m_cstaServer.SingleStepTransferCallEvent += new XmlApiServer.SingleStepTransferCallEventEventHandler(OnSingleStepTransfer);				
				m_cstaServer.SuspendRecordingEvent += new XmlApiServer.SuspendRecordingEventEventHandler(OnSuspendRecordingEvent);
			}
			catch(Exception x)
			{
				LogUtil.Log("CrmMapper.AddHandlers Error {0}", x.Message);
			}
		}
		#region Audio Playback
		/// <summary>
		/// Scans the owner's call entries and returns the first session whose Track equals the
		/// argument, or null when none matches.
		/// </summary>
		internal WaveLib.RecordingSession FindSession(int track)
		{
			RecordingSession rs = null;
			foreach(CallTableEntry ce in m_owner.CallEntries)
			{
				if((ce.Session != null)&&(ce.Session.Track==track))
				{
					rs = ce.Session;
					break;
				}
			}
			return rs;
		}
		private void OnCallLogEntryAdded(LogEntry entry)
		{
		}

		/// <summary>
		/// When a call-log entry that carries an audio file is removed, every monitor gets a
		/// PrivateEvent naming that file's folder and file name.
		/// </summary>
		private void OnCallLogEntryRemoved(LogEntry entry)
		{
			try
			{
				if(!m_licensed)
				{
					LogUtil.Log("CrmMapper.OnCallLogEntryRemoved ignore request from without license");
					return;
				}
				if((m_monitors.Count > 0)&&!string.IsNullOrEmpty(entry.AudioFile))
				{
					LogUtil.Log("CrmMapper.OnCallLogEntryRemoved Audio {0}",entry.AudioFile);
					PrivateEvent evt = new PrivateEvent();
					FileInfo fi = new FileInfo(entry.AudioFile);
					evt.privateData.DeleteInfo.deletedEvent.folderPath = fi.DirectoryName;
					evt.privateData.DeleteInfo.deletedEvent.message = fi.Name;

					for(int i=0; i<m_monitors.Count; i++)
					{
						string key = m_monitors.GetKey(i);
						m_cstaServer.SendMsg(evt,key);
					}	
				}	
			}
			catch(Exception x)
			{
				LogUtil.Log("CrmMapper.OnCallLogEntryRemoved Error: {0}",x.Message);
			}
		}
		/// <summary>
		/// The flag update sits after the try block, so it still runs after a logged exception, but
		/// the unlicensed early return skips it.
		/// </summary>
		private void OnPlaybackClosed(string filename)
		{
			try
			{
				if(!m_licensed)
				{
					LogUtil.Log("CrmMapper.OnPlaybackClosed ignore request without license");
					return;
				}
				if(m_monitors.Count > 0)
				{
					LogUtil.Log("CrmMapper.OnPlayvbackClosed {0}",filename);
				}	
			}
			catch(Exception x)
			{
				LogUtil.Log("CrmMapper.OnPlaybackClosed Error: {0}",x.Message);
			}
			m_playing = false;
		}
		/// <summary>
		/// Announces the start of playback with an empty PlayMessageEvent, addressed to each
		/// monitor in turn. As in OnPlaybackClosed, an unlicensed call returns before m_playing is
		/// set.
		/// </summary>
		private void OnPlaybackOpened(string filename)
		{
			try
			{
				if(!m_licensed)
				{
					LogUtil.Log("CrmMapper.OnPlaybackOpened ignore request without license");
					return;
				}
				if(m_monitors.Count > 0)
				{
					LogUtil.Log("CrmMapper.OnPlayvbackOpened {0}",filename);
					PlayMessageEvent evt = new PlayMessageEvent();

					for(int i=0; i<m_monitors.Count; i++)
					{
						string key = m_monitors.GetKey(i);
						// The same event object is readdressed for each monitor before it is sent.
						evt.monitorCrossRefID = key;
						m_cstaServer.SendMsg(evt,key);
					}	
				}	
			}
			catch(Exception x)
			{
				LogUtil.Log("CrmMapper.OnPlaybackOpened Error: {0}",x.Message);
			}
			m_playing = true;
		}
		#endregion

		#region Recording
		/// <summary>
		/// Reports a pause only when the session is actually in the Paused state. It sends the
		/// track number and, when the current entry is a call, that call's Address as callID and
		/// the far party as deviceID.
		/// </summary>
		private void OnRecordingPause(WaveLib.RecordingSession session)
		{
			try
			{
				if(!m_licensed)
				{
					LogUtil.Log("CrmMapper.OnRecordingPause ignore request without license");
					return;
				}
				if((m_monitors.Count > 0)&&(session.State == WaveLib.RecordState.Paused))
				{
					LogUtil.Log("CrmMapper.OnRecordingPause {0}",session.FileName);
					SuspendRecordEvent evt = new SuspendRecordEvent();
					evt.privateData.Folder.recordingTrackNumber = session.Track.ToString();
					CallTableEntry entry = m_owner.CurrentEntry;
					if((entry != null)&&entry.IsCall)
					{
						CallDescriptor call = entry.FirstCall;
						if(call != null)
						{
							evt.connection.callID = call.Address.ToString();							
							// The far party is the caller for inbound calls and the called number
							// for outbound ones.
							if(call.Inbound)
								evt.connection.deviceID = call.CallerID;
							else
								evt.connection.deviceID = call.CalledID;
						}
					}
					for(int i=0; i<m_monitors.Count; i++)
					{
						string key = m_monitors.GetKey(i);
						evt.monitorCrossRefID = key;
						m_cstaServer.SendMsg(evt,key);
					}	
				}
			}
			catch(Exception x)
			{
				LogUtil.Log("CrmMapper.OnRecordingPause Error: {0}",x.Message);
			}
		}
		/// <summary>
		/// Only logs a resumed session. No event goes to monitors.
		/// </summary>
		private void OnRecordingResume(WaveLib.RecordingSession session)
		{	
			try
			{
				if(!m_licensed)
				{
					LogUtil.Log("CrmMapper.OnrecordingResume ignore request without license");
					return;
				}
				if((m_monitors.Count > 0)&&(session.State == WaveLib.RecordState.Recording))
				{
					LogUtil.Log("CrmMapper.OnRecordingResume {0}",session.FileName);
				}
			}
			catch(Exception x)
			{
				LogUtil.Log("CrmMapper.OnRecordingResume Error: {0}",x.Message);
			}
		}

		/// <summary>
		/// Sends every monitor a RecordEvent with the track number, the file name and its folder.
		/// Clients can use these two values in a DeleteMessage or PlayMessage request.
		/// </summary>
		private void OnRecordingSaved(AudioEventData e)
		{
			try
			{
				if(!m_licensed)
				{
					LogUtil.Log("CrmMapper.OnRecordingSaved ignore request without license");
					return;
				}
				if(m_monitors.Count > 0)
				{
					LogUtil.Log("CrmMapper.OnRecordingSaved {0}",e.Filename);
					RecordEvent evt = new RecordEvent();
					evt.privateData.Folder.recordingTrackNumber = e.Track.ToString();
					FileInfo fi = new FileInfo(e.Filename);
					evt.message = fi.Name;
					evt.privateData.Folder.folderPath = fi.DirectoryName;

					for(int i=0; i<m_monitors.Count; i++)
					{
						string key = m_monitors.GetKey(i);
						evt.monitorCrossRefID = key;
						m_cstaServer.SendMsg(evt,key);
					}	
				}
			}
			catch(Exception x)
			{
				LogUtil.Log("CrmMapper.OnRecordingResume Error: {0}",x.Message);
			}
		}
		
		/// <summary>
		/// Only logs. The owner's start event produces no CSTA message.
		/// </summary>
		private void OnRecordingStart(WaveLib.RecordingSession session)
		{
			try
			{
				if(!m_licensed)
				{
					LogUtil.Log("CrmMapper.OnRecordingStart ignore request without license");
					return;
				}
				if((m_monitors.Count > 0)&&(session.State == RecordState.Recording))
				{
					LogUtil.Log("CrmMapper.OnRecordingStart {0}",session.FileName);
				}
			}
			catch(Exception x)
			{
				LogUtil.Log("CrmMapper.OnRecordingStart Error: {0}",x.Message);
			}
		}
		
		/// <summary>
		/// Only logs.
		/// </summary>
		private void OnRecordingStop(WaveLib.RecordingSession session)
		{
			try
			{
				if(!m_licensed)
				{
					LogUtil.Log("CrmMapper.OnRecordingStop ignore request without license");
					return;
				}
				if((m_monitors.Count > 0))
				{
					LogUtil.Log("CrmMapper.OnRecordingStop {0}",session.FileName);
				}
			}
			catch(Exception x)
			{
				LogUtil.Log("CrmMapper.OnRecordingStop Error: {0}",x.Message);
			}
		}
		#endregion

		#region Event Handlers
		/// <summary>
		/// Deletes recordings on a client's request. With deleteTarget "ALL" (compared
		/// case-insensitively), every .wav file in the folder is deleted. Otherwise the single
		/// messageToBeDeleted file is deleted. Either way, the target folder must exist and be one
		/// the call log keeps recordings in. Every deleted file is announced to the monitors. The
		/// client receives one DeleteMessageResponse on full success, or else a CSTAErrorCode with
		/// the last operation code set.
		/// </summary>
		private void OnDeleteMessageEvent(DeleteMessage msg, string clientID)
		{
			try
			{
				if(!m_licensed)
				{
					LogUtil.Log("CrmMapper.OnDeleteMessageEvent ignore request from {0} without license", clientID);
					return;				
				}
				bool all = false;
				bool del = false;
				// Remains the reply code when the request has no privateData or Folder, or names
				// neither ALL nor a message.
				OPERATION op = OPERATION.DeviceNotOfferable;
				PrivateEvent evt = new PrivateEvent();
				if((msg.privateData != null)&&(msg.privateData.Folder != null))
				{
					string path = msg.privateData.Folder.folderPath;
					evt.privateData.DeleteInfo.deletedEvent.folderPath = path;
					if(!string.IsNullOrEmpty(path))
					{
						if((msg.privateData.Folder.deleteTarget != null)&&(string.Compare(@"ALL",msg.privateData.Folder.deleteTarget,true)==0))
							all = true;
						if(all)
						{	//	delete the entire folder
							//	validate the folder exists and holds the host's recordings
							if(Directory.Exists(path) && IsRecordingFolder(path))
							{
								// If the folder exists but IsRecordingFolder rejects it, the reply
								// is FolderNonexistent.
								try
								{
									DirectoryInfo di = new DirectoryInfo(path);
									FileInfo[] fi = di.GetFiles("*.wav");
									if((fi == null)||(fi.Length == 0))
									{	//	none 
										op = OPERATION.MessageNonexistent;
									}
									else
									{	//	delete all .wav files in the folder
										// One failing file turns the whole reply into
										// FailedWithoutReason, but the loop still tries the
										// remaining files.
										del = true; //	assume success
										for(int i=0; i<fi.Length; i++)
										{
											try
											{
												LogUtil.Log("CrmMapper.OnDeleteMessage {0}",fi[i].Name);
												System.IO.File.Delete(fi[i].FullName);
												SendPrivateEvent(fi[i].FullName);
												// null out the filename in the call log file if its there
												foreach(LogEntry le in m_owner.CallLog.LogEntries)
												{
													// Blanks matching call-log entries. Once every
													// recording in a folder is deleted this way,
													// IsRecordingFolder no longer accepts that folder
													// unless other entries still point into it.
													if(!string.IsNullOrEmpty(le.AudioFile)&&le.AudioFile.Equals(fi[i].FullName))
														le.AudioFile = string.Empty;
												}													
											}
											catch(Exception x)
											{
												LogUtil.Log("CrmMapper Delete Recording Error: {0}",x.Message);
												del = false;
												op = OPERATION.FailedWithoutReason;
											}
										}
									}

								}
								catch(Exception x)
								{
									LogUtil.Log("CrmMapper.OnDeleteMessage:  Error deleting directory {0}",x.Message);
									op = OPERATION.FailedWithoutReason;
								}
							}
							else
							{
								op = OPERATION.FolderNonexistent;
							}
						}
						else if(!string.IsNullOrEmpty(msg.messageToBeDeleted))
						{	//	expect a file name
							path = Path.Combine(path,msg.messageToBeDeleted);
							// Path.Combine returns the second argument unchanged when it is
							// rooted. For that reason the recording-folder check uses the
							// directory of the resolved path, not the supplied folder.
							if(System.IO.File.Exists(path) && IsRecordingFolder(Path.GetDirectoryName(path)))
							{
								try
								{
									LogUtil.Log("CrmMapper.OnDeleteMessage {0}",path);
									System.IO.File.Delete(path);
									SendPrivateEvent(path);
									del = true;
								}
								catch(Exception x)
								{
									op = OPERATION.FailedWithoutReason;
									LogUtil.Log("CrmMapper.OnDeleteMessage:  Error deleting {0} of {1}",path,x.Message);
								}
							}
							else
							{
								op = OPERATION.MessageNonexistent;
							}
						}
					}
					else
					{
						op = OPERATION.FolderNonexistent;
					}
				}
				// The success response goes only to the requesting client. Monitors have already
				// been sent the per-file notices.
				if(del)
				{
					//	send a success response
					m_cstaServer.SendMsg(new DeleteMessageResponse(),clientID);
				}
				else
				{
					CSTAErrorCode err = new CSTAErrorCode();
					err.Opcode = op;
					m_cstaServer.SendMsg(err,clientID);
				}
			}
			catch(Exception x)
			{
				LogUtil.Log("CrmMapper.OnDeleteMessage Error {0}",x.Message);
			}
		}
		/// <summary>
		/// Plays a recording on a client's request. It fails when playback is already open, when
		/// the folder or file is missing, or when no file name is given. A valid request is queued
		/// to PlayMessage, and the success reply is sent as soon as it is queued, not after
		/// playback starts.
		/// </summary>
		private void OnPlayMessageEvent(PlayMessage msg, string clientID)
		{
			try
			{
				if(!m_licensed)
				{
					LogUtil.Log("CrmMapper.OnPlayMessageEvent ignore request from {0} without license", clientID);
					return;				
				}
				bool play = false;
				// This is the code that remains when the request lacks privateData or Folder.
				OPERATION op = OPERATION.FolderNonexistent;
				if(m_playing && m_owner.PlaybackInProgress)
				{
					op = OPERATION.FailedWithoutReason;
				}
				else if((msg.privateData != null)&&(msg.privateData.Folder != null))
				{
					string path = msg.privateData.Folder.folderPath;
					if(!string.IsNullOrEmpty(path)&&Directory.Exists(path))
					{
						if(!string.IsNullOrEmpty(msg.messageToBePlayed))
						{	//	expect a file name
							path = Path.Combine(path,msg.messageToBePlayed);
							if(System.IO.File.Exists(path))
							{
								try
								{
									LogUtil.Log("CrmMapper.OnPlayMessage: {0}",path);
									ThreadPool.QueueUserWorkItem(new WaitCallback(PlayMessage), path);
									play = true;
								}
								catch(Exception x)
								{
									op = OPERATION.FailedWithoutReason;
									LogUtil.Log("CrmMapper.OnPlayMessage:  Error playing {0} of {1}",path,x.Message);
								}
							}
							else
							{
								op = OPERATION.MessageNonexistent;
							}
						}
						else
						{
							op = OPERATION.MessageNonexistent;
						}
					}
					else
					{
						op = OPERATION.FolderNonexistent;
					}
				}
				if(play)
				{
					//	send a success response
					m_cstaServer.SendMsg(new PlayMessageResponse(),clientID);
				}
				else
				{
					CSTAErrorCode err = new CSTAErrorCode();
					err.Opcode = op;
					m_cstaServer.SendMsg(err,clientID);
				}
			}
			catch(Exception x)
			{
				LogUtil.Log("CrmMapper.OnPlayMessage Error {0}",x.Message);
			}
		}
		/// <summary>
		/// Starts recording the owner's current call. The call ID is optional: when it is empty or
		/// missing, the current call is used. A numeric ID must resolve to the current call, and a
		/// non-numeric ID yields InvalidCallID. A call that is already recording, or whose session
		/// is paused, is rejected with NoActiveCall. On success the reply carries the new session's
		/// track number.
		/// </summary>
		private void OnRecordMessageEvent(RecordMessage msg, string clientID)
		{
			try
			{
				if(!m_licensed)
				{
					LogUtil.Log("CrmMapper.OnRecordMessageEvent ignore request from {0} without license",clientID);
					return;				
				}
				bool rec = false;
				OPERATION op = OPERATION.DeviceNotOfferable;
				CallDescriptor cd = null;
				if(msg.callToBeRecorded != null)
				{
					string id = msg.callToBeRecorded.callID;
					if(!string.IsNullOrEmpty(id))
					{
						int iId = 0;
						if(int.TryParse(id, out iId))
							cd = m_owner.Calls.Find(iId);
					}
					else
					{
						cd = m_owner.CurrentCall;
					}
				}
				else
				{
					cd = m_owner.CurrentCall;
				}
				if(cd == null)
				{	//	call not found
					op = OPERATION.InvalidCallID;
				}
				else
				{
					// Only the current call can be recorded. Any other call that is found gets
					// InvalidCallState.
					if(cd == m_owner.CurrentCall)
					{	//	is recording already going?
						if(!m_owner.IsRecording)
						{	//	check session state
							RecordingSession rs = m_owner.CurrentEntry.Session;
							// A paused session has to be resumed through ResumeRecording instead.
							// Toggling here would act on the paused session.
							if((rs != null)&&(rs.State == RecordState.Paused))
							{	// a previous session is in pause state so can't change recording states 
								op = OPERATION.NoActiveCall;
							}
							else
							{
								m_owner.ToggleRecording(false);
								// ToggleRecording returns nothing, so success is confirmed by
								// reading IsRecording and CurrentSession back afterwards.
								if(m_owner.IsRecording)
								{
									rs = m_owner.CurrentSession;
									if(rs == null)
									{	//	something failed...
										op = OPERATION.NoActiveCall;
									}
									else
									{						
										rec = true;
										RecordMessageResponse resp = new RecordMessageResponse();
										resp.privateData.Folder.recordingTrackNumber = rs.Track.ToString();
										m_cstaServer.SendMsg(resp,clientID);
									}
								}
								else
								{
									op = OPERATION.NoActiveCall;
								}
							}
						}
						else
						{
							op = OPERATION.NoActiveCall;
						}
					}
					else
					{	//	shouldn't record on incoming calls
						op = OPERATION.InvalidCallState;
					}
				}
				if(!rec)
				{
					CSTAErrorCode err = new CSTAErrorCode();
					err.Opcode = op;
					m_cstaServer.SendMsg(err,clientID);
				}
			}
			catch(Exception x)
			{
				LogUtil.Log("CrmMapper.OnRecordMessage Error {0}",x.Message);
			}
		}
		/// <summary>
		/// Resumes a paused recording on the current call. The request must carry a positive track
		/// number equal to the current session's Track. For example, track "3" against a paused
		/// session with track 3 toggles recording on and replies with "3", while "abc" parses to 0
		/// and gets InvalidRecordingHandle.
		/// </summary>
		private void OnResumeRecordingEvent(ResumeRecording msg, string clientID)
		{
			try
			{
				if(!m_licensed)
				{
					LogUtil.Log("CrmMapper.OnResumeRecordingEvent ignore request from {0} without license", clientID);
					return;				
				}
				bool res = false;
				OPERATION op = OPERATION.DeviceNotOfferable;
				CallDescriptor cd = null;
				if(msg.connection != null)
				{
					string id = msg.connection.callID;
					if(!string.IsNullOrEmpty(id))
					{
						int iId = 0;
						if(int.TryParse(id, out iId))
							cd = m_owner.Calls.Find(iId);
					}
					else
					{
						cd = m_owner.CurrentCall;
					}
				}
				else
				{
					cd = m_owner.CurrentCall;
				}
				if((cd == null) || (cd != m_owner.CurrentCall))
				{	//	call not found so invalid state for operation
					op = OPERATION.InvalidCallID;
				}
				else
				{	//	get the track number if supplied
					int track = 0;
					if(!string.IsNullOrEmpty(msg.privateData.Folder.recordingTrackNumber))
						int.TryParse(msg.privateData.Folder.recordingTrackNumber,out track);
					if(track <= 0)
					{
						op = OPERATION.InvalidRecordingHandle;
					}
					else
					{
						RecordingSession rs = m_owner.CurrentSession;
						if(rs == null)
						{	//	no sessions...
							op = OPERATION.IncorrectRecordingMode;
						}
						else if(rs.Track != track)
						{	//	track numbers don't match...
							op = OPERATION.InvalidRecordingHandle;
						}
						else
						{	//	check state for operation
							if(m_owner.IsRecording)
							{	// already active state : no op
								op = OPERATION.RecordingAlreadyInProgress;
							}
							else
							{	//	toggle state
								m_owner.ToggleRecording(false);
								if(m_owner.IsRecording)
								{
									rs = m_owner.CurrentSession;
									if(rs == null)
									{	//	something failed...
										op = OPERATION.RecordingAlreadyInProgress;
									}
									else
									{						
										res = true;
										ResumeResponse resp = new ResumeResponse();
										resp.privateData.Folder.recordingTrackNumber = rs.Track.ToString();
										m_cstaServer.SendMsg(resp,clientID);
									}
								}
								else
								{
									op = OPERATION.RecordingAlreadyInProgress;
								}
							}
						}
					}
				}
				if(!res)
				{
					CSTAErrorCode err = new CSTAErrorCode();
					err.Opcode = op;
					m_cstaServer.SendMsg(err,clientID);
				}
			}
			catch(Exception x)
			{
				LogUtil.Log("CrmMapper.OnResumeRecording Error {0}",x.Message);
			}
		}
		/// <summary>
		/// Pauses recording on the current call. When nothing is recording, the reply is always an
		/// error: IllegalServiceType, or IncorrectRecordingMode when no session exists, or
		/// InvalidRecordingHandle when the tracks differ. While recording, the track must be
		/// positive and match the session. The toggle must then leave recording off with a session
		/// still present before SuspendResponse is sent.
		/// </summary>
		private void OnSuspendRecordingEvent(SuspendRecording msg, string clientID)
		{
			try
			{
				if(!m_licensed)
				{
					LogUtil.Log("CrmMapper.OnSuspendRecordingEvent ignore request from {0} without license",clientID);
					return;				
				}
				bool sus = false;
				OPERATION op = OPERATION.DeviceNotOfferable;
				CallDescriptor cd = null;
				if(msg.connection != null)
				{
					string id = msg.connection.callID;
					if(!string.IsNullOrEmpty(id))
					{
						int iId = 0;
						if(int.TryParse(id, out iId))
							cd = m_owner.Calls.Find(iId);
					}
					else
					{
						cd = m_owner.CurrentCall;
					}
				}
				else
				{
					cd = m_owner.CurrentCall;
				}

				if((cd == null) || (cd != m_owner.CurrentCall))
				{	//	call not found so invalid state for operation
					op = OPERATION.InvalidCallID;
				}
				else
				{	//	get the track number if supplied
					int track = 0;
					if(!string.IsNullOrEmpty(msg.privateData.Folder.recordingTrackNumber))
						int.TryParse(msg.privateData.Folder.recordingTrackNumber,out track);
					RecordingSession rs = m_owner.CurrentSession;
					if(!m_owner.IsRecording)
					{	//	handle this case for now...
						op = OPERATION.IllegalServiceType;
						if(rs == null)
						{	//	no sessions...
							op = OPERATION.IncorrectRecordingMode;
						}
						else if(rs.Track != track)
						{	//	track numbers don't match...
							op = OPERATION.InvalidRecordingHandle;
						}
					}
					else if(track <= 0)
					{
						op = OPERATION.InvalidRecordingHandle;
					}
					else if(rs.Track != track)
					{	//	track numbers don't match...
						op = OPERATION.InvalidRecordingHandle;
					}
					else
					{	//	toggle state
						m_owner.ToggleRecording(false);
						if(!m_owner.IsRecording)
						{
							rs = m_owner.CurrentSession;
							if(rs == null)
							{	//	something failed...
								op = OPERATION.FailedWithoutReason;
							}
							else
							{						
								sus = true;
								SuspendResponse resp = new SuspendResponse();
								resp.privateData.Folder.recordingTrackNumber = rs.Track.ToString();
								m_cstaServer.SendMsg(resp,clientID);
							}
						}
						else
						{
							op = OPERATION.FailedWithoutReason;
						}
					}
				}
				if(!sus)
				{
					CSTAErrorCode err = new CSTAErrorCode();
					err.Opcode = op;
					m_cstaServer.SendMsg(err,clientID);
				}
			}
			catch(Exception x)
			{
				LogUtil.Log("CrmMapper.OnSuspendRecording Error {0}",x.Message);
			}
		}
		#endregion

		/// <summary>
		/// Forwards a received CallInformationEvent to every monitor, re-addressing the same object
		/// before each send. Nothing is sent when there are no monitors.
		/// </summary>
		private void OnReceiveUserInformationEvent(CallInformationEvent msg)
		{
			if(!m_licensed)
			{
				LogUtil.Log("CrmMapper.OnReceiveUserInformationEvent ignore request from without license");
				return;				
			}
			try
			{
				if(m_monitors.Count > 0)
				{	//	pass it on
					for(int i=0; i<m_monitors.Count; i++)
					{
						string key = m_monitors.GetKey(i);
						msg.monitorCrossRefID = key;
						m_cstaServer.SendMsg(msg,key);
					}	
				}

			}
			catch(Exception x)
			{
				LogUtil.Log("CrmMapper.OnReceiveUserInformationEvent Error: {0}",x.Message);
			}
		}

		private void OnSendUserInfoEvent(SendUserInformation msg, string clientID)
		{
			if(!m_licensed)
			{
				LogUtil.Log("CrmMapper.OnSendUserInfoEvent ignore request from {0} without license",clientID);
				return;				
			}
			// Forwarding opens an outbound client connection and waits, so it runs on the thread
			// pool. The reply to the requesting client is sent from ForwardUserInfo.
			ThreadPool.QueueUserWorkItem(new WaitCallback(ForwardUserInfo),new ForwardRequest(msg, clientID));
		}

		/// <summary>
		/// Transfers a call in a single step. The call comes from the ID, or is the active call
		/// when the ID is empty; a non-numeric ID is looked up as 0. A response with the call's
		/// handle and device number is sent as soon as the transfer is started, and it does not
		/// reflect the outcome.
		/// </summary>
		private void OnSingleStepTransfer(SingleStepTransferCall msg, string clientID)
		{
			try
			{
				if(!m_licensed)
				{
					LogUtil.Log("CrmMapper.OnSingleStepTransfer ignore request from {0} without license",clientID);
					return;				
				}
				int id = 0;
				CallDescriptor cd = null;
				string xfer = msg.transferredTo;
				LogUtil.Log("CrmMapper.OnSingleStepTransfer to {0} for call {1}",xfer,msg.activeCall.callID);
				if(string.IsNullOrEmpty(msg.activeCall.callID))
				{
					cd = m_owner.ActiveCall;
				}
				else
				{
					int.TryParse(msg.activeCall.callID, out id);
					cd = m_owner.Calls.Find(id);
				}
				if((cd != null)&&!string.IsNullOrEmpty(xfer))
				{
					// Example: with IsJapan true and DialPlanLength 4, "2001" gives true and
					// "0312345678" gives false. A Consultation reason always forces false.
					bool allow = m_owner.IsJapan && xfer.Length <= m_owner.DialPlanLength;
					if(msg.reason == CAUSE.Consultation)
						allow = false;	//	supervisor transfer
					// With the Callback reason the request goes to voicemail transfer instead, and
					// the allow flag is not used.
					if(msg.reason == CAUSE.Callback)
					{	//	its a voicemail transfer
						m_owner.VoiceMailTransfer(xfer);
					}
					else
					{
						m_owner.InitiateTransfer(xfer, allow);
					}
					SingleStepTransferCallResponse resp = new SingleStepTransferCallResponse();				
					resp.transferredCall.callID = cd.Handle.ToString();
					resp.transferredCall.deviceID = m_owner.CurrentDevice.Number;
					m_cstaServer.SendMsg(resp,clientID);
				}
				else
				{
					LogUtil.Log("CrmMapper.OnSingleStepTransfer:  Call not found {0}",msg.activeCall.callID);
					CSTAErrorCode err = new CSTAErrorCode();
					err.Opcode = OPERATION.UnacceptableStateForOperation;
					m_cstaServer.SendMsg(err,clientID);
				}
			}
			catch(Exception x)
			{
				LogUtil.Log("CrmMapper.OnDeflectCall Error {0}",x.Message);
			}
		}

		/// <summary>
		/// Starts a conference only when the owner's current feature mask includes Join. No
		/// response or error is sent to the client either way.
		/// </summary>
		private void OnSingleStepConference(SingleStepConferenceCall msg, string clientID)
		{
			if(!m_licensed)
			{
				LogUtil.Log("CrmMapper.OnSingleStepConference ignore request from {0} without license",clientID);
				return;				
			}
			LogUtil.Log("CrmMapper.OnSingleStepConference to {0}",msg.deviceToJoin);
			if((m_owner.CurrentMask & FeatureFlags.Join)!= 0)
				m_owner.InitiateConference(msg.deviceToJoin);
			else
				LogUtil.Log("CrmMapper Operation Unavailable");
		}

		private void OnCstaShutdown()
		{
			LogUtil.Log("CrmMapper.OnCstaShutdown");
		}

		/// <summary>
		/// Takes a call off hold. Only a call in the Held state is accepted. Both an unknown ID and
		/// a wrong state get UnacceptableStateForOperation.
		/// </summary>
		private void OnRetrieveCall(RetrieveCall msg, string clientID)
		{
			try
			{
				if(!m_licensed)
				{
					LogUtil.Log("CrmMapper.OnRetrieveCall ignore request from {0} without license",clientID);
					return;				
				}
				int id = 0;
				LogUtil.Log("CrmMapper.OnRetrieveCall {0} for {1}",msg.callToBeRetrieved.callID,msg.callToBeRetrieved.deviceID);
				int.TryParse(msg.callToBeRetrieved.callID, out id);
				CallDescriptor cd = m_owner.Calls.Find(id);
				if(cd != null)
				{
					if(cd.State == CallStates.Held)
					{
						m_owner.UnholdCall(cd);
						RetrieveCallResponse resp = new RetrieveCallResponse();				
						m_cstaServer.SendMsg(resp,clientID);
					}
					else
					{
						LogUtil.Log("CrmMapper.OnHoldCall Invalid State {0} for call {1}",cd.State,cd.ToString());
						CSTAErrorCode err = new CSTAErrorCode();
						err.Opcode = OPERATION.UnacceptableStateForOperation;
						m_cstaServer.SendMsg(err,clientID);
					}
				}
				else
				{
					LogUtil.Log("CrmMapper.OnRetrieveCall:  Call not found {0}",msg.callToBeRetrieved.callID);
					CSTAErrorCode err = new CSTAErrorCode();
					err.Opcode = OPERATION.UnacceptableStateForOperation;
					m_cstaServer.SendMsg(err,clientID);
				}
			}
			catch(Exception x)
			{
				LogUtil.Log("CrmMapper.OnRetrieveCall Error {0}",x.Message);
			}
		}

		/// <summary>
		/// Removes the monitor keyed by the cross-reference ID. This works because OnMonitorStart
		/// returns the client ID as that cross-reference. No response is sent.
		/// </summary>
		private void OnMonitorStop(MonitorStop msg, string clientID)
		{
			try
			{
				LogUtil.Log("CrmMapper.OnMonitorStop {0}",msg.monitorCrossRefID);
				lock(evtLock)
				{
					if(m_monitors[msg.monitorCrossRefID] != null)
						m_monitors.Remove(msg.monitorCrossRefID);
				}
			}
			catch(Exception x)
			{
				LogUtil.Log("CrmMapper.OnMonitorStop Error {0}",x.Message);
			}
		}

		/// <summary>
		/// Accepts a monitor on the owner's current device, whether the request names that device
		/// or leaves it empty. The monitor is keyed by client ID, so a repeated start from the same
		/// client replaces its entry. The response is sent before SendCallStates replays the
		/// tracked calls, so the client learns its cross-reference ID before any events arrive.
		/// </summary>
		private void OnMonitorStart(MonitorStart msg, string clientID)
		{
			try
			{
				LogUtil.Log("CrmMapper.OnMonitorStart {0} for client {1}",msg.monitorObject.deviceObject, clientID);
				bool valid = false;
				if(string.IsNullOrEmpty(msg.monitorObject.deviceObject))
				{
					lock(evtLock)
						m_monitors[clientID] = m_owner.CurrentDevice.Number;
					valid = true;
				}
				else if(msg.monitorObject.deviceObject.Equals(m_owner.CurrentDevice.Number))
				{
					lock(evtLock)
						m_monitors[clientID] = m_owner.CurrentDevice.Number;
					valid = true;
				}
				else
				{					
					LogUtil.Log("CrmMapper.OnMonitorStart:  Invalid device object {0}",msg.monitorObject.deviceObject);
					CSTAErrorCode err = new CSTAErrorCode();
					err.Opcode = OPERATION.InvalidMonitoredDevice;
					m_cstaServer.SendMsg(err,clientID);
				}
				if(valid)
				{					
					MonitorStartResponse resp = new MonitorStartResponse();
					resp.monitorCrossRefID = clientID;
					m_cstaServer.SendMsg(resp,clientID);
					SendCallStates(clientID);
				}
			}
			catch(Exception x)
			{
				LogUtil.Log("CrmMapper.OnMonitorStop Error {0}",x.Message);
			}
		}

		/// <summary>
		/// Places a call only when the owner has neither an active nor a current call. No response
		/// is sent here: CstaCallState sends the MakeCallResponse when the new outbound call first
		/// appears. A second request before that response overwrites the pending client.
		/// </summary>
		private void OnMakeCall(MakeCall msg, string clientID)
		{
			try
			{
				LogUtil.Log("CrmMapper.OnMakeCall {0} for client {1}",msg.calledDirectoryNumber, clientID);
				if(m_owner.ActiveCall != null || m_owner.CurrentCall != null )
				{
					LogUtil.Log("CrmMapper.OnMakeCall Invalid state for operation");
					CSTAErrorCode err = new CSTAErrorCode();
					err.Opcode = OPERATION.UnacceptableStateForOperation;
					m_cstaServer.SendMsg(err,clientID);
				}
				else
				{	
					// save client for event callback
					m_makeCallClient = clientID;
					m_owner.InitiateDial(msg.calledDirectoryNumber);
				}
			}
			catch(Exception x)
			{
				LogUtil.Log("CrmMapper.OnMonitorStop Error {0}",x.Message);
			}
		}

		private void OnCstaLog(string s)
		{
			LogUtil.Log("CrmMapper.OnCstaLog: {0}", s);
		}

		/// <summary>
		/// Holds the call with the given ID, or the active call when the ID is empty. The response
		/// is sent right after ProcessHold, whatever the call's state was.
		/// </summary>
		private void OnHoldCall(HoldCall msg, string clientID)
		{
			try
			{
				if(!m_licensed)
				{
					LogUtil.Log("CrmMapper.OnHoldCall ignore without license");
					return;				
				}				
				LogUtil.Log("CrmMapper.OnHold {0} for client {1}",msg.callToBeHeld.callID, clientID);
				int id = 0;
				CallDescriptor cd = null;
				if(string.IsNullOrEmpty(msg.callToBeHeld.callID))
				{
					cd = m_owner.ActiveCall;
				}
				else
				{
					int.TryParse(msg.callToBeHeld.callID, out id);
					cd = m_owner.Calls.Find(id);
				}
				if(cd != null)
				{
					m_owner.ProcessHold(cd);
					HoldCallResponse resp = new HoldCallResponse();
					m_cstaServer.SendMsg(resp,clientID);
				}
				else
				{
					LogUtil.Log("CrmMapper.OnHoldCall Invalid CallID {0}",msg.callToBeHeld.callID);
					CSTAErrorCode err = new CSTAErrorCode();
					err.Opcode = OPERATION.UnacceptableStateForOperation;
					m_cstaServer.SendMsg(err,clientID);
				}
			}
			catch(Exception x)
			{
				LogUtil.Log("CrmMapper.OnMonitorStop Error {0}",x.Message);
			}
		}

		private void OnCstaError(ERRORS err)
		{
			LogUtil.Log("CrmMapper.OnCstaError: {0}", err);
		}

		/// <summary>
		/// Dials the digits only when the call ID resolves to a known call. No reply is sent in
		/// either case.
		/// </summary>
		private void OnDialDigits(DialDigits msg, string clientID)
		{
			try
			{
				if(!m_licensed)
				{
					LogUtil.Log("CrmMapper.OnDialDigits ignore without license");
					return;				
				}				
				LogUtil.Log("CrmMapper.OnDialDigits {0} for call {1}",msg.digits,msg.callID);
				int id = 0;
				int.TryParse(msg.callID, out id);
				CallDescriptor cd = m_owner.Calls.Find(id);
				if(cd != null)
				{
					m_owner.InitiateDial(msg.digits);
				}
			}
			catch(Exception x)
			{
				LogUtil.Log("CrmMapper.OnDialDigits Error {0}",x.Message);
			}
		}
		
		/// <summary>
		/// The call is looked up only to confirm that it exists. InitiateTransfer receives just the
		/// new destination and true, and no reply is sent.
		/// </summary>
		private void OnDeflectCall(DeflectCall msg, string clientID)
		{
			try
			{
				if(!m_licensed)
				{
					LogUtil.Log("CrmMapper.OnDeflectCall ignore without license");
					return;				
				}				
				LogUtil.Log("CrmMapper.OnDeflectCall to {0} for call {1}",msg.newDestination,msg.callToBeDiverted.callID);
				int id = 0;
				int.TryParse(msg.callToBeDiverted.callID, out id);
				CallDescriptor cd = m_owner.Calls.Find(id);
				if(cd != null)
				{
					m_owner.InitiateTransfer(msg.newDestination, true);
				}
			}
			catch(Exception x)
			{
				LogUtil.Log("CrmMapper.OnDeflectCall Error {0}",x.Message);
			}
		}

		/// <summary>
		/// Drops the departed client's monitor so that broadcasts stop addressing it.
		/// </summary>
		private void OnClientRemoved(string clientID)
		{
			LogUtil.Log("CrmMapper.OnClientRemoved {0}",clientID);
			try
			{
				lock(evtLock)
				{
					if(m_monitors[clientID] != null)
					{
						LogUtil.Log("CrmMapper.OnClientRemoved deleting monitor for {0}",clientID);
						m_monitors.Remove(clientID);
					}
				}
			}
			catch(Exception x)
			{
				LogUtil.Log("CrmMapper.OnMonitorStop Error {0}",x.Message);
			}
		}

		private void OnClientAdded(string clientID)
		{
			LogUtil.Log("CrmMapper.OnClientAdded {0}",clientID);
		}

		/// <summary>
		/// An empty or non-numeric call ID parses to 0. The drop then proceeds even when Find
		/// returns nothing, passing that result to HandleDrop, and the client gets a success
		/// response.
		/// </summary>
		private void OnClearConnection(ClearConnection msg, string clientID)
		{
			try
			{
				if(!m_licensed)
				{
					LogUtil.Log("CrmMapper.OnClearConnection ignore without license");
					return;				
				}				
				LogUtil.Log("CrmMapper.OnClearConnection {0}", msg.connectionToBeCleared.callID);
				int id = 0;
				int.TryParse(msg.connectionToBeCleared.callID, out id);

				CallDescriptor cd = m_owner.Calls.Find(id);
				if((id == 0)||(cd != null))
				{
					m_owner.HandleDrop(cd);
					ClearConnectionResponse resp = new ClearConnectionResponse();
					m_cstaServer.SendMsg(resp,clientID);
				}
				else
				{
					LogUtil.Log("CrmMapper.OnClearConnection Invalid CallID {0}",id);
					CSTAErrorCode err = new CSTAErrorCode();
					err.Opcode = OPERATION.UnacceptableStateForOperation;
					m_cstaServer.SendMsg(err,clientID);
				}
			}
			catch(Exception x)
			{
				LogUtil.Log("CrmMapper.OnClearConnection Error {0}",x.Message);
			}
		}

		/// <summary>
		/// Answers a call in this order: the call with the given ID, then any offering call, and
		/// finally, when the ID is 0 or unparsable, a new call from the owner. For example, an
		/// empty ID with nothing ringing calls NewCall and still replies AnswerCallResponse.
		/// </summary>
		private void OnAnswerCall(AnswerCall msg, string clientID)
		{
			try
			{
				if(!m_licensed)
				{
					LogUtil.Log("CrmMapper.OnAnswerCall ignore without license");
					return;				
				}				
				LogUtil.Log("CrmMapper.OnAnswerCall {0}",msg.callToBeAnswered.callID);
				int id = 0;
				bool success = false;
				int.TryParse(msg.callToBeAnswered.callID, out id);

				CallDescriptor cd = m_owner.Calls.Find(id);
				if(cd == null)
				{
					cd = m_owner.FindOfferingCall();				
				}
				if(cd != null)
				{
					m_owner.ProcessAnswer(cd);
					success = true;
				}
				else if(id == 0)
				{
					m_owner.NewCall();
					success = true;
				}
				else
				{
					LogUtil.Log("CrmMapper.OnAnswerCall Invalid CallID {0}",id);
					CSTAErrorCode err = new CSTAErrorCode();
					err.Opcode = OPERATION.UnacceptableStateForOperation;
					m_cstaServer.SendMsg(err,clientID);
				}
				if(success)
				{
					AnswerCallResponse resp = new AnswerCallResponse();
					m_cstaServer.SendMsg(resp,clientID);
				}
			}
			catch(Exception x)
			{
				LogUtil.Log("CrmMapper.OnAnswerCall Error {0}",x.Message);
			}
		}

		/// <summary>
		/// Answers device-information queries through the provider's collaboration interface. With
		/// deviceInfo set, it returns that device's terminal details. Without it, it returns the
		/// list of calling parties. In both cases the AssociateDataResponse is sent first and the
		/// data follows in a separate CallInformationEvent addressed to the same client.
		/// </summary>
		private void OnAssociateDataEvent(AssociateData msg, string clientID)
		{			
			if(!m_licensed)
			{
				LogUtil.Log("CrmMapper.OnAssociatedDataEvent ignore without license");
				return;				
			}				
			string device = string.Empty;
			TerminalInfo ti = null;
			RPCtiDevice prov = m_owner.Provider;
			ICollaboration collab = null;
			int i;
			AssociateDataResponse resp = new AssociateDataResponse();
			CSTAErrorCode err = new CSTAErrorCode();
			CallInformationEvent cie = null;
			Device dev = null;
			DeviceInfoListItem item = null;
			if(m_owner.HasCollaboration)
			{				
				collab = prov as ICollaboration;
			}
			else
			{
				// Without collaboration support the request is refused outright with
				// MonitoringNotSupported.
				err.Opcode = OPERATION.MonitoringNotSupported;
				m_cstaServer.SendMsg(err,clientID);
				return;
			}
			if(!string.IsNullOrEmpty(msg.deviceInfo))
			{	//	only requesting info for passed device
				device = msg.deviceInfo;
				ti = collab.ResolveExtension(device);
				if(ti != null)
				{
					m_cstaServer.SendMsg(resp,clientID);
					cie = new CallInformationEvent();
					cie.monitorCrossRefID = clientID;
					cie.device = new Device();
					cie.device.deviceIdentifier = device;
					cie.privateData = new CallInfoPrivate();

					DeviceInfo di = new DeviceInfo();
					di.deviceID = ti.Extension;
					di.addressInfo.address = ti.IPAddress;
					di.addressInfo.addressType = ADDRESS_TYPE.IPAddress;
					di.deviceKind = ti.TerminalKind.ToString();
					di.videoSignalPort = ti.SignalPort.ToString();
					di.mineAddressInfo.addressType = ADDRESS_TYPE.IPAddress;
					di.mineAddressInfo.address = ti.MyIPAddress;
					di.mineVideoSignalPort = ti.MySignalPort.ToString();		
					cie.privateData.UserPrivate.deviceInfoEx = di;
					m_cstaServer.SendMsg(cie,clientID);
					return;
				}
				err.Opcode = OPERATION.DeviceNotKnown;
				m_cstaServer.SendMsg(err,clientID);
				return;
			}
			List<CallingPartyInfo> list = collab.GetCallingParties();
			if(list==null)
			{
				err.Opcode = OPERATION.ObjectNotKnown;
				m_cstaServer.SendMsg(err,clientID);
				return;
			}
			m_cstaServer.SendMsg(resp,clientID);
			cie = new CallInformationEvent();
			cie.monitorCrossRefID = clientID;
			cie.device = new Device();
			// device is still empty here, because this branch covers the list query.
			cie.device.deviceIdentifier = device;
			cie.privateData = new CallInfoPrivate();			
			cie.privateData.UserPrivate.callingDeviceInfo = new System.Collections.ArrayList();

			// Each party appears twice: as a plain Device in callingDevice, and as a detailed item
			// in the private callingDeviceInfo list at the same index.
			for(i=0; i<list.Count; i++)
			{
				dev = new Device();
				dev.deviceIdentifier = list[i].Extension;
				cie.callingDevice.Add(dev);
				item = new DeviceInfoListItem();
				item.deviceID = list[i].Extension;
				item.deviceKind = list[i].TerminalKind.ToString();
				item.nickname = list[i].Nickname;
				item.exName = list[i].Name;
				item.jpnSyllabary = list[i].JapanSyllabary;
				cie.privateData.UserPrivate.callingDeviceInfo.Add(item);
			}

			m_cstaServer.SendMsg(cie,clientID);
		}

		private void RemoveHandlers()
		{
			// Detaches handlers from the current server. Initialize calls this before shutting the
			// server down and creating a new one.
			try
			{
				if(m_cstaServer == null)
					return; 
				// remove csta handlers
				m_cstaServer.AnswerCallEvent -= new XmlApiServer.AnswerCallEventEventHandler(OnAnswerCall);
				m_cstaServer.AssociateDataEvent -= new XmlApiServer.AssociateDataEventEventHandler(OnAssociateDataEvent);
				m_cstaServer.ClearConnectionEvent -= new XmlApiServer.ClearConnectionEventEventHandler(OnClearConnection);
				m_cstaServer.ClientAddedEvent -= new XmlApiServer.ClientAddedEventEventHandler(OnClientAdded);
				m_cstaServer.ClientRemovedEvent -= new XmlApiServer.ClientRemovedEventEventHandler(OnClientRemoved);
				m_cstaServer.DeflectCallEvent -= new XmlApiServer.DeflectCallEventEventHandler(OnDeflectCall);
				m_cstaServer.DialDigitsEvent -= new XmlApiServer.DialDigitsEventEventHandler(OnDialDigits);
				m_cstaServer.ErrorEvent -= new XmlApiServer.ErrorEventEventHandler(OnCstaError);
				m_cstaServer.HoldCallEvent -= new XmlApiServer.HoldCallEventEventHandler(OnHoldCall);
				m_cstaServer.LogEvent -= new XmlApiServer.LogEventEventHandler(OnCstaLog);
				m_cstaServer.MakeCallEvent -= new XmlApiServer.MakeCallEventEventHandler(OnMakeCall);
				m_cstaServer.MonitorStartEvent -= new XmlApiServer.MonitorStartEventEventHandler(OnMonitorStart);
				m_cstaServer.MonitorStopEvent -= new XmlApiServer.MonitorStopEventEventHandler(OnMonitorStop);
				m_cstaServer.RetrieveCallEvent -= new XmlApiServer.RetrieveCallEventEventHandler(OnRetrieveCall);
				m_cstaServer.SendUserInformationEvent -= new XmlApiServer.SendUserInformationEventEventHandler(OnSendUserInfoEvent);
				m_cstaServer.ShutdownEvent -= new XmlApiServer.ShutdownEventEventHandler(OnCstaShutdown);
				m_cstaServer.SingleStepConferenceCallEvent -= new XmlApiServer.SingleStepConferenceCallEventEventHandler(OnSingleStepConference);
				m_cstaServer.DeleteMessageEvent -= new XmlApiServer.DeleteMessageEventEventHandler(OnDeleteMessageEvent);
				m_cstaServer.PlayMessageEvent -= new XmlApiServer.PlayMessageEventEventHandler(OnPlayMessageEvent);
				m_cstaServer.RecordMessageEvent -= new XmlApiServer.RecordMessageEventEventHandler(OnRecordMessageEvent);
				m_cstaServer.ResumeRecordingEvent -= new XmlApiServer.ResumeRecordingEventEventHandler(OnResumeRecordingEvent);
				m_cstaServer.SuspendRecordingEvent -= new XmlApiServer.SuspendRecordingEventEventHandler(OnSuspendRecordingEvent);
			}
			catch(Exception x)
			{
				LogUtil.Log("CrmMapper.AddHandlers Error {0}",x.Message);
			}
		}

		/// <summary>
		/// Dispatch loop: waits up to one second for a signal, then drains the whole queue in FIFO
		/// order. If a handler throws, the error is logged and the events still queued are
		/// processed on the next wake, which comes with the next signal or within a second.
		/// </summary>
		private void EventProc()
		{
			DevEventArgs args;
			int handle;
			CallDescriptor call;
			DeviceDescriptor dev;
		
			while(true)
			{
				try
				{
					evtSignal.WaitOne(1000,true);
					while(evtList.Count > 0)
					{  
						// Taking items under the same lock that QueueEvent uses keeps an append
						// and a removal from interleaving.
						lock(evtList)
						{
							args = evtList[0] as DevEventArgs;
							evtList.RemoveAt(0);
						}
						if(args.EventType == DevEventType.ReleaseCall)
						{
							handle = (int)args.EventData;
							OnDeleteCall(handle);						
						}
						else if(args.EventType == DevEventType.CallStateChange)
						{
							call = args.EventData as CallDescriptor;
							OnCallState(call);
						}
						else if(args.EventType == DevEventType.DeviceChange)
						{
							dev = args.EventData as DeviceDescriptor;
							OnDeviceChange(dev);
						}
					}
				}
				catch(ThreadAbortException x)
				{
					LogUtil.Log("CrmMapper.EventProc: " + x.Message);
					LogUtil.Log("CrmMapper.EventProc Aborted");
					break;
				}
				catch(Exception x)
				{
					LogUtil.Log("CrmMapper.EventProc Error: {0}",x.Message);
				}
			}
		}

		/// <summary>
		/// Checks for a server and for the license under evtLock, logging when unlicensed. No
		/// message is sent to monitors.
		/// </summary>
		private void OnDeviceChange(DeviceDescriptor dev)
		{
			try
			{				
				if(m_cstaServer == null)
					return;
				lock(evtLock)
				{					
					if((m_monitors.Count > 0)&&!m_licensed)
					{
						LogUtil.Log("CrmMapper.OnDeviceChange ignore without license");
						return;				
					}				
				}
			}
			catch(Exception x)
			{
				LogUtil.Log("CrmMapper.OnDeviceChange Error {0}",x.Message);
			}
		}

		/// <summary>
		/// Handles a queued release. Under evtLock it removes the tracked call, cancels any
		/// pending-ID wait for it, and sends a CallClearedEvent to every monitor. The
		/// previous-state record is dropped even when the call was untracked or unlicensed, so a
		/// reused handle starts with no prior state.
		/// </summary>
		private void OnDeleteCall(int handle)
		{
			try
			{
				int i;
				CallDescriptor call;
				CallClearedEvent evt;
                int monId;
				string monXref;
				lock(evtLock)
				{
					if(!m_licensed)
					{
						LogUtil.Log("CrmMapper.OnDeleteCall ignore without license");
					}
					else
					{
						for(i=0;i<m_calls.Count; i++)
						{
							if(m_calls[i].Handle == handle)
							{
								call = m_calls[i];
								m_calls.RemoveAt(i);
								// Removing the call from m_pendingID makes a running
								// WaitFor*IdProc skip its later report.
								if(m_pendingID.Contains(call))
									m_pendingID.Remove(call);
								if(m_monitors.Count > 0)
								{
									evt = new CallClearedEvent();
									evt.cause = CAUSE.Normal;
									evt.clearedCall.callID = handle.ToString();
									evt.clearedCall.deviceID = m_owner.CurrentExtension;
									evt.privateData.@private.keyNumber = call.Address.ToString();
									for(monId=0; monId<m_monitors.Count; monId++)
									{
										monXref = m_monitors.GetKey(monId);
										evt.monitorCrossRefID = monXref;
										LogUtil.Log("CrmMapper.OnDeleteCall:  Send Call Cleared Event to {0}",monXref);
										m_cstaServer.SendMsg(evt,monXref);
									}
								}
								break;
							}
						}
					}
					if(m_prevStateList.ContainsKey(handle))
						m_prevStateList.Remove(handle);
				}
			}
			catch(Exception x)
			{
				LogUtil.Log("CrmMapper.OnDeleteCall Error: {0}",x.Message);
			}
		}

		#region Threaded Event Handlers
		/// <summary>
		/// Called on a thread-pool thread. It re-posts itself to the main form's thread with
		/// BeginInvoke, where InvokeRequired is false, and then opens playback with the file path
		/// as both arguments.
		/// </summary>
		internal void PlayMessage(object state)
		{
			try
			{
				if((m_owner.MainForm != null) && m_owner.MainForm.InvokeRequired)
				{
					m_owner.MainForm.BeginInvoke(new WaitCallback(PlayMessage),new object[]{state});
				}
				else
				{
					string filename = state.ToString();
					m_owner.PlaybackShow(filename,filename);
				}
			}
			catch(Exception x)
			{
				LogUtil.Log("CrmMapper.PlayMessage Error: {0}",x.Message);
			}
		}
		#endregion 

		/// <summary>
		/// Maps a call state to a CSTA event and sends it to every monitor, or only to the one
		/// matching xrefid when that is given. It runs only when licensed and at least one monitor
		/// exists, so calls are tracked only while monitored. Out-of-order states are rewritten so
		/// a client sees a coherent sequence, and repeated states are dropped. A change in the
		/// derived monitor status queues a device change.
		/// </summary>
		internal void CstaCallState(CallDescriptor call, string xrefid)
		{
			try
			{
				if(!m_licensed)
				{
					LogUtil.Log("CrmMapper.CstaCallState ignore without license");
					return;				
				}
				if(m_monitors.Count > 0)
				{
					LogUtil.Log("CrmMapper.CstaCallState for {0}",call);
					MONITOR_STATUS state = m_lastStatus;
					EstablishedEvent established = null;
					OriginatedEvent origin = null;
					NetworkReachedEvent reach = null;
					DeliveredEvent deliver = null;
					ConnectionClearedEvent conClear = null;
					CallClearedEvent callClear = null;
					HeldEvent held = null;
					TransferredEvent transfer = null;
					FailedEvent fail = null;
					RetrievedEvent retrieve = null;
					ConferencedEvent confer = null;
					object evtBase = null;
					bool sendit = false;
					// Prefers the owner's current descriptor for this handle over the copy passed
					// in, which may be stale.
					CallDescriptor cd = m_owner.Calls.Find(call.Handle);
					if(cd != null)
						call = cd;
					CallStates callState = call.State;
					CallStates prevState = (CallStates)(-1);
					if(!m_calls.Contains(call))
					{
						m_calls.Add(call);
						// fix csta connections for outgoing calls
						if(!string.IsNullOrEmpty(m_makeCallClient))
						{
							// Only an outbound call answers a pending MakeCall. An inbound call
							// first seen in the meantime leaves the client waiting.
							if(call.Outbound)
							{
								MakeCallResponse resp = new MakeCallResponse();
								resp.callingDevice.callID = call.Handle.ToString();
								resp.callingDevice.deviceID = m_owner.CurrentDevice.Number;
								LogUtil.Log("CrmMapper.CstaCallState:  Send Make call response");
								m_cstaServer.SendMsg(resp,m_makeCallClient);
								m_makeCallClient = string.Empty;
							}
							else
							{
								LogUtil.Log("CrmMapper.CstaCallState:  Don't send response for inbound call {0}",call);
							}
						}
					}
					// make sure call state and previous states are not already reported
					if(m_prevStateList.ContainsKey(call.Handle))
						prevState = m_prevStateList[call.Handle];
					// fix csta connection issues
					if((callState == CallStates.Delivered)||(callState == CallStates.Failed))
					{
						// Example: a call first seen in Delivered is reported as Dialing, which
						// produces an OriginatedEvent. The next Delivered follows Dialing and
						// becomes Proceeding, which produces NetworkReached. A third Delivered
						// produces a DeliveredEvent.
						if((prevState == CallStates.Dialing)&&(callState == CallStates.Delivered))
						{	// state loop during transfer
							LogUtil.Log("CrmMapper.CstaCallState:  Switch call state from {0} to Proceeding for {1}",callState,call);
							callState = CallStates.Proceeding;
						}
						else if((prevState == (CallStates)(-1))||(prevState == CallStates.NoChange))
						{
							LogUtil.Log("CrmMapper.CstaCallState:  Start with Dialing state for call {0}",call);
							callState = CallStates.Dialing;
						}
					}
					else if((callState == CallStates.Proceeding))
					{	// if proceeding came in before dialing...
						if((prevState == (CallStates)(-1))||(prevState == CallStates.NoChange))
						{
							LogUtil.Log("CrmMapper.CstaCallState:  Start with Dialing state for call {0}",call);
							callState = CallStates.Dialing;
						}
					}
					else if((callState == CallStates.Idle))
					{
						// Idle becomes Disconnected only when the call has reported some other
						// state before and more events are already queued.
						if((prevState != CallStates.Disconnected)&&(prevState != (CallStates)(-1))&&(evtList.Count > 0))
						{
							LogUtil.Log("CrmMapper.CstaCallState:  Switch call state from Idle to Disconnected {0}",call);
							callState = CallStates.Disconnected;
						}
					}
					// Repeats are dropped. The exception is a transfer-reason Offering or
					// Connected, which is sent again so clients see the transfer cause.
					if(prevState == callState)
					{
						if((call.Reason == CallReasons.Transfer)&& ((callState == CallStates.Offering)||(callState == CallStates.Connected)))
						{
							LogUtil.Log("CrmMapper.CstaCallState:  Send Delivered/Established Event with reason = Transfer");
						}
						else
						{
							LogUtil.Log("CrmMapper.CstaCallState:  Ignore redundant state change of {0}",callState);
							return;
						}
					}
					// add in previous state for checks above
					m_prevStateList[call.Handle] = callState;
					// The pending-transfer mark is cleared as soon as that call reports anything
					// but Disconnected. The Held case below sets it again while the call stays in
					// OnHoldPendTransfer.
					if((call.Handle == m_pendTransfer) && (callState != CallStates.Disconnected))
					{
						LogUtil.Log("CrmMapper.CstaCallState:  Clear Pending Transfer flag");
						m_pendTransfer = 0;
					}
					// Conferencing, Dialtone, NoChange and unlisted states produce no event
					// object, so nothing is sent for them.
					switch(callState)
					{
						case CallStates.Dialtone:
							state = MONITOR_STATUS.Originating;	
							break;
						case CallStates.Failed:
							state = MONITOR_STATUS.Originating;
							fail = new FailedEvent();
							fail.cause = CAUSE.BusyDestination;
							fail.localConnectionInfo = LOCAL_CONNECTION_INFO.Alerting;
							fail.failedConnection.callID = call.Handle.ToString();
							fail.failedConnection.deviceID = m_owner.CurrentDevice.Number;
							fail.failingDevice.deviceIdentifier = m_owner.CurrentDevice.Number;
							fail.callingDevice.deviceIdentifier = call.CallerID;
							fail.calledDevice.deviceIdentifier = call.CalledID;
							fail.privateData.@private.keyNumber = call.Address.ToString();
							evtBase =fail;
							break;
						case CallStates.Connected:
							state = MONITOR_STATUS.Active;
							// For a conference, the event lists every child call that still
							// exists, using the child's far party as both the old and the new
							// connection.
							if(call.IsConferenceCall)
							{	//	add a conferenced event with child call list after the first person has been added
								confer = new ConferencedEvent();
								confer.primaryOldCall.callID = call.Handle.ToString();
								confer.primaryOldCall.deviceID = m_owner.CurrentDevice.Number;
								confer.conferencingDevice.deviceIdentifier = m_owner.CurrentDevice.Number;
								for(int i=0; i<call.ChildCallCount; i++)
								{
									CallDescriptor child = m_owner.Calls.Find(call.GetChildHandleAt(i));
									if(child != null)
									{
										ConnectionListItem cli = new ConnectionListItem();
										cli.newConnection.callID = child.Handle.ToString();
										if(child.Inbound)
											cli.newConnection.deviceID = child.CallerID;
										else
											cli.newConnection.deviceID = child.CalledID;
										cli.oldConnection.callID = cli.newConnection.callID;
										cli.oldConnection.deviceID = cli.newConnection.deviceID;
										cli.endpoint.deviceID = m_owner.CurrentDevice.Number;
										confer.conferenceConnections.Add(cli);
									}
								}
								confer.privateData.@private.keyNumber = call.Address.ToString();
								confer.cause = CAUSE.ChangeHoldSource;
								evtBase = confer;
							}
							else
							{
								// A call reconnecting from Held is reported as Retrieved rather
								// than Established.
								if(call.PreviousState == CallStates.Held)
								{
									retrieve = new RetrievedEvent();
									retrieve.calledDevice.deviceIdentifier = call.CalledID;
									retrieve.retrievedConnection.callID = call.Handle.ToString();
									retrieve.retrievedConnection.deviceID = m_owner.CurrentDevice.Number;
									retrieve.retrievingDevice.deviceIdentifier = m_owner.CurrentDevice.Number;
									retrieve.cause = CAUSE.Recall;
									retrieve.localConnectionInfo = LOCAL_CONNECTION_INFO.Connected;
									retrieve.privateData.@private.keyNumber = call.Address.ToString();
									evtBase = retrieve;
								}
								else
								{
									established = new EstablishedEvent();
									established.calledDevice.deviceIdentifier = call.CalledID;
									established.callingDevice.deviceIdentifier = call.CallerID;
									established.establishedConnection.callID = call.Handle.ToString();
									established.establishedConnection.deviceID = m_owner.CurrentExtension;
									established.answeringDevice.deviceIdentifier = m_owner.CurrentExtension;
									established.cause = CAUSE.NewCall;
									if(call.Reason == CallReasons.Transfer)
									{
										established.cause = CAUSE.Transfer;
									}
									else if(call.IsConsultCall)
									{
										established.cause = CAUSE.Consultation;
									}
									established.lastRedirectionDevice.ItemElementType = LAST_REDIRECTION_DEVICE.none;								
									established.privateData.@private.keyNumber = call.Address.ToString();
									// The trunk is zero-padded to three digits, e.g. trunk 7
									// becomes "007".
									if(call.Trunk > 0)
										established.associatedCallingDevice.deviceIdentifier = call.Trunk.ToString(@"000");
									evtBase = established;
								}
							}
							break;
						case CallStates.Conferencing:
							LogUtil.Log("CrmMapper.CstaCallState:  Ignore Conferenced event for call {0}",call);
							break;
						case CallStates.Dialing:
							state = MONITOR_STATUS.Originating;
							origin = new OriginatedEvent();
							// This cross-reference ID is a placeholder. The send loop below
							// overwrites it for each monitor.
							origin.monitorCrossRefID = m_makeCallClient;
							origin.originatedConnection.callID = call.Handle.ToString();
							origin.originatedConnection.deviceID = m_owner.CurrentDevice.Number;
							origin.callingDevice.deviceIdentifier = m_owner.CurrentDevice.Number;
							origin.calledDevice.deviceIdentifier = call.CalledID;
							origin.privateData.@private.keyNumber = call.Address.ToString();
							origin.localConnectionInfo = LOCAL_CONNECTION_INFO.Connected;
							origin.cause = CAUSE.MakeCall;
							if(call.IsConsultCall)
							{
								origin.cause = CAUSE.Consultation;
							}
							evtBase = origin;
							break;

						case CallStates.NoChange:
							state = MONITOR_STATUS.Originating;	
							break;
						case CallStates.Proceeding: 
							state = MONITOR_STATUS.Originating;	
							reach = new NetworkReachedEvent();
							reach.monitorCrossRefID = m_makeCallClient;
							reach.outboundConnection.callID = call.Handle.ToString();
							reach.outboundConnection.deviceID = m_owner.CurrentDevice.Number;
							reach.callingDevice.deviceIdentifier = m_owner.CurrentDevice.Number;
							reach.calledDevice.deviceIdentifier = call.CalledID;
							if(call.Trunk > 0)
								reach.networkInterfaceUsed.deviceIdentifier = call.Trunk.ToString(@"000");
							reach.lastRedirectionDevice.ItemElementType = LAST_REDIRECTION_DEVICE.none;
							reach.cause = CAUSE.NewCall;
							if(call.IsConsultCall)
							{
								reach.cause = CAUSE.Consultation;
							}
							reach.privateData.@private.keyNumber = call.Address.ToString();
							evtBase = reach;
							break;

						case CallStates.Delivered:
							state = MONITOR_STATUS.Originating;
							deliver = new DeliveredEvent();
							deliver.monitorCrossRefID = m_makeCallClient;
							deliver.connection.callID = call.Handle.ToString();
							deliver.connection.deviceID = m_owner.CurrentDevice.Number;
							deliver.callingDevice.deviceIdentifier = m_owner.CurrentDevice.Number;
							deliver.calledDevice.deviceIdentifier = call.CalledID;
							deliver.alertingDevice.deviceIdentifier = call.CalledID;
							deliver.lastRedirectionDevice.ItemElementType = LAST_REDIRECTION_DEVICE.none;
							deliver.localConnectionInfo = LOCAL_CONNECTION_INFO.Connected;
							deliver.cause = CAUSE.Alerting;
							if(call.IsConsultCall)
							{
								deliver.cause = CAUSE.Consultation;
							}
							deliver.privateData.@private.keyNumber = call.Address.ToString();
							evtBase = deliver;
							break;

						case CallStates.Offering:
							state = MONITOR_STATUS.Alerting;
							deliver = new DeliveredEvent();
							if(string.IsNullOrEmpty(call.CalledID))
								deliver.calledDevice.deviceIdentifier = m_owner.CurrentExtension;
							else
								deliver.calledDevice.deviceIdentifier = call.CalledID;
							deliver.connection.deviceID = m_owner.CurrentExtension;
							deliver.connection.callID = call.Handle.ToString();
							deliver.callingDevice.deviceIdentifier = call.CallerID;
							deliver.alertingDevice.deviceIdentifier = m_owner.CurrentExtension;
							deliver.lastRedirectionDevice.ItemElementType = LAST_REDIRECTION_DEVICE.none;
							if(!string.IsNullOrEmpty(call.RedirectingID))
							{
								deliver.lastRedirectionDevice.Item = call.RedirectingID;
								deliver.lastRedirectionDevice.ItemElementType = LAST_REDIRECTION_DEVICE.SipUriAddress;
							}
							deliver.privateData.@private.keyNumber = call.Address.ToString();
							if(call.Trunk > 0)
								deliver.associatedCalledDevice.deviceIdentifier = call.Trunk.ToString(@"000");
							// A call recalling, or one that was connected before and returns from
							// Held, is marked Recall with status RequestingFeature. Otherwise the
							// cause is Transfer when the reason has the Transfer flag, else
							// Redirected.
							if(call.IsRecalling || (call.HasBeenConnected && (call.PreviousState == CallStates.Held)))//	wake from hold
							{
								deliver.cause = CAUSE.Recall;
								state = MONITOR_STATUS.RequestingFeature;
							}
							else if((call.Reason & CallReasons.Transfer) == CallReasons.Transfer)
							{
								deliver.cause = CAUSE.Transfer;		
							}
							else
							{
								deliver.cause = CAUSE.Redirected;			
							}
							evtBase = deliver;
							break;

						case CallStates.Held:
						case CallStates.OnHold:
						case CallStates.OnHoldPendTransfer:
							state = MONITOR_STATUS.OnHold;
							held = new HeldEvent();
							// Reads call.State rather than the normalised callState. The held
							// states are never rewritten above, so the two agree here.
							if(call.State == CallStates.OnHoldPendTransfer)
							{
								held.cause = CAUSE.Transfer;
								m_pendTransfer = call.Handle;
							}
							else if(call.State == CallStates.OnHold)
							{
								held.cause = CAUSE.ChangeHoldSource;
							}
							else
							{
								held.cause = CAUSE.NewCall;
							}
							held.heldConnection.callID = call.Handle.ToString();
							held.holdingDevice.deviceIdentifier = m_owner.CurrentDevice.Number;
							if(call.Inbound)
								held.heldConnection.deviceID = call.CallerID;
							else
								held.heldConnection.deviceID = call.CalledID;
							held.privateData.@private.keyNumber = call.Address.ToString();
							evtBase = held;
							break;

						case CallStates.Disconnected:
							state = MONITOR_STATUS.Null;	
							// A disconnect becomes a TransferredEvent when the call's reason is
							// Transfer or the call was left pending transfer. Sending it also
							// clears the pending mark.
							if((call.Reason == CallReasons.Transfer)||(m_pendTransfer == call.Handle))
							{	//	clear connection with transferred event
								transfer = new TransferredEvent();
								transfer.transferredToDevice.deviceIdentifier = call.RedirectingID;
								ConnectionListItem xfCon = new ConnectionListItem();
								xfCon.endpoint.deviceID = m_owner.CurrentExtension;
								xfCon.oldConnection.callID = call.Handle.ToString();
								xfCon.oldConnection.deviceID = m_owner.CurrentExtension;
								transfer.primaryOldCall.callID = call.Handle.ToString();
								transfer.primaryOldCall.deviceID = m_owner.CurrentExtension;
								transfer.transferredConnections.Add(xfCon);
								transfer.transferringDevice.deviceIdentifier = m_owner.CurrentDevice.Number;
								transfer.cause = CAUSE.Transfer;
								transfer.privateData.@private.keyNumber = call.Address.ToString();
								evtBase = transfer;
								m_pendTransfer = 0;
							}
							else
							{	//	clear call with cleared event
								conClear = new ConnectionClearedEvent();
								conClear.cause = CAUSE.Normal;
								conClear.droppedConnection.callID = call.Handle.ToString();
								conClear.droppedConnection.deviceID = m_owner.CurrentDevice.Number;
								conClear.releasingDevice.deviceIdentifier = m_owner.CurrentDevice.Number;
								conClear.privateData.@private.keyNumber = call.Address.ToString();
								evtBase = conClear;
							}
							break;

						case CallStates.Idle:
							// The device's service state sets the monitor status. The call is then
							// dropped from tracking and its reported state is forgotten, so the
							// same handle can start over.
							if((m_owner.CurrentDevice.CurrentState != DeviceStates.Inservice) && (m_owner.CurrentDevice.CurrentState != DeviceStates.ExtOutOfService))
								state = MONITOR_STATUS.Idle;
							else if(m_owner.CurrentDevice.CurrentState == DeviceStates.Inservice)
								state = MONITOR_STATUS.Active;
							else if(m_owner.CurrentDevice.CurrentState == DeviceStates.ExtOutOfService)
								state = MONITOR_STATUS.Alerting;
							callClear = new CallClearedEvent();
							callClear.cause = CAUSE.Normal;
							callClear.clearedCall.callID = call.Handle.ToString();
							callClear.clearedCall.deviceID = m_owner.CurrentDevice.Number;
							callClear.privateData.@private.keyNumber = call.Address.ToString();												
							evtBase = callClear;
							if(m_calls.Contains(call))
								m_calls.Remove(call);
							if(m_prevStateList.ContainsKey(call.Handle))
								m_prevStateList.Remove(call.Handle);
							break;

						default:
							break;
					}
					// Each monitor readdresses whichever event object was built before it is sent.
					// With xrefid set, for example during a SendCallStates replay, only the
					// matching key (compared case-insensitively) receives it.
					for(int mon=0; mon< m_monitors.Count; mon++)
					{
						string xr = m_monitors.GetKey(mon);
						if(null != evtBase)
						{							
							if(callClear != null)
								callClear.monitorCrossRefID = xr;
							if(conClear != null)
								conClear.monitorCrossRefID = xr;
							if(held != null)
								held.monitorCrossRefID = xr;
							if(deliver != null)
								deliver.monitorCrossRefID = xr;
							if(reach != null)
								reach.monitorCrossRefID = xr;
							if(established != null)
								established.monitorCrossRefID = xr;
							if(origin != null)
								origin.monitorCrossRefID = xr;
							if(fail != null)
								fail.monitorCrossRefID = xr;
							if(retrieve != null)
								retrieve.monitorCrossRefID = xr;
							if(transfer != null)
								transfer.monitorCrossRefID = xr;
							sendit = true;
							if(!string.IsNullOrEmpty(xrefid))
							{
								sendit = string.Compare(xrefid,xr,true)==0;
							}
							if(sendit)
							{
								LogUtil.Log("CstaCallState:  Send Event {0} to {1}",evtBase.GetType().ToString(), xr);
								m_cstaServer.SendMsg(evtBase,xr);
							}
						}

					}
					// state started as m_lastStatus, so only states that derive a different status
					// queue a device change.
					if(state != m_lastStatus)
					{
						DeviceChange(m_owner.CurrentDevice);
					}
				}	
			}
			catch(Exception x)
			{
				LogUtil.Log("CrmMapper.CstaCallState Error {0}",x.Message);
			}
		}
		#endregion
		#endregion

		/// <summary>
		/// Legacy-mode reporting. Nothing is sent without a connected client, or for hidden,
		/// conference, consult or invalid calls. Inbound calls map to ringing, answer or disconnect
		/// messages. Outbound calls are reported only when they match a number that was requested
		/// through DIALOUT.
		/// </summary>
		internal void CrmCallState(CallDescriptor call)
		{
			string evt = null;
			if(m_client == null)
				return;
			if(call.IsHidden || call.IsConferenceCall || call.IsConsultCall || !call.IsValid)
				return;
			if(call.Inbound)
			{
				switch(call.State)
				{
					case CallStates.Offering:
						if((call.CallerID != null)&&(call.CallerID.Length>0))
						{	// pass ACCD calls as external
							// Example: with DialPlanLength 4 and no trunk, caller "2001" is
							// reported as internal, while "0312345678", or any call arriving on a
							// trunk, is reported as external.
							if(call.Trunk>0 || call.CallerID.Length>m_owner.DialPlanLength)
							{	
								evt = EXT_RINGING;
							}
							else
							{	// pass Tie calls as internal
								evt = INT_RINGING;
							}
						}
						break;
					case CallStates.Connected:
						// ANSWER is sent only when HasBeenConnected is false.
						if(!call.HasBeenConnected)
							evt = ANSWER;
						break;
					case CallStates.Disconnected:
						evt = DISCONNECTED;
						break;
					case CallStates.Idle:
						evt = DISCONNECTED;
						break;
				}
				if(evt != null)
				{
					SendCallStatus(call, evt);				
				}
			}
			else
			{
				string toRem = null;
				string endNum = null;
				foreach(string num in m_dialList.Keys)
				{
					if(call.CalledID != null)
					{
						StringBuilder sb = new StringBuilder();
						// Keeps only the digits of the called number, e.g. "9-555-1234" becomes
						// "95551234".
						for(int i=0; i<call.CalledID.Length;i++)
						{
							if(char.IsDigit(call.CalledID[i]))
								sb.Append(call.CalledID[i]);
						}
						endNum = sb.ToString();
						// Trunk calls match a requested number by suffix and internal calls by
						// exact equality. For example, "95551234" on trunk 3 matches "5551234".
						if((endNum.EndsWith(num)&& (call.Trunk > 0))||(endNum.Equals(num)&&(call.Trunk<=0)))
						{
							switch(call.State)
							{
								case CallStates.Delivered:
								case CallStates.Proceeding:
									evt = STATUS_OFFERING;
									break;
								case CallStates.Connected:
									evt = STATUS_ANSWERED;
									break;
								case CallStates.Failed:
									if(!call.HasBeenConnected)
										evt = STATUS_BUSY;
									break;
								case CallStates.Idle:
								case CallStates.Disconnected:
									evt = STATUS_DISCONNECTED;
									toRem = num;
									break;
							}
							// A status is sent only when it differs from the last one stored for
							// that number, so repeated states are not sent again.
							if((evt != null)  && (String.Compare(evt, m_dialList[num], true) != 0))
							{
								m_dialList[num] = evt;
								SendOutboundStatus(DIAL_TAG, num, evt, System.Convert.ToString(call.Handle,16));
							}
							// Only the first matching number is handled for each state change.
							break;
						}
						else
						{
							if(toRem != null)
								m_dialList.Remove(toRem);				
						}
					}
				}
				// Removal waits until after the foreach loop, because changing the collection
				// during enumeration of Keys would break the enumerator.
				if(toRem != null)
					m_dialList.Remove(toRem);
			}
		}

		#region Service startup/shutdown
		public bool Available 
		{
			get {return true;}
		}

		public int ProviderNumber
		{
			get {return m_num;}
		}
		public bool CanUserPop { get { return false; } }
		

		/// <summary>
		/// Tears down any previous receiver thread, dispatch thread, listener and CSTA server, and
		/// clears the tracked calls and monitors. It then starts either the CSTA server or the
		/// legacy receiver, plus a new dispatch thread. It returns false only when an exception
		/// escapes. Calling it again restarts everything.
		/// </summary>
		public bool Initialize()
		{
			try
			{
				if(receiver != null)
				{
					try{receiver.Abort();receiver=null;}catch{}
				}
				if(evtDispatch != null)
				{
					try{evtDispatch.Abort();evtDispatch=null;}catch{}
				}
				if(m_sock != null)
				{
					try{m_sock.Stop();m_sock=null;}catch{}	
				}
				if(m_cstaServer != null)
				{
					RemoveHandlers();
					m_cstaServer.Shutdown();
					m_cstaServer = null;
				}
				m_calls.Clear();
				m_monitors.Clear();
				if(useCsta)
				{
					LogUtil.Log("CrmMapper.Initialize using CSTA mode");
					// The CSTA server starts on m_port. If it comes online, its actual port is
					// adopted and written to the INI file. If it does not, the last error is
					// logged and the handlers are still attached.
					m_cstaServer = new XmlApiServer(m_port);
					if(m_cstaServer.IsOnline)
					{
						m_port = m_cstaServer.Port;
						SyncSettings();	// update ini file
					}
					else if(m_cstaServer.LastError != null)
					{
						LogUtil.Log("CrmMapper.Initialize failed: {0}", m_cstaServer.LastError);
					}
					AddHandlers();
				}
				else
				{
					LogUtil.Log("CrmMapper.Initialize using legacy mode");
					receiver = new Thread(new ThreadStart(rxDelegate));
					receiver.IsBackground = true;
					receiver.Start();
				}
				evtDispatch = new Thread(new ThreadStart(EventProc));
				evtDispatch.IsBackground = true;
				evtDispatch.Name = @"CrmMapperEventThread";
				// The queue is emptied just before the new dispatch thread starts, so events
				// queued while no consumer ran are discarded.
				evtList.Clear();
				evtDispatch.Start();
				return true;
			}
			catch(Exception x)
			{
				Console.WriteLine("CRMMapper.Initialize error: " + x.Message);
			}
			return false;
		}

		/// <summary>
		/// Closes the legacy client first, which ends any read the receiver thread is blocked in,
		/// then aborts both threads and stops the listener and server. Any exception is swallowed,
		/// and a failure part-way leaves the later resources running.
		/// </summary>
		public void Shutdown()
		{
			try
			{
				if(m_client != null)
				{
					m_client.Close();
					m_client = null;
				}
				if(receiver != null)
				{
					receiver.Abort();
					receiver = null;
				}
				if(evtDispatch != null)
				{
					evtDispatch.Abort();
					evtDispatch = null;
				}
				if(m_sock != null)
				{
					m_sock.Stop();
					m_sock= null;
				}
				if(m_cstaServer != null)
				{
					m_cstaServer.Shutdown();
					m_cstaServer = null;
				}
			}
			catch{}
		}
		#endregion

		#region ContactManager implementation
		/// <summary>
		/// Does no lookup. It only marks the entry as displayed.
		/// </summary>
		public bool ShowContact(string number, CallTableEntry entry)
		{
			entry.entryDisplayed = true;
			return true;
		}

		/// <summary>
		/// Does no lookup. It marks the entry as looked up and displayed straight away.
		/// </summary>
		public bool FindContact(string number, CallTableEntry entry)
		{
			entry.LookupComplete = true;
			entry.entryDisplayed = true;
			return true;
		}
		
		public void CallStateChanged(CallDescriptor call)
		{
			// Queued instead of handled inline, so state changes are processed on the dispatch
			// thread in arrival order.
			QueueEvent(new DevEventArgs(this, DevEventType.CallStateChange, call));
		}

		public CallEntryList CallEntries
		{
			set{m_entryList = value;}
			get{return m_entryList;}
		}
		#endregion

		#region Methods
		/// <summary>
		/// Pauses one second before shutting down the client that ForwardUserInfo used.
		/// </summary>
		private void ClientShutdown(object state)
		{
			try
			{
				XmlApiClient client = state as XmlApiClient;
				Thread.Sleep(1000);
				client.Shutdown();
			}
			catch(Exception x)
			{
				LogUtil.Log("XmlClient Shutdown Error: {0}", x.Message);
			}
		}
		/// <summary>
		/// Sends user data to another terminal. The destination address is taken from DestInfo, or
		/// else by resolving existingCall.deviceID through collaboration. The data is sent over an
		/// XmlApiClient to that address on this server's own port. Afterwards the requesting client
		/// receives a response or an error code. For example, an unresolvable extension leaves no
		/// address, so the reply is DeviceNotKnown.
		/// </summary>
		private void ForwardUserInfo(object state)
		{
			ForwardRequest fr = state as ForwardRequest;
			SendUserInformation msg = fr.UserInformation;
			// This code is still set when the client connects but SendCallInformation returns
			// false.
			OPERATION err = OPERATION.DeviceNotOfferable;
			bool success = false;
			string xref = string.Empty;
			try
			{
				CallInformationEvent cie = new CallInformationEvent();
				cie.userData = msg.userData;
				string xtn = string.Empty;
				xref = msg.existingCall.deviceID;
				ADDRESS_TYPE xtype = ADDRESS_TYPE.IPAddress;
				if((msg.privateData != null) && (msg.privateData.DestInfo != null))
				{
					xtn = msg.privateData.DestInfo.destinationAddressInfo.address;
					xtype = msg.privateData.DestInfo.destinationAddressInfo.addressType;
				}
				if(string.IsNullOrEmpty(xtn) && !string.IsNullOrEmpty(msg.existingCall.deviceID))
				{
					xref = msg.existingCall.deviceID;
					ICollaboration collab = m_owner.Provider as ICollaboration;
					LogUtil.Log("CrmMapper.ForwardUserInfo Resolve Extension {0}", xref);
					TerminalInfo ti = collab.ResolveExtension(xref);
					if(ti != null)
					{
						xtn = ti.IPAddress;
						xtype = ADDRESS_TYPE.IPAddress;
					}
					else
					{
						err = OPERATION.CommandFailed;
					}
				}
				if(!string.IsNullOrEmpty(xtn))
				{
					LogUtil.Log("CrmMapper.ForwardUserInfo to {0}:{1}", xtn, m_port);
					XmlApiClient client = new XmlApiClient(xtn, m_port);
					if(client.Connected)
						success = client.SendCallInformation(xref, msg.userData.Item);
					else
						err = OPERATION.CommandFailed;
					// The client is shut down on a separate work item, after ClientShutdown's
					// one-second pause.
					ThreadPool.QueueUserWorkItem(new WaitCallback(ClientShutdown), client);
				}
				else
				{
					err = OPERATION.DeviceNotKnown;
				}
			}
			catch(Exception x)
			{
				LogUtil.Log("CrmMapper.ForwardUserInfo Error: {0}",x.Message);
				// Any exception thrown while preparing or sending is reported as
				// InvalidCorrelatorData.
				err = OPERATION.InvalidCorrelatorData;
			}
			if(success)
			{
				SendUserInformationResponse resp = new SendUserInformationResponse();
				m_cstaServer.SendMsg(resp,fr.ClientID);
			}
			else
			{				
				CSTAErrorCode evt = new CSTAErrorCode();
				evt.Opcode = err;
				LogUtil.Log("CrmMapper.ForwardUserInfo Failed: {0}", err);
				m_cstaServer.SendMsg(evt,fr.ClientID);
			}
		}

		/// <summary>
		/// Dispatch-thread handler for a state change. It holds evtLock throughout, including its
		/// short waits for missing IDs, and then reports the call through CSTA or legacy mode. A
		/// newer state supersedes any pending-ID wait for the same call.
		/// </summary>
		private void OnCallState(CallDescriptor call)
		{
			lock(evtLock)
			{					
				LogUtil.Log("CrmMapper.OnCallState: {0}",call);
				if(useCsta && (m_cstaServer != null))
				{
					if(m_pendingID.Contains(call))
					{
						LogUtil.Log("CrmMapper.OnCallState:  Remove pending ID call {0}",call);
						m_pendingID.Remove(call);
					}
					if(call.State == CallStates.Connected)
					{	// try to get called/calling ID from fresh call desc
						if(string.IsNullOrEmpty(call.CallerID) || string.IsNullOrEmpty(call.CalledID) )
						{
							try
							{
								// Refreshes the descriptor up to three times, 250 ms apart, so
								// there is at most 750 ms of delay under the lock.
								for(int iLoop=0; iLoop<3; iLoop++)
								{
									Thread.Sleep(250);
									CallDescriptor cd = m_owner.Calls.Find(call.Handle);
									if(cd != null)
										call = cd;
									if(!string.IsNullOrEmpty(call.CallerID) && !string.IsNullOrEmpty(call.CalledID))
										break;
								}
							}
							catch{}
						}
					}
					if(call.State == CallStates.Offering)
					{	//	wait for ids if needed
						// A call with a missing caller ID, or an Offering call with a missing
						// called ID or one that follows Idle or Disconnected, is added to
						// m_pendingID. A wait procedure is then started, and it reports the call
						// again once the ID appears or its wait expires.
						if(string.IsNullOrEmpty(call.CallerID))
						{	//	wait for caller ID
							m_pendingID.Add(call);
							ThreadPool.QueueUserWorkItem(new WaitCallback(WaitForCallerIdProc), call);
						}
						else if((string.IsNullOrEmpty(call.CalledID))||(call.PreviousState == CallStates.Idle)||(call.PreviousState == CallStates.Disconnected))
						{	//	wait for called ID
							m_pendingID.Add(call);
							ThreadPool.QueueUserWorkItem(new WaitCallback(WaitForCalledIdProc), call);
						}
						else
						{	//	check if previous state was hold
							if(call.PreviousState == CallStates.Held)
							{	//	update call desc from call manger on wake from hold
								// After a return from hold, a short pause lets the owner update
								// the descriptor before it is re-read.
								Thread.Sleep(100);
								CallDescriptor cd = m_owner.Calls.Find(call.Handle);
								if(cd != null)
									call = cd;
							}
						}
					}
					CstaCallState(call, string.Empty);
				}
				else
				{
					CrmCallState(call);
				}
			}
		}

		/// <summary>
		/// Polls the descriptor every 200 ms until a called ID appears or m_dnisDelay runs out;
		/// 1000 ms allows five polls. It then reports the call, unless the call has meanwhile left
		/// m_pendingID.
		/// </summary>
		private void WaitForCalledIdProc(object state)
		{
			try
			{
				int count = m_dnisDelay;
				CallDescriptor call = state as CallDescriptor;
				while(count>0)
				{
					Thread.Sleep(200);
					count -= 200;
					if(!string.IsNullOrEmpty(call.CalledID))
						break;
				}
				lock(evtLock)
				{
					if(m_pendingID.Contains(call))
					{
						m_pendingID.Remove(call);
						LogUtil.Log("CrmMapper.WaitForCalledIdProc:  Raise CstaCallState for {0}",call);
						CstaCallState(call, string.Empty);
					}
					else
					{
						LogUtil.Log("CrmMapper.WaitForCalledIdProc:  Pending ID call was cleared {0}",call);
					}
				}
			}
			catch(Exception x)
			{
				LogUtil.Log("CrmMapper.WaitForCalledIdProc Error: {0}",x.Message);
			}
		}

		/// <summary>
		/// Like WaitForCalledIdProc, but it waits for the caller ID for a fixed 20 polls of 200 ms,
		/// which is about four seconds.
		/// </summary>
		private void WaitForCallerIdProc(object state)
		{
			try
			{
				int count = 20;		//	how long to wait?
				CallDescriptor call = state as CallDescriptor;
				while(count>0)
				{
					count--;
					Thread.Sleep(200);
					if(!string.IsNullOrEmpty(call.CallerID))
						break;
				}
				lock(evtLock)
				{
					if(m_pendingID.Contains(call))
					{
						m_pendingID.Remove(call);
						LogUtil.Log("CrmMapper.WaitForCallerIdProc:  Raise CstaCallState for {0}",call);
						CstaCallState(call, string.Empty);
					}
					else
					{
						LogUtil.Log("CrmMapper.WaitForCallerIdProc:  Pending ID call was cleared {0}",call);
					}
				}
			}
			catch(Exception x)
			{
				LogUtil.Log("CrmMapper.WaitForCallerIdProc Error: {0}",x.Message);
			}
		}

		/// <summary>
		/// Replays every tracked call to the one monitor named by xref, holding evtLock while doing
		/// so.
		/// </summary>
		private void SendCallStates(string xref)
		{
			lock(evtLock)
			{
				try
				{
					for(int i=0;i<m_calls.Count; i++)
					{
						CstaCallState(m_calls[i], xref);
					}
				}
				catch(Exception x)
				{
					LogUtil.Log("CrmMapper.SendCallStates Error: {0}",x.Message);
				}
			}	
		}

		/// <summary>
		/// Whether the folder is one that the host's call log keeps recordings in
		/// </summary>
		private bool IsRecordingFolder(string folder)
		{
			// Normalises the folder to a full path with trailing separators trimmed. It then
			// compares this case-insensitively with the directory of every call-log audio file.
			// For example, "C:\Rec\" matches the log entry "c:\rec\a.wav". The result is false
			// when there is no call log.
			char[] seps = new char[]{Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar};
			string full = Path.GetFullPath(folder).TrimEnd(seps);
			if(m_owner.CallLog != null)
			{
				foreach(LogEntry le in m_owner.CallLog.LogEntries)
				{
					if(!string.IsNullOrEmpty(le.AudioFile) && (string.Compare(Path.GetDirectoryName(Path.GetFullPath(le.AudioFile)).TrimEnd(seps), full, true) == 0))
						return true;
				}
			}
			return false;
		}

		/// <summary>
		/// Tells every monitor the folder and file name of a deleted recording.
		/// </summary>
		private void SendPrivateEvent(string fullname)
		{
			PrivateEvent evt = new PrivateEvent();
			FileInfo fi = new FileInfo(fullname);
			evt.privateData.DeleteInfo.deletedEvent.folderPath = fi.DirectoryName;
			evt.privateData.DeleteInfo.deletedEvent.message = fi.Name;

			for(int i=0; i<m_monitors.Count; i++)
			{
				string key = m_monitors.GetKey(i);
				m_cstaServer.SendMsg(evt,key);
			}	
		}
		
		/// <summary>
		/// Appends the event under the list lock and then signals. An AutoResetEvent collapses
		/// several signals into one wake, but EventProc drains the whole list on each wake.
		/// </summary>
		private void QueueEvent(DevEventArgs arg)
		{
			lock(evtList)
				evtList.Add(arg);
			evtSignal.Set();
		}
		#endregion
		#region ForwardRequest
		/// <summary>
		/// Carries a SendUserInformation request and the requesting client's ID to ForwardUserInfo
		/// on the thread pool.
		/// </summary>
		internal class ForwardRequest
		{
			internal string ClientID;
			internal SendUserInformation UserInformation;

			internal ForwardRequest(SendUserInformation info, string id)
			{
				ClientID = id;
				UserInformation = info;
			}
		}
		#endregion ForwardRequest
	}
}
