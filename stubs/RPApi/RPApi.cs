// Stand-in for the host's RPApi library. RPCtiDevice stands in for the telephony device: it
// holds the feature mask the host sets and answers collaboration look-ups from a directory that
// its owner fills. The licence types only let the plug-in test its options; nothing here grants one.
using System;
using System.Collections.Generic;

namespace RPApi
{
	[Flags]
	public enum TelephonyFeatures { None = 0, InitiateCall = 1, ReleaseCall = 2, Join = 4 }

	/// <summary>The feature bits of a TelephonyFeatures mask.</summary>
	public static class FeatureFlags
	{
		public const TelephonyFeatures InitiateCall = TelephonyFeatures.InitiateCall;
		public const TelephonyFeatures ReleaseCall = TelephonyFeatures.ReleaseCall;
		public const TelephonyFeatures Join = TelephonyFeatures.Join;
	}

	[Flags]
	public enum LicenseMode { None = 0, Api = 1 }

	/// <summary>The option bits of a LicenseMode.</summary>
	public static class LicenseOption
	{
		public const LicenseMode Api = LicenseMode.Api;
	}

	public interface ICollaboration
	{
		TerminalInfo ResolveExtension(string extension);
		List<CallingPartyInfo> GetCallingParties();
	}

	public class TerminalInfo
	{
		public string Extension { get; set; }
		public int TerminalKind { get; set; }
		public string IPAddress { get; set; }
		public int SignalPort { get; set; }
		public string MyIPAddress { get; set; }
		public int MySignalPort { get; set; }
	}

	public class CallingPartyInfo
	{
		public string Extension { get; set; }
		public int TerminalKind { get; set; }
		public string Nickname { get; set; }
		public string Name { get; set; }
		public string JapanSyllabary { get; set; }
	}

	public class RPCtiDevice : ICollaboration
	{
		public TelephonyFeatures FeatureMask { get; set; }

		/// <summary>The terminals the device knows, by extension.</summary>
		public Dictionary<string, TerminalInfo> Terminals { get; } = new Dictionary<string, TerminalInfo>();

		/// <summary>The parties that are calling; null when the device has no list.</summary>
		public List<CallingPartyInfo> CallingParties { get; set; }

		public TerminalInfo ResolveExtension(string extension)
		{
			TerminalInfo ti;
			return Terminals.TryGetValue(extension, out ti) ? ti : null;
		}

		public List<CallingPartyInfo> GetCallingParties()
		{
			return CallingParties;
		}
	}
}
