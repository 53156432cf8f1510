/*
 * Drives the mapper's legacy socket protocol end to end. Each test starts a mapper on a free
 * loopback port and connects a LegacyClient to it. It then sends CRMMessageToKTS requests and
 * reads back KTSToCRMMessage replies. Calls are simulated by adding them to the TestHost and
 * pushing state changes into the mapper. Dial and drop requests are checked through the host's
 * action record.
 */
using System;
using System.Threading;
using CtiClientCommon;
using RPApi;
using TorvoTix.UdpEvent;
using Xunit;

namespace CrmIntegration.Tests
{
	/// <summary>The legacy CRM socket, through a plain TCP client on the mapper's port.</summary>
	public class LegacyCrmTests : IDisposable
	{
		private readonly TestHost m_host = new TestHost();
		private readonly CRMMapper m_mapper;
		private readonly LegacyClient m_crm;

		public LegacyCrmTests()
		{
			// Each test gets its own fresh working folder, so anything the mapper writes there
			// stays apart from other tests.
			LogUtil.WorkingFolder = TestHost.TempFolder();
			int port = TestHost.FreePort();
			m_mapper = new CRMMapper(m_host, false, port);
			m_mapper.Initialize();
			// LegacyClient keeps retrying its connect for about five seconds, so the mapper's
			// listener need not be up yet.
			m_crm = new LegacyClient(port);
			Thread.Sleep(300);	// the mapper takes the connection
		}

		public void Dispose()
		{
			m_crm.Dispose();
			m_mapper.Shutdown();
		}

		/// <summary>
		/// The state is set on the descriptor itself before the mapper sees it, because the mapper
		/// is handed that same object. Each change is expected to produce exactly one reply, which
		/// is read here or fails after the client's five second timeout.
		/// </summary>
		private string Change(CallDescriptor call, CallStates state)
		{
			call.State = state;
			m_mapper.CallStateChanged(call);
			return m_crm.Receive();
		}

		[Fact]
		public void DialOutDialsAndReportsTheCallsProgress()
		{
			m_crm.Send("<CRMMessageToKTS><DIALOUT>5551234</DIALOUT></CRMMessageToKTS>");
			Assert.Contains("<DIALOUT>5551234</DIALOUT><Status>RECEIVED</Status><Misc>NULL</Misc>", m_crm.Receive());
			// The dial reaches the host on another thread, so this polls the action record instead
			// of checking it once.
			Assert.True(m_host.WaitFor("dial 5551234"));
			Thread.Sleep(200);

			CallDescriptor call = m_host.AddCall(0x1a, false, "2001", "555-1234");
			// The call's called number "555-1234" has a dash, yet the reply is tied to the
			// requested 5551234. Handle 0x1a (26) appears in Misc as "1a".
			Assert.Contains("<DIALOUT>5551234</DIALOUT><Status>OFFERING</Status><Misc>1a</Misc>", Change(call, CallStates.Delivered));
			Assert.Contains("<Status>ANSWERED</Status>", Change(call, CallStates.Connected));
			Assert.Contains("<Status>DISCONNECTED</Status>", Change(call, CallStates.Disconnected));
		}

		[Fact]
		public void DialOutReportsBusyForAFailedCall()
		{
			m_crm.Send("<CRMMessageToKTS><DIALOUT>5550000</DIALOUT></CRMMessageToKTS>");
			m_crm.Receive();
			Thread.Sleep(200);
			CallDescriptor call = m_host.AddCall(2, false, "2001", "5550000");
			// A dialed call that goes to Failed is reported as BUSY, not DISCONNECTED.
			Assert.Contains("<DIALOUT>5550000</DIALOUT><Status>BUSY</Status>", Change(call, CallStates.Failed));
		}

		[Fact]
		public void DialOutAndHangUpFailWithoutTheDeviceFeature()
		{
			// Clearing the provider's mask makes both requests answer FAIL at once, and no host
			// action is recorded.
			m_host.Provider.FeatureMask = TelephonyFeatures.None;
			m_crm.Send("<CRMMessageToKTS><DIALOUT>5551234</DIALOUT></CRMMessageToKTS>");
			Assert.Contains("<Status>FAIL</Status>", m_crm.Receive());
			m_crm.Send("<CRMMessageToKTS><HANGUP /></CRMMessageToKTS>");
			Assert.Contains("<Status>FAIL</Status>", m_crm.Receive());
			Assert.Empty(m_host.Actions);
		}

		[Fact]
		public void HangUpDropsTheCall()
		{
			m_crm.Send("<CRMMessageToKTS><HANGUP /></CRMMessageToKTS>");
			Assert.Contains("<HANGUP /><Status>RECEIVED</Status>", m_crm.Receive());
			Assert.True(m_host.WaitFor("drop"));
		}

		[Fact]
		public void InboundCallsAreReported()
		{
			CallDescriptor call = m_host.AddCall(0x2b, true, "5559876543", "2001");
			Assert.Equal("<KTSToCRMMessage><extension_number>2001</extension_number><TrunkNumber>0</TrunkNumber><CallerID>5559876543</CallerID>"
				+ "<CallStatus>INCOMINGExternalCall</CallStatus><Misc>2b</Misc></KTSToCRMMessage>", Change(call, CallStates.Offering));
			Assert.Contains("<CallStatus>ANSWER</CallStatus>", Change(call, CallStates.Connected));
			Assert.Contains("<CallStatus>DISCONNECT</CallStatus>", Change(call, CallStates.Disconnected));

			CallDescriptor local = m_host.AddCall(3, true, "2002", "2001");
			Assert.Contains("<CallStatus>INCOMINGInternalCall</CallStatus>", Change(local, CallStates.Offering));
			// Returning the call to Idle before offering it again produces a fresh report carrying
			// the new trunk number.
			local.Trunk = 5;
			local.State = CallStates.Idle;
			Assert.Contains("<TrunkNumber>5</TrunkNumber>", Change(local, CallStates.Offering));
		}
	}
}
