/*
 * xUnit tests that drive CRMMapper's CSTA XML server through a CstaClient on loopback while a
 * TestHost plays the telephony host. xUnit builds a new instance for each test, so every test gets
 * its own host, mapper and client, and Dispose tears them down. Requests go out through
 * m_csta.Send and their answers come back through Receive. Host-side changes such as call states,
 * recordings and call-log edits are pushed into the mapper directly, and the resulting events are
 * read from the same client. Actions that the mapper asks of the host are checked by polling
 * TestHost.WaitFor for the line the host records.
 */
using System;
using System.IO;
using System.Collections.Generic;
using CtiClientCommon;
using RPApi;
using RpXmlApi.XmlApiCommon;
using TorvoTix.UdpEvent;
using WaveLib;
using Xunit;

namespace CrmIntegration.Tests
{
	/// <summary>The CSTA XML server, through a CSTA client on loopback.</summary>
	public class CstaTests : IDisposable
	{
		/// <summary>
		/// m_host holds the calls, recording session and action log that the mapper works against;
		/// m_mapper serves CSTA XML; m_csta is connected to the port the mapper reports.
		/// </summary>
		private readonly TestHost m_host;
		private readonly CRMMapper m_mapper;
		private readonly CstaClient m_csta;

		public CstaTests() : this(new TestHost())
		{
		}

		/// <summary>
		/// Lets UnlicensedOwnerIsRefused supply a host with a different licence. The steps run in
		/// order: the log folder is set first, the mapper is initialised next, and the client
		/// connects only after that, since ListenPort is read after Initialize.
		/// </summary>
		private CstaTests(TestHost host)
		{
			// Sends the log, and any settings files kept beside it, to a temp folder from TestHost
			// instead of the test binaries' folder.
			LogUtil.WorkingFolder = TestHost.TempFolder();
			m_host = host;
			m_mapper = new CRMMapper(m_host, true, 0);
			m_mapper.Initialize();
			m_csta = new CstaClient(m_mapper.ListenPort);
		}

		public void Dispose()
		{
			// Closes the client before shutting the mapper down.
			m_csta.Dispose();
			m_mapper.Shutdown();
		}

		/// <summary>
		/// Starts a monitor on device 2001. The first monitor of a fresh mapper is expected to get
		/// cross-ref id "1", and the response must echo the invoke id that Send returned. Most
		/// tests call this first, so that events raised later have a monitor to go to.
		/// </summary>
		private void Monitor()
		{
			MonitorStart ms = new MonitorStart();
			ms.monitorObject.deviceObject = "2001";
			string id = m_csta.Send(ms);
			Assert.Equal("1", m_csta.Receive<MonitorStartResponse>().monitorCrossRefID);
			Assert.Equal(id, m_csta.LastInvokeID);
		}

		/// <summary>
		/// Applies a host-side call state, reports it to the mapper, and reads the next message as
		/// a T. Events carry the fixed invoke id "9999" instead of a request's id, which the
		/// assertion below checks.
		/// </summary>
		private T Change<T>(CallDescriptor call, CallStates state)
		{
			call.State = state;
			m_mapper.CallStateChanged(call);
			T evt = m_csta.Receive<T>();
			Assert.Equal("9999", m_csta.LastInvokeID);
			return evt;
		}

		/// <summary>
		/// Reads the next message as a CSTA error and returns its opcode for comparison.
		/// </summary>
		private OPERATION Error()
		{
			return m_csta.Receive<CSTAErrorCode>().Opcode;
		}

		[Fact]
		public void MonitorStartsAndStopsAndEndsWithItsClient()
		{
			Monitor();
			Assert.Equal(1, m_mapper.MonitorCount);
			// MonitorStop gets no response that this test reads, so the count is polled until the
			// stop has been handled.
			m_csta.Send(new MonitorStop { monitorCrossRefID = "1" });
			Assert.True(TestHost.Eventually(() => m_mapper.MonitorCount == 0));

			// A device other than 2001 is refused with InvalidMonitoredDevice.
			MonitorStart other = new MonitorStart();
			other.monitorObject.deviceObject = "2999";
			m_csta.Send(other);
			Assert.Equal(OPERATION.InvalidMonitoredDevice, Error());

			using (CstaClient second = new CstaClient(m_mapper.ListenPort))
			{
				// Cross-ref ids keep counting across clients, so the second client's monitor gets
				// "2" even though the first monitor was stopped.
				second.Send(new MonitorStart());
				Assert.Equal("2", second.Receive<MonitorStartResponse>().monitorCrossRefID);
				Assert.Equal(1, m_mapper.MonitorCount);
			}
			// Disposing the second client closes its connection, and the mapper is expected to
			// drop that client's monitor too.
			Assert.True(TestHost.Eventually(() => m_mapper.MonitorCount == 0));
		}

		[Fact]
		public void MakeCallDialsAndAnswersOnceTheCallShows()
		{
			Monitor();
			string id = m_csta.Send(new MakeCall { calledDirectoryNumber = "5551234" });
			// The host is asked to dial at once, but the MakeCallResponse waits until the call
			// appears.
			Assert.True(m_host.WaitFor("dial 5551234"));

			CallDescriptor call = m_host.AddCall(5, false, "2001", "5551234");
			call.State = CallStates.Dialing;
			// Once the call shows in Dialing, the response arrives with the request's invoke id
			// and the new call's id and calling device. The OriginatedEvent for the monitor
			// follows it.
			m_mapper.CallStateChanged(call);
			MakeCallResponse resp = m_csta.Receive<MakeCallResponse>();
			Assert.Equal(id, m_csta.LastInvokeID);
			Assert.Equal("5", resp.callingDevice.callID);
			Assert.Equal("2001", resp.callingDevice.deviceID);
			Assert.Equal("5551234", m_csta.Receive<OriginatedEvent>().calledDevice.deviceIdentifier);

			// While the host has a current call, a second MakeCall is refused with
			// UnacceptableStateForOperation.
			m_host.CurrentCall = call;
			m_csta.Send(new MakeCall { calledDirectoryNumber = "5559999" });
			Assert.Equal(OPERATION.UnacceptableStateForOperation, Error());
		}

		[Fact]
		public void CallControlRequestsActOnTheHostsCalls()
		{
			// No monitor is started in this test: call-control requests are expected to act on the
			// host's calls without one.
			CallDescriptor call = m_host.AddCall(3, true, "5550001", "2001");

			AnswerCall answer = new AnswerCall();
			answer.callToBeAnswered.callID = "3";
			m_csta.Send(answer);
			m_csta.Receive<AnswerCallResponse>();
			Assert.True(m_host.WaitFor("answer 3"));

			HoldCall hold = new HoldCall();
			hold.callToBeHeld.callID = "3";
			m_csta.Send(hold);
			m_csta.Receive<HoldCallResponse>();
			Assert.True(m_host.WaitFor("hold 3"));

			RetrieveCall retrieve = new RetrieveCall();
			retrieve.callToBeRetrieved.callID = "3";
			m_csta.Send(retrieve);
			// Retrieve is refused while the call is not Held. Setting State directly, without
			// CallStateChanged, is enough for the second attempt to pass.
			Assert.Equal(OPERATION.UnacceptableStateForOperation, Error());
			call.State = CallStates.Held;
			m_csta.Send(retrieve);
			m_csta.Receive<RetrieveCallResponse>();
			Assert.True(m_host.WaitFor("unhold 3"));

			SingleStepTransferCall transfer = new SingleStepTransferCall { transferredTo = "2002" };
			transfer.activeCall.callID = "3";
			m_csta.Send(transfer);
			SingleStepTransferCallResponse transferred = m_csta.Receive<SingleStepTransferCallResponse>();
			Assert.Equal("3", transferred.transferredCall.callID);
			Assert.True(m_host.WaitFor("transfer 2002"));
			// With reason Callback, the transfer is expected to go to voicemail at 3100 instead of
			// being an ordinary transfer.
			transfer.reason = CAUSE.Callback;
			transfer.transferredTo = "3100";
			m_csta.Send(transfer);
			m_csta.Receive<SingleStepTransferCallResponse>();
			Assert.True(m_host.WaitFor("voicemail 3100"));

			// Conference and deflect have no response read here; only the host action is checked.
			// A deflect is expected to become a blind transfer.
			m_csta.Send(new SingleStepConferenceCall { deviceToJoin = "2003" });
			Assert.True(m_host.WaitFor("conference 2003"));

			DeflectCall deflect = new DeflectCall { newDestination = "2004" };
			deflect.callToBeDiverted.callID = "3";
			m_csta.Send(deflect);
			Assert.True(m_host.WaitFor("transfer 2004 blind"));

			m_csta.Send(new DialDigits { callID = "3", digits = "123" });
			Assert.True(m_host.WaitFor("dial 123"));

			// Call id 99 matches no call of the host, so clearing it is refused.
			ClearConnection clear = new ClearConnection();
			clear.connectionToBeCleared.callID = "99";
			m_csta.Send(clear);
			Assert.Equal(OPERATION.UnacceptableStateForOperation, Error());
			clear.connectionToBeCleared.callID = "3";
			m_csta.Send(clear);
			m_csta.Receive<ClearConnectionResponse>();
			Assert.True(m_host.WaitFor("drop 3"));
		}

		[Fact]
		public void OutboundCallStatesRaiseEventsToMonitors()
		{
			Monitor();
			CallDescriptor call = m_host.AddCall(6, false, "2001", "5551234");
			// Each state maps to one event in this order: Dialing to Originated, Proceeding to
			// NetworkReached, Delivered to Delivered, and Connected to Established.
			Assert.Equal("6", Change<OriginatedEvent>(call, CallStates.Dialing).originatedConnection.callID);
			Assert.Equal("5551234", Change<NetworkReachedEvent>(call, CallStates.Proceeding).calledDevice.deviceIdentifier);
			Assert.Equal("5551234", Change<DeliveredEvent>(call, CallStates.Delivered).alertingDevice.deviceIdentifier);
			EstablishedEvent established = Change<EstablishedEvent>(call, CallStates.Connected);
			Assert.Equal("1", established.monitorCrossRefID);
			Assert.Equal(CAUSE.NewCall, established.cause);
			HeldEvent held = Change<HeldEvent>(call, CallStates.Held);
			// For a held outbound call, heldConnection's deviceID is expected to be the far party,
			// 5551234, not the monitored device.
			Assert.Equal("5551234", held.heldConnection.deviceID);
			// Connected after Held gives a RetrievedEvent with cause Recall, not a second
			// EstablishedEvent.
			Assert.Equal(CAUSE.Recall, Change<RetrievedEvent>(call, CallStates.Connected).cause);
			// Disconnected gives ConnectionCleared, and Idle then gives CallCleared, both with the
			// call id "6".
			Assert.Equal("6", Change<ConnectionClearedEvent>(call, CallStates.Disconnected).droppedConnection.callID);
			Assert.Equal("6", Change<CallClearedEvent>(call, CallStates.Idle).clearedCall.callID);
		}

		[Fact]
		public void ConferenceTransferFailureAndRingingRaiseTheirEvents()
		{
			Monitor();
			CallDescriptor inbound = m_host.AddCall(7, true, "5550007", "2001");
			CallDescriptor outbound = m_host.AddCall(8, false, "2001", "5550008");
			CallDescriptor conference = m_host.AddCall(9, false, "2001", "5550008");
			// Making calls 7 and 8 children of call 9 turns call 9's Connected state into a
			// ConferencedEvent. Its legs list the children's far devices in the order they were
			// added.
			conference.AddChild(7);
			conference.AddChild(8);
			List<ConnectionListItem> legs = Change<ConferencedEvent>(conference, CallStates.Connected).conferenceConnections;
			Assert.Equal(new[] { "5550007", "5550008" }, legs.ConvertAll(c => c.newConnection.deviceID));

			DeliveredEvent ringing = Change<DeliveredEvent>(inbound, CallStates.Offering);
			Assert.Equal("5550007", ringing.callingDevice.deviceIdentifier);
			// An inbound call that is Offering gives a DeliveredEvent whose cause is expected to
			// be Redirected.
			Assert.Equal(CAUSE.Redirected, ringing.cause);
			// With reason Transfer, Disconnected gives a TransferredEvent instead of a
			// ConnectionClearedEvent.
			inbound.Reason = CallReasons.Transfer;
			Assert.Equal(CAUSE.Transfer, Change<TransferredEvent>(inbound, CallStates.Disconnected).cause);

			Change<OriginatedEvent>(outbound, CallStates.Dialing);
			Assert.Equal(CAUSE.BusyDestination, Change<FailedEvent>(outbound, CallStates.Failed).cause);

			// Removing a call from the mapper raises CallClearedEvent without any state change.
			m_mapper.RemoveCall(8);
			Assert.Equal("8", m_csta.Receive<CallClearedEvent>().clearedCall.callID);
		}

		[Fact]
		public void RecordingStartsSuspendsAndResumes()
		{
			Monitor();
			CallDescriptor call = m_host.AddCall(4, false, "2001", "5554444");
			m_host.CurrentCall = call;
			m_host.CurrentEntry = new CallTableEntry { FirstCall = call };

			// A RecordMessage without callToBeRecorded records the host's current call. Track "7"
			// is the number the test host hands back.
			m_csta.Send(new RecordMessage());
			Assert.Equal("7", m_csta.Receive<RecordMessageResponse>().privateData.Folder.recordingTrackNumber);
			// A second RecordMessage is refused with NoActiveCall.
			m_csta.Send(new RecordMessage());
			Assert.Equal(OPERATION.NoActiveCall, Error());

			SuspendRecording suspend = new SuspendRecording();
			suspend.connection.callID = "4";
			suspend.privateData.Folder.recordingTrackNumber = "7";
			m_csta.Send(suspend);
			// The SuspendRecordEvent, carrying the far device, arrives before the SuspendResponse.
			SuspendRecordEvent suspended = m_csta.Receive<SuspendRecordEvent>();
			Assert.Equal("5554444", suspended.connection.deviceID);
			Assert.Equal("7", m_csta.Receive<SuspendResponse>().privateData.Folder.recordingTrackNumber);

			ResumeRecording resume = new ResumeRecording();
			resume.connection.callID = "4";
			resume.privateData.Folder.recordingTrackNumber = "8";
			// Track 8 matches no recording, so the resume fails with InvalidRecordingHandle. With
			// track 7 it succeeds and the host session is Recording again.
			m_csta.Send(resume);
			Assert.Equal(OPERATION.InvalidRecordingHandle, Error());
			resume.privateData.Folder.recordingTrackNumber = "7";
			m_csta.Send(resume);
			Assert.Equal("7", m_csta.Receive<ResumeResponse>().privateData.Folder.recordingTrackNumber);
			Assert.Equal(RecordState.Recording, m_host.CurrentSession.State);

			// A saved recording is reported with its path split in two: the file name goes to
			// message and the directory to folderPath.
			m_host.RaiseRecordingSaved(new AudioEventData { Filename = "/rec/track7.wav", Track = 7 });
			RecordEvent saved = m_csta.Receive<RecordEvent>();
			Assert.Equal("track7.wav", saved.message);
			Assert.Equal("/rec", saved.privateData.Folder.folderPath);
		}

		[Fact]
		public void MessagesPlayAndDelete()
		{
			Monitor();
			string folder = TestHost.TempFolder();
			foreach (string name in new[] { "a.wav", "b.wav", "c.wav" })
				File.WriteAllText(Path.Combine(folder, name), "RIFF");
			// c.wav is entered in the call log, which makes this folder one that the mapper will
			// delete from.
			LogEntry logged = new LogEntry { AudioFile = Path.Combine(folder, "c.wav") };
			m_host.CallLog.Add(logged);

			PlayMessage play = new PlayMessage { messageToBePlayed = "a.wav" };
			play.privateData.Folder.folderPath = folder;
			m_csta.Send(play);
			m_csta.Receive<PlayMessageResponse>();
			Assert.True(m_host.WaitFor("play " + Path.Combine(folder, "a.wav")));
			// PlayMessageEvent is raised only once the host reports that playback opened, not when
			// the request is answered.
			m_host.RaisePlaybackOpened(Path.Combine(folder, "a.wav"));
			m_csta.Receive<PlayMessageEvent>();

			DeleteMessage delete = new DeleteMessage { messageToBeDeleted = "a.wav" };
			delete.privateData.Folder.folderPath = folder;
			m_csta.Send(delete);
			// A delete reports each removed file in a PrivateEvent before the
			// DeleteMessageResponse.
			Assert.Equal("a.wav", m_csta.Receive<PrivateEvent>().privateData.DeleteInfo.deletedEvent.message);
			m_csta.Receive<DeleteMessageResponse>();
			Assert.False(File.Exists(Path.Combine(folder, "a.wav")));
			m_csta.Send(delete);
			Assert.Equal(OPERATION.MessageNonexistent, Error());
			// Only the folders that the call log keeps recordings in are deleted from.
			string outside = TestHost.TempFolder();
			File.WriteAllText(Path.Combine(outside, "x.wav"), "RIFF");
			// A name such as ../<other temp folder>/x.wav would climb out of the folder; it is
			// refused as if the file did not exist.
			delete.messageToBeDeleted = Path.Combine("..", Path.GetFileName(outside), "x.wav");
			m_csta.Send(delete);
			Assert.Equal(OPERATION.MessageNonexistent, Error());

			// With "ALL", b.wav and c.wav remain, so two PrivateEvents come before the response.
			// The call-log entry that pointed at c.wav has its AudioFile cleared to an empty
			// string.
			delete.privateData.Folder.deleteTarget = "ALL";
			m_csta.Send(delete);
			m_csta.Receive<PrivateEvent>();
			m_csta.Receive<PrivateEvent>();
			m_csta.Receive<DeleteMessageResponse>();
			Assert.Empty(Directory.GetFiles(folder));
			Assert.Equal(string.Empty, logged.AudioFile);
			// "ALL" on a folder that holds no call-log recording, or on a folder that does not
			// exist, is refused with FolderNonexistent, and no file there is touched.
			delete.privateData.Folder.folderPath = outside;
			m_csta.Send(delete);
			Assert.Equal(OPERATION.FolderNonexistent, Error());
			Assert.True(File.Exists(Path.Combine(outside, "x.wav")));
			delete.privateData.Folder.folderPath = Path.Combine(folder, "missing");
			m_csta.Send(delete);
			Assert.Equal(OPERATION.FolderNonexistent, Error());

			m_host.CallLog.Remove(new LogEntry { AudioFile = "/rec/old.wav" });
			m_host.CallLog.Add(logged);
			logged.AudioFile = "/rec/old.wav";
			// Removing a call-log entry reports its recording as deleted, split into file name and
			// folder.
			m_host.CallLog.Remove(logged);
			DeletedMessage removed = m_csta.Receive<PrivateEvent>().privateData.DeleteInfo.deletedEvent;
			Assert.Equal("old.wav", removed.message);
			Assert.Equal("/rec", removed.folderPath);
		}

		[Fact]
		public void CollaborationDataIsAssociatedAndForwarded()
		{
			Monitor();
			// The provider's directory knows only 2002, so 2999 below is unknown.
			m_host.Provider.Terminals["2002"] = new TerminalInfo { Extension = "2002", IPAddress = "127.0.0.1", SignalPort = 5060 };

			// The AssociateDataResponse comes first, then a CallInformationEvent carrying the
			// terminal's address. The signal port is sent as the string "5060".
			m_csta.Send(new AssociateData { deviceInfo = "2002" });
			m_csta.Receive<AssociateDataResponse>();
			DeviceInfo info = m_csta.Receive<CallInformationEvent>().privateData.UserPrivate.deviceInfoEx;
			Assert.Equal("127.0.0.1", info.addressInfo.address);
			Assert.Equal("5060", info.videoSignalPort);
			m_csta.Send(new AssociateData { deviceInfo = "2999" });
			Assert.Equal(OPERATION.DeviceNotKnown, Error());
			// An AssociateData without a device asks for the calling parties. While the provider's
			// list is null this fails with ObjectNotKnown; once a list is set, its extensions come
			// back as callingDevice entries.
			m_csta.Send(new AssociateData());
			Assert.Equal(OPERATION.ObjectNotKnown, Error());
			m_host.Provider.CallingParties = new List<CallingPartyInfo> { new CallingPartyInfo { Extension = "2005", Name = "Ann" } };
			m_csta.Send(new AssociateData());
			m_csta.Receive<AssociateDataResponse>();
			Assert.Equal("2005", m_csta.Receive<CallInformationEvent>().callingDevice[0].deviceIdentifier);

			// The peer at 2002 is this machine, so the forwarded information comes back to the monitor.
			SendUserInformation send = new SendUserInformation();
			send.existingCall.deviceID = "2002";
			send.userData.Item = "order 42";
			m_csta.Send(send);
			// The response and the forwarded CallInformationEvent may come in either order, so two
			// messages are read and checked by type.
			List<Type> got = new List<Type>();
			for (int i = 0; i < 2; i++)
			{
				object msg = m_csta.Receive();
				got.Add(msg.GetType());
				if (msg is CallInformationEvent)
					Assert.Equal("order 42", ((CallInformationEvent)msg).userData.Item);
			}
			Assert.Contains(typeof(SendUserInformationResponse), got);
			Assert.Contains(typeof(CallInformationEvent), got);

			send.existingCall.deviceID = "2999";
			m_csta.Send(send);
			Assert.Equal(OPERATION.DeviceNotKnown, Error());
		}

		[Fact]
		public void UnlicensedOwnerIsRefused()
		{
			// This builds a second instance with its own host whose licence is None. The using
			// block disposes it, while xUnit disposes the outer instance.
			using (CstaTests unlicensed = new CstaTests(new TestHost { CurrentLicense = LicenseMode.None }))
			{
				unlicensed.m_host.AddCall(3, true, "5550001", "2001");
				HoldCall hold = new HoldCall();
				hold.callToBeHeld.callID = "3";
				unlicensed.m_csta.Send(hold);
				// Monitor still succeeds for an unlicensed owner, while the hold sent before it
				// leads to no host action, so Actions stays empty.
				unlicensed.Monitor();
				Assert.Empty(unlicensed.m_host.Actions);
			}
		}
	}
}
