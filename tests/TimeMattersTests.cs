/*
 * Checks TimeMatters screen pops over DDE. With a DDE server registered, ShowContact sends a
 * CALLERID command whose number format follows CrmSettings.UseParens. With no server, the contact
 * is not marked as displayed.
 */
using System.Collections.Generic;
using CtiClientCommon;
using NDde.Client;
using Xunit;

namespace CrmIntegration.Tests
{
	public class TimeMattersTests
	{
		[Fact]
		public void ShowContactSendsTheTidiedNumberOverDde()
		{
			List<string> received = new List<string>();
			// Each command the server receives is added to the list; the finally block unregisters
			// it with null so later tests find no server.
			DdeClient.Register("TimeMatters", "System", received.Add);
			try
			{
				TimeMatters tm = new TimeMatters(4);
				Assert.True(tm.Initialize());
				CrmFactory.CrmSettings = new PopSettings { UseParens = true };
				CallTableEntry entry = new CallTableEntry();
				Assert.True(tm.ShowContact("(555) 123 4567", entry));
				CrmFactory.CrmSettings.UseParens = false;
				tm.ShowContact("(555) 123 4567", new CallTableEntry());

				// Worked case: "(555) 123 4567" is sent as "(555)1234567" with parens on and as
				// "555-1234567" with them off.
				Assert.Equal(new[] { "CALLERID=(555)1234567,", "CALLERID=555-1234567," }, received);
				Assert.Equal("(555) 123 4567", entry.ContactNumber);
				Assert.True(entry.entryDisplayed);
				tm.Shutdown();
				Assert.False(tm.Available);
			}
			finally
			{
				DdeClient.Register("TimeMatters", "System", null);
			}
		}

		[Fact]
		public void ShowContactWithoutTimeMattersRunningDisplaysNothing()
		{
			TimeMatters tm = new TimeMatters(4);
			tm.Initialize();
			CallTableEntry entry = new CallTableEntry();
			tm.ShowContact("5551234", entry);
			Assert.False(entry.entryDisplayed);
			// The raw number is still recorded on the entry even though nothing was shown.
			Assert.Equal("5551234", entry.ContactNumber);
		}
	}
}
