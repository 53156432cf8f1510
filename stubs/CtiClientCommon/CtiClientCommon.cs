// Stand-in for the host's CtiClientCommon library: the call, call table, call log, device and
// screen-pop settings types that the plug-in reads, with the members it calls.
using System;
using System.Collections.Generic;

namespace CtiClientCommon
{
	public enum CallStates
	{
		NoChange, Idle, Dialtone, Dialing, Proceeding, Delivered, Offering, Connected, Held, OnHold,
		OnHoldPendTransfer, Conferencing, Failed, Disconnected
	}

	public enum DeviceStates { Inservice, ExtOutOfService }

	[Flags]
	public enum CallReasons { None = 0, Transfer = 1 }

	public enum DevEventType { CallStateChange, ReleaseCall, DeviceChange }

	/// <summary>
	/// One call on the line. Setting State keeps the old state in PreviousState, and a call that
	/// leaves Connected reads HasBeenConnected from then on.
	/// </summary>
	public class CallDescriptor
	{
		private CallStates m_state = CallStates.Idle;
		private List<int> m_children = new List<int>();

		public int Handle { get; set; }
		public int Address { get; set; }
		public int Trunk { get; set; }
		public string CallerID { get; set; }
		public string CalledID { get; set; }
		public string RedirectingID { get; set; }
		public bool Inbound { get; set; }
		public bool Outbound { get { return !Inbound; } }
		public CallReasons Reason { get; set; }
		public bool IsHidden { get; set; }
		public bool IsConsultCall { get; set; }
		public bool IsRecalling { get; set; }
		public bool HasBeenConnected { get; private set; }
		public CallStates PreviousState { get; private set; }
		public bool IsValid { get { return Handle > 0; } }
		public bool IsConferenceCall { get { return m_children.Count > 0; } }
		public int ChildCallCount { get { return m_children.Count; } }

		public CallStates State
		{
			get { return m_state; }
			set
			{
				if (m_state == CallStates.Connected)
					HasBeenConnected = true;
				PreviousState = m_state;
				m_state = value;
			}
		}

		public int GetChildHandleAt(int index)
		{
			return m_children[index];
		}

		/// <summary>Joins another call to this one as a conference leg.</summary>
		public void AddChild(int handle)
		{
			m_children.Add(handle);
		}

		public override string ToString()
		{
			return string.Format("Call {0:x} {1} {2}->{3}", Handle, State, CallerID, CalledID);
		}
	}

	public class CallDescriptorList : List<CallDescriptor>
	{
		/// <summary>The call with this handle, or null.</summary>
		public CallDescriptor Find(int handle)
		{
			return Find(c => c.Handle == handle);
		}
	}

	public class CallTableEntry
	{
		public bool entryDisplayed;
		public string ContactNumber { get; set; }
		public bool LookupComplete { get; set; }
		public CallDescriptor FirstCall { get; set; }
		public bool IsCall { get { return FirstCall != null; } }
		public WaveLib.RecordingSession Session { get; set; }
	}

	public class CallEntryList : List<CallTableEntry>
	{
	}

	public class LogEntry
	{
		public string AudioFile { get; set; }
	}

	/// <summary>The host's call log; adding and removing entries raises its events.</summary>
	public class CallLog
	{
		public delegate void EntryAddedEvent(LogEntry entry);
		public delegate void EntryRemovedEvent(LogEntry entry);

		public event EntryAddedEvent EntryAdded;
		public event EntryRemovedEvent EntryRemoved;

		public List<LogEntry> LogEntries { get; } = new List<LogEntry>();

		public void Add(LogEntry entry)
		{
			LogEntries.Add(entry);
			EntryAdded?.Invoke(entry);
		}

		public void Remove(LogEntry entry)
		{
			if (LogEntries.Remove(entry))
				EntryRemoved?.Invoke(entry);
		}
	}

	public class DeviceDescriptor
	{
		public string Number { get; set; }
		public DeviceStates CurrentState { get; set; }
	}

	public class DevEventArgs : EventArgs
	{
		public DevEventArgs(object sender, DevEventType type, object data)
		{
			EventType = type;
			EventData = data;
		}

		public DevEventType EventType { get; private set; }
		public object EventData { get; private set; }
	}

	/// <summary>The host's stored screen-pop and API settings.</summary>
	public class PopSettings
	{
		public string ContactMgr { get; set; }
		public bool PopRinging { get; set; }
		public bool PopAnswer { get; set; }
		public bool PopAllCalls { get; set; }
		public bool PopExternalCalls { get; set; }
		public bool EnableApi { get; set; }
		public bool EnableEnhanced { get; set; }
		public bool UseParens { get; set; }
		public bool UseCache { get; set; }
		public int CacheRefreshHours { get; set; }
		public string WebAddress { get; set; }
	}
}
