/*
 * Shared fixtures for the tests. TestHost stands in for the host application behind ICrmConnector.
 * It holds a call list the tests fill and records each requested action as text such as "dial
 * 5551234" or "drop", which tests poll with WaitFor. CstaClient and LegacyClient are loopback TCP
 * clients for the two socket protocols. The static helpers give each test a free port and its own
 * temp folder. Parallel runs are off for the whole assembly because tests share static state such
 * as the working folder, CRMMapper.LocalPort and CrmFactory's settings.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using CtiClientCommon;
using RPApi;
using RpXmlApi;
using WaveLib;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CrmIntegration.Tests
{
	/// <summary>
	/// The host's side for the tests: a call list the tests fill, and a record of each action the
	/// plug-in asks for. Only this double holds the Api licence option.
	/// </summary>
	public class TestHost : ICrmConnector
	{
		public event PlaybackChanged OnPlaybackOpened;
		public event PlaybackChanged OnPlaybackClosed;
		public event RecordingStateChanged OnRecordingPause;
		public event RecordingStateChanged OnRecordingResume;
		public event RecordingSaved OnRecordingSaved;
		public event RecordingStateChanged OnRecordingStart;
		public event RecordingStateChanged OnRecordingStop;

		/// <summary>
		/// Filled from whatever thread the plug-in calls on, so Act and WaitFor both lock on the
		/// list.
		/// </summary>
		public readonly List<string> Actions = new List<string>();

		public CallDescriptor ActiveCall { get; set; }
		public CallEntryList CallEntries { get; } = new CallEntryList();
		public CallLog CallLog { get; } = new CallLog();
		public CallDescriptorList Calls { get; } = new CallDescriptorList();
		public CallDescriptor CurrentCall { get; set; }
		public DeviceDescriptor CurrentDevice { get; } = new DeviceDescriptor { Number = "2001" };
		public CallTableEntry CurrentEntry { get; set; }
		public string CurrentExtension { get { return "2001"; } }
		/// <summary>
		/// Defaults to the Api licence; SettingsTests sets None to check the EnhancedCrm flag.
		/// </summary>
		public LicenseMode CurrentLicense { get; set; } = LicenseOption.Api;
		public TelephonyFeatures CurrentMask { get; set; } = FeatureFlags.InitiateCall | FeatureFlags.ReleaseCall | FeatureFlags.Join;
		public int DialPlanLength { get { return 4; } }
		public bool IsJapan { get { return false; } }
		public bool IsSipOnly { get { return false; } }
		public bool HasCollaboration { get { return true; } }
		public bool DestinationActive { get { return false; } }
		public ContactMapper Crm { get; set; }
		/// <summary>
		/// Null whenever no entry is current, which ToggleRecording uses to decide whether to start
		/// a session.
		/// </summary>
		public RecordingSession CurrentSession { get { return CurrentEntry == null ? null : CurrentEntry.Session; } }
		public bool IsRecording { get { return CurrentSession != null && CurrentSession.State == RecordState.Recording; } }
		public bool PlaybackInProgress { get { return false; } }
		public PopSettings ScreenPopSettings { get; } = new PopSettings();
		/// <summary>
		/// The legacy dial and hang-up requests check this mask; clearing it makes both answer
		/// FAIL.
		/// </summary>
		public RPCtiDevice Provider { get; } = new RPCtiDevice { FeatureMask = FeatureFlags.InitiateCall | FeatureFlags.ReleaseCall };
		public Form MainForm { get; set; }

		public void Log(string msg) { }

		private void Act(string action)
		{
			lock (Actions)
				Actions.Add(action);
		}

		/// <summary>Waits up to five seconds for the action to be asked.</summary>
		public bool WaitFor(string action)
		{
			return Eventually(() => { lock (Actions) return Actions.Contains(action); });
		}

		/// <summary>Waits up to five seconds for the condition to hold.</summary>
		public static bool Eventually(Func<bool> condition)
		{
			// Fifty checks 100 ms apart give about five seconds, then one last check, so a
			// condition that comes true at the deadline still counts.
			for (int i = 0; i < 50 && !condition(); i++)
				Thread.Sleep(100);
			return condition();
		}

		public void InitiateDial(string number) { Act("dial " + number); }
		public void InitiateConference(string dest) { Act("conference " + dest); }
		public void InitiateTransfer(string dest, bool blind) { Act("transfer " + dest + (blind ? " blind" : "")); }
		public void HandleDrop() { Act("drop"); }
		/// <summary>
		/// A null call is recorded as "drop 0", which keeps it apart from the parameterless "drop".
		/// </summary>
		public void HandleDrop(CallDescriptor cd) { Act("drop " + (cd == null ? 0 : cd.Handle)); }
		public void NewCall() { Act("newcall"); }
		public void ProcessAnswer(object cd) { Act("answer " + ((CallDescriptor)cd).Handle); }
		public void ProcessHold(object cd) { Act("hold " + ((CallDescriptor)cd).Handle); }
		public bool RegisterHotKey(Keys hotkey) { return false; }
		public void UnholdCall(CallDescriptor cd) { Act("unhold " + cd.Handle); }
		public void VoiceMailTransfer(string mailbox) { Act("voicemail " + mailbox); }
		public bool PlaybackShow(string wave, string title) { Act("play " + wave); return true; }
		/// <summary>
		/// The first call in the list that is Offering, or null if there is none.
		/// </summary>
		public CallDescriptor FindOfferingCall() { return Calls.Find(c => c.State == CallStates.Offering); }

		/// <summary>Starts recording the current entry, or pauses or resumes its session.</summary>
		public void ToggleRecording(bool auto)
		{
			// CurrentEntry must be set beforehand. The first call creates a track 7 session and
			// starts recording. Later calls switch between Paused and Recording, raising
			// OnRecordingPause only when pausing.
			if (CurrentSession == null)
				CurrentEntry.Session = new RecordingSession { Track = 7, FileName = "track7.wav" };
			CurrentSession.State = IsRecording ? RecordState.Paused : RecordState.Recording;
			if (!IsRecording)
				OnRecordingPause?.Invoke(CurrentSession);
		}

		public void RaisePlaybackOpened(string file) { OnPlaybackOpened?.Invoke(file); }
		public void RaiseRecordingSaved(AudioEventData e) { OnRecordingSaved?.Invoke(e); }

		/// <summary>A call put on the line, the way the host keeps it.</summary>
		public CallDescriptor AddCall(int handle, bool inbound, string caller, string called)
		{
			// Address takes the same value as Handle, so either lookup finds the call.
			CallDescriptor cd = new CallDescriptor { Handle = handle, Address = handle, Inbound = inbound, CallerID = caller, CalledID = called };
			Calls.Add(cd);
			return cd;
		}

		/// <summary>A free loopback port.</summary>
		public static int FreePort()
		{
			// Port 0 lets the system pick a free port; the listener stops straight away so the
			// mapper can bind it.
			TcpListener l = new TcpListener(IPAddress.Loopback, 0);
			l.Start();
			int port = ((IPEndPoint)l.LocalEndpoint).Port;
			l.Stop();
			return port;
		}

		public static string TempFolder()
		{
			// The "N" format gives 32 hex digits with no dashes, so each folder name is new.
			string dir = Path.Combine(Path.GetTempPath(), "crmtest" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(dir);
			return dir;
		}
	}

	/// <summary>A CSTA program on loopback, as a user would write one.</summary>
	public class CstaClient : IDisposable
	{
		private readonly TcpClient m_client;
		private int m_invokeID;

		public CstaClient(int port)
		{
			m_client = new TcpClient("127.0.0.1", port);
			// A reply that never comes fails after five seconds instead of hanging the run.
			m_client.GetStream().ReadTimeout = 5000;
		}

		public string LastInvokeID { get; private set; }

		public string Send(object msg)
		{
			// Invoke ids count up per client from "0001", zero-padded to at least four digits.
			string id = (++m_invokeID).ToString("0000");
			XmlApiServer.WriteMessage(m_client.GetStream(), msg, id);
			return id;
		}

		/// <summary>The next message.</summary>
		public object Receive()
		{
			string id;
			string xml = XmlApiServer.ReadMessage(m_client.GetStream(), out id);
			LastInvokeID = id;
			return XmlApiServer.ReadXml(xml);
		}

		/// <summary>The next message, of the given type.</summary>
		public T Receive<T>()
		{
			// Fails the test when the message is of another type, and otherwise returns it already
			// cast.
			return Assert.IsType<T>(Receive());
		}

		public void Dispose()
		{
			m_client.Close();
		}
	}

	/// <summary>A legacy CRM program on loopback.</summary>
	public class LegacyClient : IDisposable
	{
		private readonly TcpClient m_client;
		private string m_pending = string.Empty;

		public LegacyClient(int port)
		{
			// Retries every 100 ms while the mapper starts listening; the failure at i = 51 is
			// rethrown, so 52 attempts over about five seconds.
			for (int i = 0; m_client == null; i++)
			{
				try
				{
					m_client = new TcpClient("127.0.0.1", port);
				}
				catch (SocketException)
				{
					if (i > 50)
						throw;
					Thread.Sleep(100);
				}
			}
			m_client.GetStream().ReadTimeout = 5000;
		}

		public void Send(string xml)
		{
			byte[] buf = Encoding.UTF8.GetBytes(xml);
			m_client.GetStream().Write(buf, 0, buf.Length);
		}

		/// <summary>The next KTSToCRMMessage.</summary>
		public string Receive()
		{
			// Replies carry no length, so bytes are buffered until a closing tag appears. Only the
			// first message is returned, and the remainder is kept in m_pending for the next call.
			const string end = "</KTSToCRMMessage>";
			byte[] buf = new byte[1024];
			while (m_pending.IndexOf(end) < 0)
			{
				int n = m_client.GetStream().Read(buf, 0, buf.Length);
				// A zero-byte read means the mapper closed the socket; it is turned into an
				// exception rather than an endless loop.
				if (n <= 0)
					throw new IOException("closed");
				m_pending += Encoding.UTF8.GetString(buf, 0, n);
			}
			int len = m_pending.IndexOf(end) + end.Length;
			string msg = m_pending.Substring(0, len);
			m_pending = m_pending.Substring(len);
			return msg;
		}

		public void Dispose()
		{
			m_client.Close();
		}
	}
}
