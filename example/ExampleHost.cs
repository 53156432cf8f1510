// The example host: a stand-in for the softphone that loads the plug-in. It does the host's part
// over a plain stand-in phone line (a list of calls whose states the commands below change) and
// prints each action the plug-in asks of it. It holds no API licence.
//
//   ExampleHost.exe [--crm CRM|TimeMatters] [--csta] [--port N] [--ext 2001]
//   commands: ring <number> [trunk] (a number with spaces in quotes), dial <number>, answer, hold, retrieve, drop, record, pop,
//             prefs, quit
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using CrmIntegration;
using CtiClientCommon;
using NDde.Client;
using RPApi;
using TorvoTix.UdpEvent;
using WaveLib;

namespace ExampleHost
{
	/// <summary>
	/// Acts as the host for the CRM plug-in over an in-memory list of calls. Each state change is
	/// printed and passed to the mapper's CallStateChanged. The recording, playback and call-log
	/// events fire from the matching commands.
	/// </summary>
	public class Host : ICrmConnector
	{
		public event PlaybackChanged OnPlaybackOpened;
		public event PlaybackChanged OnPlaybackClosed;
		public event RecordingStateChanged OnRecordingPause;
		public event RecordingStateChanged OnRecordingResume;
		public event RecordingSaved OnRecordingSaved;
		public event RecordingStateChanged OnRecordingStart;
		public event RecordingStateChanged OnRecordingStop;

		/// <summary>
		/// This mask is reported both as CurrentMask and as the Provider's FeatureMask, so the
		/// plug-in sees the same features from either place.
		/// </summary>
		private const TelephonyFeatures AllFeatures = TelephonyFeatures.InitiateCall | TelephonyFeatures.ReleaseCall | TelephonyFeatures.Join;
		/// <summary>
		/// Lock object guarding Calls and CallEntries, which are touched both from the console
		/// thread and from thread-pool dials.
		/// </summary>
		private readonly object m_line = new object();
		private readonly bool m_csta;
		private readonly string m_ext;
		/// <summary>
		/// Incremented under the lock before use, so the first call gets handle 1 and every later
		/// call a higher one; CallDescriptor.IsValid needs a handle above zero.
		/// </summary>
		private int m_lastHandle;
		/// <summary>
		/// Raised with Interlocked.Increment, so the first recording is track 1, written as
		/// track1.wav.
		/// </summary>
		private int m_lastTrack;

		public Host(bool csta, string ext, string crm)
		{
			// Kept for StartMapper, which passes it to the CRMMapper it creates.
			m_csta = csta;
			m_ext = ext;
			CurrentDevice = new DeviceDescriptor { Number = ext };
			ScreenPopSettings = new PopSettings { ContactMgr = crm, PopRinging = true, PopAllCalls = true };
			// The factory holds this same settings object, so changes that Prefs makes later are
			// seen through CrmFactory.CrmSettings too.
			CrmFactory.CrmSettings = ScreenPopSettings;
		}

		#region ICrmConnector
		/// <summary>
		/// The first Connected call in list order, or null; held and ringing calls never count.
		/// </summary>
		public CallDescriptor ActiveCall { get { lock (m_line) return Calls.Find(c => c.State == CallStates.Connected); } }
		public CallEntryList CallEntries { get; } = new CallEntryList();
		public CallLog CallLog { get; } = new CallLog();
		public CallDescriptorList Calls { get; } = new CallDescriptorList();
		/// <summary>The latest call that is not ringing.</summary>
		public CallDescriptor CurrentCall { get { lock (m_line) return Calls.LastOrDefault(c => c.State != CallStates.Offering); } }
		public DeviceDescriptor CurrentDevice { get; private set; }
		/// <summary>
		/// Null when there is no current call or no table entry holds it as FirstCall.
		/// </summary>
		public CallTableEntry CurrentEntry { get { return EntryOf(CurrentCall); } }
		public string CurrentExtension { get { return m_ext; } }
		public LicenseMode CurrentLicense { get { return LicenseMode.None; } }
		public TelephonyFeatures CurrentMask { get { return AllFeatures; } }
		public int DialPlanLength { get { return 4; } }
		public bool IsJapan { get { return false; } }
		public bool IsSipOnly { get { return false; } }
		public bool HasCollaboration { get { return true; } }
		public bool DestinationActive { get { return false; } }
		public ContactMapper Crm { get; private set; }
		/// <summary>
		/// The recording of the current entry, or null when there is no entry or it has never been
		/// recorded.
		/// </summary>
		public RecordingSession CurrentSession { get { CallTableEntry e = CurrentEntry; return e == null ? null : e.Session; } }
		public bool IsRecording { get { RecordingSession rs = CurrentSession; return rs != null && rs.State == RecordState.Recording; } }
		public bool PlaybackInProgress { get { return false; } }
		public PopSettings ScreenPopSettings { get; private set; }
		public RPCtiDevice Provider { get; } = new RPCtiDevice { FeatureMask = AllFeatures };
		public Form MainForm { get; set; }

		public void Log(string msg) { Say("log: " + msg); }

		// The line dials after the request returns, as a device does.
		public void InitiateDial(string number) { Say("dial " + number); ThreadPool.QueueUserWorkItem(s => Dial(number)); }

		/// <summary>
		/// The destination is only dialled as a new outbound call; nothing joins it to the current
		/// call.
		/// </summary>
		public void InitiateConference(string dest) { Say("conference " + dest); ThreadPool.QueueUserWorkItem(s => Dial(dest)); }

		/// <summary>
		/// The blind flag changes only the printed text; both kinds end the current call the same
		/// way.
		/// </summary>
		public void InitiateTransfer(string dest, bool blind) { Say("transfer to " + dest + (blind ? " (blind)" : "")); Transfer(dest); }

		public void VoiceMailTransfer(string mailbox) { Say("voice mail transfer to " + mailbox); Transfer(mailbox); }

		public void HandleDrop() { HandleDrop(CurrentCall); }

		public void HandleDrop(CallDescriptor cd) { Say("drop " + (cd == null ? "(no call)" : cd.ToString())); Drop(cd); }

		/// <summary>
		/// Adds an outbound call with no caller or called number, left in Dialtone.
		/// </summary>
		public void NewCall() { Say("new call"); AddCall(false, null, null, CallStates.Dialtone); }

		/// <summary>
		/// A null argument is ignored by Change, while an object of another type throws
		/// InvalidCastException in the cast.
		/// </summary>
		public void ProcessAnswer(object cd) { Say("answer " + cd); Change((CallDescriptor)cd, CallStates.Connected); }

		public void ProcessHold(object cd) { Say("hold " + cd); Change((CallDescriptor)cd, CallStates.Held); }

		public void UnholdCall(CallDescriptor cd) { Say("retrieve " + cd); Change(cd, CallStates.Connected); }

		/// <summary>
		/// Returns false because no key is actually registered.
		/// </summary>
		public bool RegisterHotKey(Keys hotkey) { Say("register hot key " + hotkey); return false; }

		/// <summary>
		/// Opened and closed are raised back to back, so a listener sees playback finish at once;
		/// the file is never played.
		/// </summary>
		public bool PlaybackShow(string wave, string title)
		{
			Say("play " + wave);
			OnPlaybackOpened?.Invoke(wave);
			OnPlaybackClosed?.Invoke(wave);
			return true;
		}

		/// <summary>Starts recording the current call, or pauses or resumes its recording.</summary>
		public void ToggleRecording(bool auto)
		{
			// Does nothing when there is no call, or when the current call has no table entry.
			CallTableEntry entry = CurrentEntry;
			if (entry == null)
				return;
			RecordingSession rs = entry.Session;
			if (rs == null)
			{
				// Recordings go to a Recordings folder under LogUtil.WorkingFolder;
				// CreateDirectory does nothing when the folder already exists.
				string folder = Path.Combine(LogUtil.WorkingFolder, "Recordings");
				Directory.CreateDirectory(folder);
				int track = Interlocked.Increment(ref m_lastTrack);
				entry.Session = rs = new RecordingSession { Track = track, FileName = Path.Combine(folder, "track" + track + ".wav"), State = RecordState.Recording };
				// An empty file is created so that the name given to listeners points at a file
				// that exists.
				File.WriteAllBytes(rs.FileName, new byte[0]);
				Say("record " + rs.FileName);
				OnRecordingStart?.Invoke(rs);
			}
			else if (rs.State == RecordState.Recording)
			{
				rs.State = RecordState.Paused;
				Say("pause recording");
				OnRecordingPause?.Invoke(rs);
			}
			else
			{
				// Any state other than Recording, Paused included, resumes to Recording.
				rs.State = RecordState.Recording;
				Say("resume recording");
				OnRecordingResume?.Invoke(rs);
			}
		}

		public CallDescriptor FindOfferingCall() { lock (m_line) return Calls.Find(c => c.State == CallStates.Offering); }
		#endregion

		#region Phone line
		private static void Say(string text)
		{
			Console.WriteLine("host: " + text);
		}

		/// <summary>
		/// Matches by reference on FirstCall, so only the entry created with the call is found.
		/// </summary>
		private CallTableEntry EntryOf(CallDescriptor call)
		{
			lock (m_line)
				return CallEntries.Find(e => e.FirstCall == call);
		}

		private CallDescriptor AddCall(bool inbound, string caller, string called, CallStates state, int trunk = 0)
		{
			CallDescriptor call = new CallDescriptor { Inbound = inbound, CallerID = caller, CalledID = called, Trunk = trunk };
			lock (m_line)
			{
				// Handle and Address are set to the same number; the call and its entry are added
				// together under the lock so no reader sees one without the other.
				call.Handle = call.Address = ++m_lastHandle;
				Calls.Add(call);
				CallEntries.Add(new CallTableEntry { FirstCall = call });
			}
			// The state is set after the lock is released, so the mapper's callback runs without
			// holding the line.
			Change(call, state);
			return call;
		}

		/// <summary>Sets the call's state and tells the plug-in.</summary>
		private void Change(CallDescriptor call, CallStates state)
		{
			if (call == null)
				return;
			call.State = state;
			// ToString shows the handle in hex: handle 10 prints as "Call a Connected 2001->555".
			Console.WriteLine("line: " + call);
			if (Crm != null)
				Crm.CallStateChanged(call);
			// Each change blocks the caller for 100 ms, so a dial takes at least 200 ms and a drop
			// at least 200 ms.
			Thread.Sleep(100);
		}

		private void Dial(string number)
		{
			// The mapper sees Dialing and then Delivered for the new outbound call, with this
			// extension as caller.
			CallDescriptor call = AddCall(false, m_ext, number, CallStates.Dialing);
			Change(call, CallStates.Delivered);
		}

		private void Transfer(string dest)
		{
			CallDescriptor call = CurrentCall;
			if (call == null)
				return;
			// Reason and RedirectingID are set before the drop, so the mapper's Disconnected
			// notice already carries the transfer target.
			call.Reason = CallReasons.Transfer;
			call.RedirectingID = dest;
			Drop(call);
		}

		/// <summary>Ends the call: Disconnected, then Idle, then released. A recorded call's
		/// recording is saved into the call log.</summary>
		private void Drop(CallDescriptor call)
		{
			if (call == null)
				return;
			// The mapper gets Disconnected and Idle while the call and its entry are still in the
			// lists, so it can still look them up.
			Change(call, CallStates.Disconnected);
			Change(call, CallStates.Idle);
			// The entry is fetched before removal because EntryOf would find nothing afterwards,
			// and its recording would then never be saved.
			CallTableEntry entry = EntryOf(call);
			lock (m_line)
			{
				Calls.Remove(call);
				CallEntries.Remove(entry);
			}
			// Only the socket mapper is told the handle is released; other mappers see only the
			// Idle state.
			if (Crm is CRMMapper)
				((CRMMapper)Crm).RemoveCall(call.Handle);
			RecordingSession rs = entry == null ? null : entry.Session;
			if (rs != null)
			{
				rs.State = RecordState.Stopped;
				OnRecordingStop?.Invoke(rs);
				OnRecordingSaved?.Invoke(new AudioEventData { Filename = rs.FileName, Track = rs.Track });
				CallLog.Add(new LogEntry { AudioFile = rs.FileName });
				Say("saved " + rs.FileName);
			}
		}

		/// <summary>
		/// Pops the caller's number for an inbound call and the dialled number for an outbound one;
		/// nothing happens without a mapper or a table entry.
		/// </summary>
		private void Pop(CallDescriptor call)
		{
			CallTableEntry entry = EntryOf(call);
			if (Crm != null && entry != null)
				Say("pop " + Crm.Name + " " + Crm.ShowContact(call.Inbound ? call.CallerID : call.CalledID, entry));
		}
		#endregion

		/// <summary>Makes the mapper that ScreenPopSettings.ContactMgr names, and initializes it.</summary>
		public void StartMapper()
		{
			// The old mapper is shut down before it is replaced, so two mappers never run at once.
			if (Crm != null)
				Crm.Shutdown();
			Crm = null;
			if (ScreenPopSettings.ContactMgr == PopPrefs.CRM)
				Crm = new CRMMapper(this, m_csta);
			else if (ScreenPopSettings.ContactMgr == "TimeMatters")
				Crm = new TimeMatters(1);
			// Any provider name other than the two handled above leaves Crm null, and calls then
			// reach no mapper.
			if (Crm == null)
			{
				Say("no mapper for " + ScreenPopSettings.ContactMgr);
				return;
			}
			// The mapper shares the host's call table, set before Initialize so the table is
			// already there when Initialize runs.
			Crm.CallEntries = CallEntries;
			Say("started " + Crm.Name + " " + Crm.Initialize() + (Crm is CRMMapper ? " on port " + ((CRMMapper)Crm).ListenPort : ""));
		}

		/// <summary>Shows the preferences pane in a dialog; OK takes its choices.</summary>
		private void Prefs()
		{
			using (Form dlg = new Form { Text = "Screen Pop", AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink })
			{
				PopPrefs pane = new PopPrefs { Owner = this };
				Button ok = new Button { Text = "OK", DialogResult = DialogResult.OK, Top = pane.Height + 4, Left = pane.Width - 160 };
				Button cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Top = ok.Top, Left = pane.Width - 80 };
				dlg.Controls.AddRange(new Control[] { pane, ok, cancel });
				dlg.AcceptButton = ok;
				dlg.CancelButton = cancel;
				// The pane is initialized after it is placed in the dialog and before the dialog
				// is shown.
				pane.Initialize();
				// Cancel or closing the window discards the pane's edits and leaves the host
				// settings unchanged.
				if (dlg.ShowDialog() != DialogResult.OK)
				{
					pane.CancelChanges();
					Say("preferences cancelled");
					return;
				}
				pane.UpdatePreferences();
				string before = ScreenPopSettings.ContactMgr;
				ScreenPopSettings.ContactMgr = pane.ContactManager;
				ScreenPopSettings.PopRinging = pane.PopRinging;
				ScreenPopSettings.PopAnswer = pane.PopAnswer;
				ScreenPopSettings.PopAllCalls = pane.PopAllCalls;
				ScreenPopSettings.PopExternalCalls = pane.PopExternalOnly;
				ScreenPopSettings.EnableApi = pane.EnableApi;
				ScreenPopSettings.EnableEnhanced = pane.EnableEnhanced;
				Say("preferences: provider " + pane.ContactManager + ", pop on ring " + pane.PopRinging + ", on answer " + pane.PopAnswer
					+ ", folder '" + pane.ContactFolder + "', web '" + WebMapper.UriTemplate + "', parens " + TimeMatters.UseParens
					+ ", Goldmine cache " + GoldmineMapper.UseCache + " every " + GoldmineMapper.RefreshInterval + " h, port " + CRMMapper.LocalPort);
				// The mapper is restarted only when the provider or the listen port changed; other
				// options apply at once through the shared settings.
				if (before != pane.ContactManager || pane.PortChanged)
					StartMapper();
			}
		}

		/// <summary>Runs one command; false to quit.</summary>
		public bool Run(string line)
		{
			// A quoted word may hold spaces: ring "(555) 123 4567"
			string[] words = Regex.Matches(line, "\"[^\"]*\"|\\S+").Cast<Match>().Select(m => m.Value.Trim('"')).ToArray();
			// A blank line does nothing and keeps the loop running.
			if (words.Length == 0)
				return true;
			CallDescriptor call;
			switch (words[0])
			{
				case "ring":
					// A missing or non-numeric trunk leaves 0: ring "(555) 123 4567" 7 yields the
					// number "(555) 123 4567" on trunk 7.
					int trunk = 0;
					if (words.Length > 2)
						int.TryParse(words[2], out trunk);
					// Without a number the caller ID is empty.
					call = AddCall(true, words.Length > 1 ? words[1] : string.Empty, m_ext, CallStates.Offering, trunk);
					if (ScreenPopSettings.PopRinging)
						Pop(call);
					break;
				case "dial":
					if (words.Length > 1)
						Dial(words[1]);
					break;
				case "answer":
					// A ringing call is answered first; otherwise a Delivered outbound call
					// becomes Connected, as if the far end picked up.
					call = FindOfferingCall() ?? Calls.Find(c => c.State == CallStates.Delivered);
					Change(call, CallStates.Connected);
					if (call != null && ScreenPopSettings.PopAnswer)
						Pop(call);
					break;
				case "hold":
					Change(ActiveCall, CallStates.Held);
					break;
				case "retrieve":
					Change(Calls.Find(c => c.State == CallStates.Held), CallStates.Connected);
					break;
				case "drop":
					// Drops the connected call first, then the latest call that is not ringing,
					// then a ringing one; with none, Drop does nothing.
					Drop(ActiveCall ?? CurrentCall ?? FindOfferingCall());
					break;
				case "record":
					ToggleRecording(false);
					break;
				case "pop":
					Pop(CurrentCall ?? FindOfferingCall());
					break;
				case "prefs":
					Prefs();
					break;
				case "quit":
					return false;
				default:
					Console.WriteLine("commands: ring <number> [trunk], dial <number>, answer, hold, retrieve, drop, record, pop, prefs, quit");
					break;
			}
			return true;
		}

		/// <summary>
		/// WinForms dialogs such as the preferences dialog need a single-threaded apartment.
		/// </summary>
		[STAThread]
		public static void Main(string[] args)
		{
			string crm = PopPrefs.CRM;
			string ext = "2001";
			bool csta = false;
			for (int i = 0; i < args.Length; i++)
			{
				// A flag with no following value is ignored; unknown arguments are skipped; a
				// non-numeric port makes int.Parse throw.
				if (args[i] == "--csta")
					csta = true;
				else if (args[i] == "--crm" && i + 1 < args.Length)
					crm = args[++i];
				else if (args[i] == "--ext" && i + 1 < args.Length)
					ext = args[++i];
				else if (args[i] == "--port" && i + 1 < args.Length)
					CRMMapper.LocalPort = int.Parse(args[++i]);
			}
			// The Time Matters stand-in: a DDE server that prints each command it receives.
			DdeClient.Register("TimeMatters", "System", command => Console.WriteLine("TimeMatters: " + command));
			Host host = new Host(csta, ext, crm);
			host.StartMapper();
			string line;
			// The loop ends at end of input or on quit, and the mapper is then shut down.
			while ((line = Console.ReadLine()) != null && host.Run(line.Trim()))
			{
			}
			if (host.Crm != null)
				host.Crm.Shutdown();
		}
	}
}
