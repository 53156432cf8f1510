using System.Collections.Generic;
using CtiClientCommon;

namespace CrmIntegration
{
	/// <summary>
	/// Describes one contact provider the screen pop can use.
	/// </summary>
	public class CrmProviderInfo
	{
		public CrmProviderInfo(string name, string description, bool hasSettings)
		{
			Name = name;
			Description = description;
			HasSettings = hasSettings;
		}

		/// <summary>The name kept in the settings</summary>
		public string Name { get; private set; }

		/// <summary>The text the provider list shows</summary>
		public string Description { get; private set; }

		/// <summary>Whether the provider has a settings dialog</summary>
		public bool HasSettings { get; private set; }
	}

	/// <summary>
	/// The contact providers and the settings they share.
	/// </summary>
	public static class CrmFactory
	{
		/// <summary>The host's screen pop settings, as last updated</summary>
		public static PopSettings CrmSettings { get; set; }

		/// <summary>
		/// The providers, in the order of the preference pane's list after its "None" item. WebPop
		/// stays last, so leaving it out of the list keeps the others in step.
		/// </summary>
		public static List<CrmProviderInfo> GetConnectors()
		{
			return new List<CrmProviderInfo>
			{
				new CrmProviderInfo(PopPrefs.OUTLOOK, "Microsoft Outlook", true),
				new CrmProviderInfo(PopPrefs.ACT_2005, "ACT! 2005", false),
				new CrmProviderInfo(PopPrefs.GOLDMINE, "GoldMine", true),
				new CrmProviderInfo(PopPrefs.CRM, "CRM Socket Integration", false),
				new CrmProviderInfo("TimeMatters", "Time Matters", true),
				new CrmProviderInfo("WebPop", "Web Pop", true),
			};
		}
	}
}
