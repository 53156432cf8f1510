namespace CrmIntegration
{
	/// <summary>
	/// The Goldmine screen pop's contact cache settings.
	/// </summary>
	public static class GoldmineMapper
	{
		/// <summary>Whether contacts are looked up in a local cache</summary>
		public static bool UseCache { get; set; }

		/// <summary>Hours between cache refreshes</summary>
		public static int RefreshInterval { get; set; }
	}
}
