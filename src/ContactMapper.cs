using CtiClientCommon;

namespace CrmIntegration
{
	/// <summary>
	/// A contact or CRM program that the host pops callers into and tells of call states.
	/// </summary>
	public interface ContactMapper
	{
		string Name { get; }
		bool Available { get; }
		int ProviderNumber { get; }
		bool CanUserPop { get; }

		bool Initialize();
		void Shutdown();

		bool ShowContact(string number, CallTableEntry entry);
		bool FindContact(string number, CallTableEntry entry);
		void CallStateChanged(CallDescriptor call);
		CallEntryList CallEntries { get; set; }
	}
}
